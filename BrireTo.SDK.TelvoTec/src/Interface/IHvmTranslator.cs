using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.MetaData;
using BrireTo.SDK.LorvaDex.Services;
using System;

namespace BrireTo.SDK.TelvoTec.Interface
{
    /// <summary>
    /// General HVM translator interface.
    /// </summary>
    public interface IHvmTranslator : ILDTranslator
    {
        /// <summary>
        /// Translate file for complete information from
        /// original translator.
        /// </summary>
        /// <param name="fileName">Path to file.</param>
        /// <param name="autoMerge">Flag indicating to merge data if needed.</param>
        /// <returns>Service reply with file parse information.</returns>
        Tuple<ServiceReply, IDataFileInfo> TranslateFileComplete(string fileName, bool autoMerge);
        /// <summary>
        /// Translate all data after the header.
        /// </summary>
        /// <param name="fileName">Path to file.</param>
        /// <returns>Service reply with file parse information.</returns>
        Tuple<ServiceReply, IDataFileInfo> TranslateOverallComplete(string fileName);
    }
}
