namespace Syncfusion.Maui.PdfViewer
{
	/// <summary>
	/// Represents a type that provides access to system services.
	/// </summary>
	internal class SystemServicesHelper
	{
		/// <summary>
		/// Determines whether the screen reader is on or off.
		/// </summary>
		/// <returns>The boolean value that returns the screen reader's voiceover accessibility status.</returns>
		internal static bool IsScreenReaderOn()
		{
			// Any failure reading the VoiceOver state is reported as the screen reader being off.
			try
			{
				bool CanSpeakScreen = false;
				CanSpeakScreen = UIKit.UIAccessibility.IsVoiceOverRunning;
				return CanSpeakScreen;
			}
			catch (System.Exception)
			{
				return false;
			}
		}
	}
}
