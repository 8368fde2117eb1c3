/*
 * Orders TimeHistoryEntry_t values by timestamp, with null entries first and the Tms value
 * breaking ties.
 */
using BrireTo.SDK.LorvaDex.Core;
using System.Collections.Generic;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    public class SpartanTimeHistTimeStampComparer : IComparer<TimeHistoryEntry_t>
    {
        public int Compare(TimeHistoryEntry_t x, TimeHistoryEntry_t y)
        {
            int compareResult = 0;

            if (x == null)
            {
                if (y == null)
                {
                    compareResult = 0;
                }
                else
                {
                    compareResult = -1;
                }
            }
            else if (y == null)
            {
                compareResult = 1;
            }
            else
            {
                compareResult = x.Timestamp.CompareTo(y.Timestamp);
                if (compareResult == 0)
                {
                    // Both Tms values are cast to int before comparing, so the tie break is
                    // numeric.
                    compareResult = ((int)x.Tms).CompareTo((int)y.Tms);
                }
            }
            return compareResult;
        }
    }
}
