/*
 * Auto-store setting: off, on, or with an automatic stop.
 */
namespace BrireTo.SDK.LorvaDex.Legacy
{
	public enum AutoStoreMode
	{ 
		Off, 
		On, 
		AutoStop
	}
}
