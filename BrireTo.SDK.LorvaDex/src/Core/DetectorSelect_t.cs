/*
 * The same four detectors and names as DetectorSelect, in the same order, so values 0 to 3 match
 * between the two enums.
 */
namespace BrireTo.SDK.LorvaDex.Core
{
	public enum DetectorSelect_t
	{
		[DisplayString(Name = "Impulse")]
		[ShortDisplayString(Name = "I")]
        DETECTOR_IMPL,

		[DisplayString(Name = "Fast")]
		[ShortDisplayString(Name = "F")]
        DETECTOR_FAST,

		[DisplayString(Name = "Slow")]
		[ShortDisplayString(Name = "S")]
        DETECTOR_SLOW,

		[DisplayString(Name = "Linear")]
		[ShortDisplayString(Name = "L")]
        DETECTOR_LINEAR,
	};
}
