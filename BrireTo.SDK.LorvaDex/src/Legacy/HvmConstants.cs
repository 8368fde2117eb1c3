/*
 * Holds shared constants for the metric and band layouts, a missing-value marker, header prefixes,
 * an overload value and a tab caption list. TabIndex gives each caption's position within
 * TabNames.
 */
using System;
using BrireTo.SDK.MimeMex.Properties;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    public static class HvmConstants
    {
        public const Int32 MetricsWidth = 18;
        public const Int32 FullObaBinCount = 13;
        public const Int32 ThirdObaBinCount = 39;
        public const Int32 BinWidth = 6;
        public const Int32 HVM_MISSING_VAL = -1;

        static readonly string _validAmaxInIntervalVersion = "5.0";
        public static string ValidAmaxInIntervalVersion
        {
            get { return _validAmaxInIntervalVersion; }
        }
        
        static readonly Int32 _hvmXyzSumCount = 4;
        public static Int32 HvmXyzSumCount
        {
            get { return _hvmXyzSumCount; }
        }

        /// <summary>
        /// Captions are in TabIndex order (TH 0, X 1, Y 2, Z 3, Sum 4); the first caption and the
        /// sum prefix come from the Resources class and are read when the class initializes.
        /// </summary>
        public static readonly String[] TabNames = new String[]
        {
            Resources.GIDS_TIME_HISTORY,
            "X OBA",
            "Y  OBA",
            "Z  OBA",
            Resources.GIDS_sum + "  OBA"
        };

        public const String VersionHeader = "Version:";  // flags start of version line
        public const String MergeResultHeader = "MergeResult: "; // flags start of merge response line

        public const double HVM1_OVERLOADVAL = 1.842E9;
        public const String MEASUREMENT_INTERRUPTED = "Measurement interrupted";

    }

    /// <summary>
    /// Must stay in step with the order of HvmConstants.TabNames.
    /// </summary>
    public class TabIndex
    {
        public const Int32 TH = 0;
        public const Int32 X = 1;
        public const Int32 Y = 2;
        public const Int32 Z = 3;
        public const Int32 Sum = 4;
    }
}
