namespace BrireTo.SDK.LorvaDex.Legacy;

/// <summary>
/// Ok is 0, so an unset grade reads as Ok.
/// </summary>
public enum Rt60GradeSetting
{
	Ok,
	NotApplicable,
	Conflict
}
