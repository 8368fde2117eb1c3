/*
 * Attribute holding a MeterCategory that is set once in the constructor and read-only afterwards.
 */
using System;
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.LorvaDex.Core
{
    public class MeterCategoryAttribute : Attribute
    {
        public readonly MeterCategory Category;
        public MeterCategoryAttribute(MeterCategory category)
        {
            Category = category;
        }
    }
}
