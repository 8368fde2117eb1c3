using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Services;
using System;

namespace BrireTo.SDK.TelvoTec.Interface
{
    /// <summary>
    /// Interface for M410 / Spartan type instruments.
    /// </summary>
    public interface ISpartanTranslator : ILDTranslator
    {
        /// <summary>
        /// Translate file without options.
        /// </summary>
        /// <param name="fileName">Path of file.</param>
        /// <param name="blockSelect">Flags that select items to translate.</param>
        /// <param name="index">Zero-based starting index of record to translate.</param>
        /// <param name="numRecords">Number of records to translate.  Multiple records pertain to intervals and occur when Rover is connected.</param>
        /// <returns></returns>
        Tuple<ServiceReply, IDataFileInfo> TranslateFileComplete(string fileName, SpartanFileBlock blockSelect = SpartanFileBlock.All, int index = 0, int numRecords = 1);
        /// <summary>
        /// Translate noise files from the M410.  Alternate path provider is required.
        /// </summary>
        /// <param name="fileName">Name of full file.</param>
        /// <param name="pathProvider">Path provider which handles getting alternative path.</param>
        /// <param name="blockSelect">Block to translate.</param>
        /// <param name="index">Zero-based index of record in file to translate.</param>
        /// <param name="numRecords">Number of records to translate.</param>
        /// <returns>Service reply and translation information.</returns>
        /// <remarks>
        /// The M410 / M210 syncing operation
        /// builds unit -> folder -> yyyy -> mm -> dd... and then LAeq, LCpk, noise files stored in
        /// in 'unit' folder.  This is passed to the alternative path so the full file can still be processed.
        /// If the instrument was detached or left with PDM overloads, there is no alternative path and the
        /// noise file is not parsed.  If the shell merges files, this becomes kind of useless.
        /// </remarks>
        Tuple<ServiceReply, IDataFileInfo> TranslateFileComplete(string fileName, IPathProvider pathProvider, SpartanFileBlock blockSelect = SpartanFileBlock.All, int index = 0, int numRecords = 1);
    }
}
