using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.MetaData;
using BrireTo.SDK.LorvaDex.Services;
using System;
using System.IO;

namespace BrireTo.SDK.TelvoTec.Interface
{
    /// <summary>
    /// Common translator interface.
    /// </summary>
    /// <remarks>
    /// This interface is used by traslators for files,
    /// SLM, HVM, M410.  Microphones such as 377C21
    /// are not actually translated, they're uploaded to the
    /// instrument.
    /// </remarks>
    public interface ILDTranslator
    {
        /// <summary>
        /// Translate complete file without options.
        /// </summary>
        /// <param name="fileName">Path to file.</param>
        /// <returns>Reply from parser.</returns>
        Tuple<ServiceReply, IDataFileInfo> TranslateFileComplete(string fileName);
        /// <summary>
        /// Get meta data given the record.
        /// </summary>
        /// <param name="record">Record.</param>
        /// <param name="filename">Name of file.</param>
        /// <returns></returns>
        GeneralInfo ReadMetaData(ILDRecord record, string filename);
        /// <summary>
        /// Clear existing meta data file from previous run.
        /// </summary>
        /// <param name="filePath">File path.</param>
        /// <returns></returns>
        bool ClearExistingMetadata(string filePath);
        /// <summary>
        /// Get unique file identifier.
        /// </summary>
        /// <param name="record">Record to get information from.</param>
        /// <returns>A unique string identifying this data file.</returns>
        /// <remarks>
        /// This is similar to the addin code.  It provides information about
        /// the record for identification purposes greater than serial number,
        /// date and time.  This overload determines instrument type from
        /// actual instance being used, and the serial number, date and time are
        /// determined from the record.
        /// </remarks>
        string GetUniqueFileId(ILDRecord record);
        /// <summary>
        /// Get unique file id given parts.
        /// </summary>
        /// <param name="type">Instrument type or file record type.</param>
        /// <param name="serial">Serial number of instrument.</param>
        /// <param name="timeStamp">Time stamp of start of data.</param>
        /// <param name="sequenceId">Sequence id of date.</param>
        /// <returns></returns>
        string GetUniqueFileId(MeterType type, string serial, uint timeStamp, uint sequenceId);

    }
}
