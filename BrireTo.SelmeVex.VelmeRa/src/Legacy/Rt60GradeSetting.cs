/*
 * A three-state grade result: Ok is 0, NotApplicable is 1 and Conflict is 2.
 */
namespace BrireTo.SelmeVex.VelmeRa.Legacy
{
	public enum Rt60GradeSetting
	{
		Ok = 0,
		NotApplicable = 1,
		Conflict = 2
	}
}
