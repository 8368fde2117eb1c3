/*
 * Backlight timeout of 5, 10, 30 or 60 seconds, or never.
 */
namespace BrireTo.SDK.LorvaDex.Legacy
{
	public enum BackLightTime
	{ 
		Sec5, 
		Sec10, 
		Sec30, 
		Sec60, 
		Never
	}
}
