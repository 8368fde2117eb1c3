/*
 * Run-time choices whose values equal the numbers in their names, for example RT18 is 18.
 */
namespace BrireTo.SDK.LorvaDex.Legacy;

public enum Rt60RunTime
{
	RT2 = 2,
	RT3 = 3,
	RT4 = 4,
	RT9 = 9,
	RT18 = 18,
	RT19 = 19
}
