/*
 * Shared constants: bin counts and width, a missing-value marker, header strings, an overload
 * value and the tab captions.
 */
using System;

namespace BrireTo.SelmeVex.VelmeRa.Legacy
{
    public static class HvmConstants
    {
        public const int MetricsWidth = 18;
        public const int FullObaBinCount = 13;
        public const int ThirdObaBinCount = 39;
        public const int BinWidth = 6;

        public const int HVM_MISSING_VAL = -1;

        public const string VersionHeader = "Version:";
        public const string MergeResultHeader = "MergeResult: ";
        public const double HVM1_OVERLOADVAL = 1842000000.0;
        public const string MEASUREMENT_INTERRUPTED = "Measurement interrupted";

        /// <summary>
        /// Five captions, in the same order as TabIndex's TH, X, Y, Z and Sum constants.
        /// </summary>
        public static readonly string[] TabNames = new string[] { "Time History", "X OBA", "Y  OBA", "Z  OBA", "Sum  OBA" };
    }
}
