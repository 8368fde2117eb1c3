/*
 * Backlight brightness: off, dim or bright.
 */
namespace BrireTo.SDK.LorvaDex.Legacy
{
	public enum BackLight
	{ 
		Off,
		Dim, 
		Bright
	}
}
