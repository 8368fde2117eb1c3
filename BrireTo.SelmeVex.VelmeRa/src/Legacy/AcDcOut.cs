/*
 * AC_Weighted is set to 0 and the rest count up in order, so DC_PeakSum is 9.
 */
namespace BrireTo.SelmeVex.VelmeRa.Legacy
{
    public enum AcDcOut
    {
            AC_Weighted = 0x00,
            AC_Bandlimit,
            DC_Rms,
            DC_Min,
            DC_Max,
            DC_Peak,
            DC_RmsSum,
            DC_MinSum,
            DC_MaxSum,
            DC_PeakSum
    }


}
