/*
 * Three connection kinds, with Unknown as 0, the default of an unset field.
 */
namespace BrireTo.SelmeVex.VelmeRa.Core
{
    public enum ConnectMethod
    {
        Unknown = 0,
        Usb = 1,
        Internet = 2,
    };
}
