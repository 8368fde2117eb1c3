/*
 * Rate codes 0 to 3, going from 48 kHz down to 8 kHz as the code rises.
 */
namespace BrireTo.SelmeVex.VelmeRa.Legacy
{
	public enum SamplingRate
	{
		SR48KHz = 0x0,
		SR24KHz = 0x1,
		SR16KHz = 0x2,
		SR8KHz = 0x3
	}
}
