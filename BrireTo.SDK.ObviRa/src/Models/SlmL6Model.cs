using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.ObviRa.Models
{
    /// <summary>
    /// A Spartan meter model that knows the USB device id it enumerated with, for example
    /// "USB\VID_24EB&amp;PID_083A\serial"; the product id tells normal mode from DFU mode.
    /// </summary>
    public class SlmL6Model : SpartanMeterModel
    {
        public SlmL6Model(ILDConnection conn) : base(conn)
        {
        }

        public string UsbDeviceSerial { get; set; }
    }
}
