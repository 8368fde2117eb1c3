/*
 * Certification interval of one to four years, or never, as values 0 to 4.
 */
namespace BrireTo.SDK.LorvaDex.Legacy
{
	public enum CertInterval
	{ 
		CI1Year = 0, 
		CI2Year = 1, 
		CI3Year = 2, 
		CI4Year = 3, 
		Never = 4
	}
}
