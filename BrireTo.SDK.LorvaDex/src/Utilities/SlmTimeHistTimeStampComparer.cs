/*
 * Orders time-history records by timestamp, with null records first. Ties can be broken by one
 * float column, which is compared against a fixed value held by the comparer rather than against
 * the other record.
 */
using BrireTo.SDK.LorvaDex.Legacy;
using System.Collections.Generic;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    public class SlmTimeHistTimeStampComparer : IComparer<TimeHistoryRecord>
    {
        public int TmsIndex { get; }
        public int TmsValue { get; }

        public SlmTimeHistTimeStampComparer(int tmsIndex, int tmsValue)
        {
            TmsIndex = tmsIndex;
            TmsValue = tmsValue;
        }

        public int Compare(TimeHistoryRecord search, TimeHistoryRecord item)
        {
            int compareResult = 0;

            if (search == null)
            {
                if (item == null)
                {
                    compareResult = 0;
                }
                else
                {
                    compareResult = -1;
                }
            }
            else if (item == null)
            {
                compareResult = 1;
            }
            else
            {
                compareResult = search.TimeStamp.CompareTo(item.TimeStamp);
                // A negative TmsIndex turns off the tie break, so equal timestamps compare as
                // equal.
                if (compareResult == 0 && TmsIndex >= 0)
                {
                    // The column value is truncated to int. For example, TmsValue 3 against a
                    // value of 3.7 compares 3 with 3 and returns 0.
                    compareResult = TmsValue.CompareTo((int)item.THFloatVals[TmsIndex]);
                }
            }
            return compareResult;
        }
    }
}
