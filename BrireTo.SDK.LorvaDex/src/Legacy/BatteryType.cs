/*
 * Battery chemistry choice: alkaline, NiMH or lithium.
 */
namespace BrireTo.SDK.LorvaDex.Legacy
{
	public enum BatteryType
	{ 
		Alkaline, 
		NiMH, 
		Lithium
	}
}
