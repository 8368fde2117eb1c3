namespace BrireTo.Tools.WinSpecific.Utilities
{
	/// <summary>
	/// The Bluetooth stack a dongle detection asks about.
	/// </summary>
	public enum BleStack
	{
		Any,
		Both,
		BlueSoleil
	}
}
