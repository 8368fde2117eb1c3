/*
 * Reminder lead time of 15 to 60 days in 15-day steps, or never.
 */
namespace BrireTo.SDK.LorvaDex.Legacy
{
	public enum CertReminder
	{ 
		CR15Days = 0, 
		CR30Days = 1, 
		CR45Days = 2, 
		CR60Days = 3, 
		Never = 4
	}
}
