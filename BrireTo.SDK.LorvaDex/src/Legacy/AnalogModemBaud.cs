/*
 * Modem baud rates from 2400 to 115200, stored as ordinals 0 to 5 rather than as the rates.
 */
namespace BrireTo.SDK.LorvaDex.Legacy
{
	public enum AnalogModemBaud
	{
		Baud2400,
		Baud9600,
		Baud19200,
		Baud38400,
		Baud57600,
		Baud115200
	}
}
