/*
 * Tab indexes: TimeHistory is 0, followed by the Oba tabs for X, Y, Z and Sum at 1 to 4.
 */
namespace BrireTo.SelmeVex.VelmeRa.Legacy
{
	public enum SpreadsheetTab
	{
		TimeHistory = 0,
		ObaX = 1,
		ObaY = 2,
		ObaZ = 3,
		ObaSum = 4
	}
}
