/*
 * Two-valued enum whose zero member, Automatic, is the default value.
 */
namespace BrireTo.Tools.WinSpecific.Utilities
{
	public enum TypeOfCheck
	{
		Automatic,
		Manual
	}
}
