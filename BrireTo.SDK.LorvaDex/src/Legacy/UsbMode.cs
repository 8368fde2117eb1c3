/*
 * Two modes numbered by declaration order: No 0, Auto 1.
 */
namespace BrireTo.SDK.LorvaDex.Legacy
{
    public enum UsbMode
    {
        No,
        Auto,
    }
}
