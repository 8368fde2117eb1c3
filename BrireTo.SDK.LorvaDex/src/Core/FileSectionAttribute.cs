using System;

namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// Marks a file block section, defaulting to SpartanFileBlock.All.
    /// </summary>
    public class FileSectionAttribute : Attribute
    {
        public SpartanFileBlock Section = SpartanFileBlock.All;
    }
}
