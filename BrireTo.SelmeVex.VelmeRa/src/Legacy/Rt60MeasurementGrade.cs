using System; using System.Runtime.InteropServices;

namespace BrireTo.SelmeVex.VelmeRa.Legacy {
	[ Serializable ]
	public enum Rt60MeasurementGrade : int {
		Grade1 = 1,				// temporary replacement for Grade-A	
		Grade2 = 2,				// temporary replacement for Grade-B
		Grade3 = 3,				// temporary replacement for Grade-C
		Grade1_MiM = 500,				// MiM formula, temporary replacement for Grade-A	
		Grade2_MiM = 600,				// MiM formula, temporary replacement for Grade-B
		Grade3_MiM = 700,				// MiM formula, temporary replacement for Grade-C
	}
}
