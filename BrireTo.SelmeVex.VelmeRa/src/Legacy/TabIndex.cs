namespace BrireTo.SelmeVex.VelmeRa.Legacy
{
    /// <summary>
    /// A helper class for the HV Measure Tabs.
    /// </summary>
    public class TabIndex
    {
        /// <summary>
        /// Tab positions that match HvmConstants.TabNames.
        /// </summary>
        public const int TH = 0;
        public const int X = 1;
        public const int Y = 2;
        public const int Z = 3;
        public const int Sum = 4;
    }
}
