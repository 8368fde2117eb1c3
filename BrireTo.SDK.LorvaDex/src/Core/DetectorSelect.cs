/*
 * Four detector choices numbered 0 to 3, each with a full display name and a one-letter short
 * name.
 */
namespace BrireTo.SDK.LorvaDex.Core
{
	public enum DetectorSelect
	{
		[DisplayString(Name = "Impulse")]
		[ShortDisplayString(Name = "I")]
		Impulse,

		[DisplayString(Name = "Fast")]
		[ShortDisplayString(Name = "F")]
		Fast,

		[DisplayString(Name = "Slow")]
		[ShortDisplayString(Name = "S")]
		Slow,

		[DisplayString(Name = "Linear")]
		[ShortDisplayString(Name = "L")]
		Linear,
	};
}
