/*
 * Index constants: RMS X, Y, Z and sum at 0 to 3, then peak values in the same axis order at 4 to
 * 7.
 */
namespace BrireTo.SDK.LorvaDex.Legacy
{
    public class H1Index
    {
        public const int rmsX = 0;
        public const int rmsY = 1;
        public const int rmsZ = 2;
        public const int rmsSum = 3;
        public const int peakX = 4;
        public const int peakY = 5;
        public const int peakZ = 6;
        public const int peakSum = 7;
    }
}
