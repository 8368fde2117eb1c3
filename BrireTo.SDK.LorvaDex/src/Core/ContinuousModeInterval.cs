namespace BrireTo.SDK.LorvaDex.Core
{
    // These are a set of fixed intervals that someone can use for automatic daily downloading.
    // They are mostly based around the 24 hour day, so they are not evenly spaced. However, they
    // are evenly divisable into the 24 hour day, so would operate in a somewhat predictable manner.
    public enum ContinuousModeInterval
    {
        /// <summary>
        /// Same order and values as ContModeInterval_t. Each step divides 24 h evenly, for example
        /// 24 h / 10 min = 144 runs a day.
        /// </summary>
        [DisplayString(Name = "24 h")] H24,
        [DisplayString(Name = "12 h")] H12,
        [DisplayString(Name = "6 h")] H6,
        [DisplayString(Name = "4 h")] H4,
        [DisplayString(Name = "2 h")] H2,
        [DisplayString(Name = "1 h")] H1,
        [DisplayString(Name = "30 min")] M30,
        [DisplayString(Name = "15 min")] M15,
        [DisplayString(Name = "10 min")] M10,
        [DisplayString(Name = "5 min")] M5,
        [DisplayString(Name = "2 min")] M2,
        [DisplayString(Name = "1 min")] M1,
    }

}
