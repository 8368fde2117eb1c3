/*
 * Baud choices as indices 0 to 5, so Baud115200 is 5, not the rate.
 */
namespace BrireTo.SelmeVex.VelmeRa.Legacy
{
    public enum AnalogModemBaud
    {
        Baud2400 = 0,
        Baud9600,
        Baud19200,
        Baud38400,
        Baud57600,
        Baud115200
    }
}
