using System;
using System.Collections.Generic;

namespace BrireTo.SelmeVex.G4.Utilities
{
    /// <summary>
    /// A class to store translations.
    /// </summary>
    public class LanguageMapEntry
    {
        /// <summary>
        /// Cache of translation/identifier pairs.
        /// </summary>
        public Dictionary<string, string> Translations { get; set; }

        /// <summary>
        /// Cache of source files and the dates they were last updated.
        /// </summary>
        /// <remarks>
        /// Used to know if re-parsing of the source file is needed.
        /// </remarks>
        public Dictionary<string, DateTime> Files { get; set; }

        /// <summary>
        /// The size of the longest identifier.
        /// </summary>
        public int Longest { get; set; }
    }
}
