/*
 * Three-state enum with Missing as zero, and so the default value.
 */
namespace BrireTo.Tools.WinSpecific.Utilities
{
	public enum BleDetectionState
	{
		Missing,
		Detected,
		Configured
	}
}
