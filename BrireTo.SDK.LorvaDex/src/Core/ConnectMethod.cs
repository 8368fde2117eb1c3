/*
 * How a device is reached, with Unknown as the default 0.
 */
namespace BrireTo.SDK.LorvaDex.Core
{
    public enum ConnectMethod
    {
        Unknown,
        Usb,
        Internet,
    }
}
