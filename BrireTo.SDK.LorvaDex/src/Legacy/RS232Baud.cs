/*
 * Serial baud-rate choices stored as indices 0 to 3, not as the rates themselves.
 */
namespace BrireTo.SDK.LorvaDex.Legacy;

public enum RS232Baud
{
	Baud9600,
	Baud19200,
	Baud57600,
	Baud115200
}
