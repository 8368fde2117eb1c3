using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using System.IO;

namespace BrireTo.SDK.TelvoTec.Interface
{
    /// <summary>
    /// Spartan / M410 record parser.
    /// </summary>
    public interface ISpartanRecordParser
    {
        /// <summary>
        /// Read record given manifest and specifications.
        /// </summary>
        /// <param name="source">File stream.</param>
        /// <param name="blockVersion">Block version.</param>
        /// <param name="manifest">Manifest.</param>
        /// <param name="record">Record.</param>
        /// <returns>Parse result and error return.</returns>
        (ParseResult result, ParseError error) Parse(Stream source, SpartanFileBlockVersion blockVersion, ManifestEntrySpartan_t manifest, ISpartanRecord record);
        /// <summary>
        /// Get unique file id given record.
        /// </summary>
        /// <param name="record">Record.</param>
        /// <returns>File id.</returns>
        string GetUniqueFileId(ILDRecord record);
        /// <summary>
        /// Get unique file id.
        /// </summary>
        /// <param name="type">Type of instrument.</param>
        /// <param name="serial">Serial number.</param>
        /// <param name="timeStamp">Timestamp of data.</param>
        /// <param name="sequenceId">Sequence id of file.</param>
        /// <returns>File id.</returns>
        string GetUniqueFileId(MeterType type, string serial, uint timeStamp, uint sequenceId);
    }
}
