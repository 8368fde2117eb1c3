/*
 * Three-level quality indicator: Red is set to -1, so Yellow is 0 and Green is 1.
 */
namespace BrireTo.SDK.LorvaDex.Legacy;

public enum Rt60QualityIndicator
{
	Red = -1,
	Yellow,
	Green
}
