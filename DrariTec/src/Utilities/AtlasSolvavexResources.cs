using DrariTec.Maui;

namespace DrariTec.Utilities
{
	public class AtlasSolvavexResources
	{
		private static string _appName = "Atlas";

		private static string _appVersion = "1.703.81";

		private static string _logo = "@drawable/draritec";

		private static string _mfrAndAppName = "BrireTo Atlas";

		/// <summary>
		/// The static constructor runs once, on first use, so a change to MauiProgram.IsSolvavex
		/// after that has no effect on these values.
		/// </summary>
		static AtlasSolvavexResources()
		{
			// When IsSolvavex is set, the whole set of name, version, logo and display name
			// switches together to the Solvavex values.
			if (MauiProgram.IsSolvavex)
			{
				_appName = "Soundforce";
				_appVersion = "1.702.18";
				_logo = "@drawable/solvavex_logo";
				_mfrAndAppName = "WD Soundforce";
			}
		}

		public static string AppName => _appName;

		public static string AppVersion => _appVersion;

		public static string Logo => _logo;

		public static string MfrAndAppName => _mfrAndAppName;
	}
}
