/*
 * Sensor input kind: Direct (0), ICP (1) or Charge (2).
 */
namespace BrireTo.SDK.LorvaDex.Legacy;

public enum SensorType
{
	Direct,
	ICP,
	Charge
}
