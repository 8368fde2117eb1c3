/*
 * Holds one process-wide flag that any code can read or set, with no locking.
 */
using System;


namespace BrireTo.SDK.LorvaDex.Utilities
{
    public static class LDStateFlags
    {
        public static Boolean IsAnyMeterUpgrading { get; set; }
    }
}
