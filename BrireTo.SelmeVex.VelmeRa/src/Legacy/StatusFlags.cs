/*
 * Status bits, one per value from 0x1 to 0x80, that can be combined; None means no bit is set.
 */
using System;

namespace BrireTo.SelmeVex.VelmeRa.Legacy
{
	[Flags]
	public enum StatusFlags : uint
	{
		None = 0x0,

		UiSettingSemaphore = 0x1,

		UsbSettingSemaphore = 0x2,

		UiAtBaseLevel = 0x4,

		UiNotReady = 0x8,

		AnalogSettingSemaphore = 0x10,

		RS232SettingSemaphore = 0x20,

		EdgeSettingSemaphore = 0x40,

		UiDataExpOpen = 0x80
	}

}
