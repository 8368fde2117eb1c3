namespace BrireTo.SDK.LorvaDex.Legacy;

/// <summary>
/// Ok is 0, so an unset grade reads as Ok.
/// </summary>
public enum Rt60GradeSetting
{
	Ok,
	NotApplicable,
	Conflict,
	/// <summary>
	/// The grade holds for the centre octaves only (shown as the Survey grade).
	/// </summary>
	CENTER_OCTAVE
}
