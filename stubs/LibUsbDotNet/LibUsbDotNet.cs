// Stand-in for LibUsbDotNet (not served by any registry here): only the members the USB detectors of
// 009 and 032 call. There is no USB driver behind it, so the WinUSB registry lists no device.
using System.Collections.Generic;
using LibUsbDotNet.Info;

namespace LibUsbDotNet
{
	public class UsbDevice
	{
		public UsbDeviceInfo Info { get; } = new UsbDeviceInfo();

		public bool Open() => false;

		public bool Close() => true;

		public static void Exit() { }
	}
}

namespace LibUsbDotNet.Info
{
	public class UsbDeviceInfo
	{
		public string SerialString { get; internal set; } = string.Empty;
		public string ProductString { get; internal set; } = string.Empty;
	}
}

namespace LibUsbDotNet.Main
{
	public abstract class UsbRegistry
	{
		public int Vid { get; protected set; }
		public int Pid { get; protected set; }
		public abstract UsbDevice? Device { get; }
	}
}

namespace LibUsbDotNet.WinUsb
{
	public class WinUsbRegistry : LibUsbDotNet.Main.UsbRegistry
	{
		/// <summary>The WinUSB devices attached: none here.</summary>
		public static List<WinUsbRegistry> DeviceList => new List<WinUsbRegistry>();

		public string DeviceID { get; private set; } = string.Empty;

		public override UsbDevice? Device => null;
	}
}
