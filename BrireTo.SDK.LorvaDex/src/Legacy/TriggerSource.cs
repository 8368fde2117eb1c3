/*
 * Builds each trigger source from four characters packed one per byte, with the first character in
 * the top byte; ALinear, for example, is 0x4C414C41. Every top character is below 0x80, so every
 * value stays a positive int.
 */
namespace BrireTo.SDK.LorvaDex.Legacy
{
    public enum TriggerSource
    {
        Spl1 = '1' << 24 | 'L' << 16 | 'P' << 8 | 'S',
        Peak1 = '1' << 24 | '0' << 16 | 'K' << 8 | 'P',
      
        /// <summary>
        /// In the A, C and Z groups the second byte holds the group's letter, and the top byte
        /// differs among Linear, Fast, Slow, Impulse and Peak.
        /// </summary>
        ALinear = 'L' << 24 | 'A' << 16 | 'L' << 8 | 'A',
        AFast = 'F' << 24 | 'A' << 16 | 'L' << 8 | 'A',
        ASlow = 'S' << 24 | 'A' << 16 | 'L' << 8 | 'A',
        AImpulse = 'I' << 24 | 'A' << 16 | 'L' << 8 | 'A',
        APeak	 = 'P' << 24 | 'A' << 16 | 'L' << 8 | 'A',
      
	    CLinear	 = 'L' << 24 | 'C' << 16 | 'L' << 8 | 'A',
	    CFast		 = 'F' << 24 | 'C' << 16 | 'L' << 8 | 'A',
	    CSlow		 = 'S' << 24 | 'C' << 16 | 'L' << 8 | 'A',
	    CImpulse  = 'I' << 24 | 'C' << 16 | 'L' << 8 | 'A',
	    CPeak 	 = 'P' << 24 | 'C' << 16 | 'L' << 8 | 'A',
      
	    ZLinear	 = 'L' << 24 | 'Z' << 16 | 'L' << 8 | 'A',
	    ZFast		 = 'F' << 24 | 'Z' << 16 | 'L' << 8 | 'A',
	    ZSlow		 = 'S' << 24 | 'Z' << 16 | 'L' << 8 | 'A',
	    ZImpulse	 = 'I' << 24 | 'Z' << 16 | 'L' << 8 | 'A',
	    ZPeak  	 = 'P' << 24 | 'Z' << 16 | 'L' << 8 | 'A',
      
	    RunningLeq= 'Q' << 24 | 'E' << 16 | 'L' << 8 | 'R',
      
	    /// <summary>
	    /// The OBA values differ only in their top three bytes: 'A' for All or 'O' for Any on top,
	    /// then a digit 1 to 4, then '1' for Full or '3' for Third.
	    /// </summary>
	    ObaFullSpectrum1All	= 'A' << 24 | '1' << 16 | '1' << 8 | '1',
      	ObaFullSpectrum2All	= 'A' << 24 | '2' << 16 | '1' << 8 | '1',
      	ObaFullSpectrum3All	= 'A' << 24 | '3' << 16 | '1' << 8 | '1',
      	ObaFullSpectrum4All	= 'A' << 24 | '4' << 16 | '1' << 8 | '1',

      	ObaFullSpectrum1Any	= 'O' << 24 | '1' << 16 | '1' << 8 | '1',
      	ObaFullSpectrum2Any	= 'O' << 24 | '2' << 16 | '1' << 8 | '1',
      	ObaFullSpectrum3Any	= 'O' << 24 | '3' << 16 | '1' << 8 | '1',
      	ObaFullSpectrum4Any	= 'O' << 24 | '4' << 16 | '1' << 8 | '1',
      
      	ObaThirdSpectrum1All	= 'A' << 24 | '1' << 16 | '3' << 8 | '1',
      	ObaThirdSpectrum2All	= 'A' << 24 | '2' << 16 | '3' << 8 | '1',
      	ObaThirdSpectrum3All	= 'A' << 24 | '3' << 16 | '3' << 8 | '1',
      	ObaThirdSpectrum4All	= 'A' << 24 | '4' << 16 | '3' << 8 | '1',
      
      	ObaThirdSpectrum1Any	= 'O' << 24 | '1' << 16 | '3' << 8 | '1',
      	ObaThirdSpectrum2Any	= 'O' << 24 | '2' << 16 | '3' << 8 | '1',
      	ObaThirdSpectrum3Any	= 'O' << 24 | '3' << 16 | '3' << 8 | '1',
      	ObaThirdSpectrum4Any	= 'O' << 24 | '4' << 16 | '3' << 8 | '1',
    }
}
