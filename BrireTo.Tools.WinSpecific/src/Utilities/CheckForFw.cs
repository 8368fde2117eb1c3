/*
 * Two-valued enum whose zero member, No, is the default value.
 */
namespace BrireTo.Tools.WinSpecific.Utilities
{
	public enum CheckForFw
	{
		No,
		Yes
	}
}
