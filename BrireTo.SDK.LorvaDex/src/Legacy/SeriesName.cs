/*
 * Series choices numbered 0 to 2: RMS, Peak and Max.
 */
namespace BrireTo.SDK.LorvaDex.Legacy;

public enum SeriesName
{
	RMS,
	Peak,
	Max
}
