/*
 * Tab ids run consecutively from 9106 to 9112, so they are not zero-based indexes.
 */
namespace BrireTo.SelmeVex.VelmeRa.Legacy
{
	public enum StartupTab
	{
		Live = 9106,
		Overall = 9107,
		SessionLog = 9108,
		Current = 9109,
		Measurement = 9110,
		Events = 9111,
		TimeHistory = 9112
	}
}
