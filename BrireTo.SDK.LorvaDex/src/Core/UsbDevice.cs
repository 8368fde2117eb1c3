/*
 * Represents a USB meter as a device node, storing its device ID, catalog ID, password and model
 * alongside the base serial number and type; ToString joins the meter type text and serial number.
 */
using System;

using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.LorvaDex.Core
{
    public class UsbDevice : LDDeviceNode
    {
		public int DeviceID { get; set; }
    public string Password { get; set; }
    public int CatalogID { get; set; }
    public MeterType Model { get; set; }

		public UsbDevice(string serNum, MeterType type,
			string lastConnected, int devID, int catalogID, string meterName = "", string password = "")
			: base(serNum, type)
		{
			DeviceID = devID;
			MeterName = meterName;
      Password = password;
      CatalogID = catalogID;
      Model = type;
			if (!string.IsNullOrEmpty(lastConnected))
			{
				var lc = DateTime.Now;

				// A date that fails to parse is ignored, leaving LastConnected unchanged.
				if (DateTime.TryParse(lastConnected, out lc)) { LastConnected = lc; }

			}
		}

		public override string ToString()
		{
			var desc = MeterTypeString();

			return $"{desc} {SerialNumber}";
		}
	}
}
