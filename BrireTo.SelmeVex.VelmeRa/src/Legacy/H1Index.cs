namespace BrireTo.SelmeVex.VelmeRa.Legacy
{
    /// <summary>
    /// Helper class to index into an 8 element array of float to
    /// insure that the array data is transferred correctly to and 
    /// from the HvmEvent class.
    /// </summary>
    public class H1Index
    {
        /// <summary>
        /// RMS values take slots 0 to 3 and peak values take slots 4 to 7, in the same X, Y, Z, Sum
        /// order.
        /// </summary>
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
