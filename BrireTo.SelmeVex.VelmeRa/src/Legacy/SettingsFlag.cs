using System;

namespace BrireTo.SelmeVex.VelmeRa.Legacy
{
	/// <summary>
	/// These bits are combined; bits 3 to 27 are unused.
	/// </summary>
	[Flags]
	public enum SettingsFlag : uint
	{
		// The setting requires the unit be reset to take effect
		ResetRequired = 0x1,
		// The setting requires the unit also be stopped to take effect
		StopRequired = 0x2,
		// The setting requires filters be reset to take effect
		FilterResetReq = 0x4,
		/// <summary>
		/// Immediate is a high bit, well apart from the requirement bits.
		/// </summary>
		Immediate = 0x10000000,
		// The setting value is out of bounds, but warn-only processing is enabled
		WarnOnly = 0x20000000
	}
}
