/*
 * Picks one of three timers: One, Two or Three.
 */
namespace BrireTo.SDK.LorvaDex.Legacy
{
	public enum BlockTimer
	{ 
		One, 
		Two, 
		Three
	}
}
