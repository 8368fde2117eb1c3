using BrireTo.SDK.LorvaDex.Core;

namespace BrireTo.SDK.LDConnectionStd.Models
{
	public static class Constants
	{
		/// <summary>The status a connection asks for when it connects: the minimal status only.</summary>
		public const StatusInfoFlag MINIMIZE_CONNECTION_FLAGS = StatusInfoFlag.LegacyMin;
	}
}
