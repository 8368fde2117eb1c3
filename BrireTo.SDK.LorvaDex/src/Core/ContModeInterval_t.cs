/*
 * Automatic interval choices from 24 h down to 1 min, numbered 0 to 11. The spacing is uneven, so
 * the number does not scale with the interval's length.
 */
namespace BrireTo.SDK.LorvaDex.Core
{
    public enum ContModeInterval_t
    {
        [DisplayString(Name = "24 h")] H_24 = 0,
        [DisplayString(Name = "12 h")] H_12,
        [DisplayString(Name = "6 h")] H_6,
        [DisplayString(Name = "4 h")] H_4,
        [DisplayString(Name = "2 h")] H_2,
        [DisplayString(Name = "1 h")] H_1,
        [DisplayString(Name = "30 min")] M_30,
        [DisplayString(Name = "15 min")] M_15,
        [DisplayString(Name = "10 min")] M_10,
        [DisplayString(Name = "5 min")] M_5,
        [DisplayString(Name = "2 min")] M_2,
        [DisplayString(Name = "1 min")] M_1,
    }
}
