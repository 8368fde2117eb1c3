/*
 * Sensor codes: 0 is Direct, 1 is ICP and 2 is Charge.
 */
namespace BrireTo.SelmeVex.VelmeRa.Legacy
{
	public enum SensorType
	{
		Direct = 0x0,
		ICP = 0x1,
		Charge = 0x2
	}
}
