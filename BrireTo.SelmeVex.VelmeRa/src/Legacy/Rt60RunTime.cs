/*
 * The numeric values are the numbers in the names themselves, such as RT9 = 9, and they are not
 * sequential.
 */
namespace BrireTo.SelmeVex.VelmeRa.Legacy
{
	public enum Rt60RunTime
	{
		RT2 = 2,
		RT3 = 3,
		RT4 = 4,
		RT9 = 9,
		RT18 = 18,
		RT19 = 19
	}
}
