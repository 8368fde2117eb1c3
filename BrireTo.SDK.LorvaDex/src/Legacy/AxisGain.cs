/*
 * Four gain steps, G0 to G60 in steps of 20, stored as ordinals 0 to 3.
 */
namespace BrireTo.SDK.LorvaDex.Legacy
{
	public enum AxisGain
	{ 
		G0,
		G20,
		G40,
		G60
	}
}
