using Newtonsoft.Json.Linq;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.MetaData;
using BrireTo.SDK.LorvaDex.Services;
using BrireTo.SDK.ZennoFenStd;
using BrireTo.SDK.TelvoTec.Interface;
using System;
using System.IO;
using System.Linq;

namespace BrireTo.SDK.TelvoTec.Base
{
	public abstract class TranslatorBase : ILDTranslator
    {
        /// <summary>
        ///     Translates various file formats to the slm data structure.
        /// </summary>
        /// <param name="fileName">The file name to translate.</param>
        /// <returns>Object with the translation source data structure that must be cast to the expected data structure an the file info.</returns>
        public abstract Tuple<ServiceReply, IDataFileInfo> TranslateFileComplete(string fileName);

        /// <summary>
        ///     Opens the meta file without deleting it afterwards.
        /// </summary>
        /// <param name="record">The currently parsed source data structure</param>
        /// <param name="filename">Path to directory for storing meta file.</param>
        /// <returns>Meta data read from meta file, any user be stored manually at application level</returns>
        public virtual GeneralInfo ReadMetaData(ILDRecord record, string filename) => ReadMetaData(record, filename, false);

        /// <summary>
        ///     Opens the meta file in which stores all info about the recording made by user. Meta file is a JSON file which
        ///     provides any meter recording information such as date, time, location, notes etc.
        /// </summary>
        /// <param name="record">The currently parsed source data structure</param>
        /// <param name="filename">Path to directory for storing meta file.</param>
        /// <param name="deleteMetaFile">Should delete meta file after export or now.</param>
        /// <returns>Meta data read from meta file, any user be stored manually at application level</returns>
        public virtual GeneralInfo ReadMetaData(ILDRecord record, string filename, bool deleteMetaFile)
        {
            GeneralInfo metaData = default;
            // The sidecar file sits beside the data file with the same name and a ".meta"
            // extension.
            var ghostFile = Path.Combine(Path.GetDirectoryName(filename), Path.GetFileNameWithoutExtension(filename) + ".meta");
            try
            {
                // A missing file, bad JSON or a read error returns default, which is null for a
                // reference type, and leaves the record unchanged.
                if (File.Exists(ghostFile))
                {
                    var info = JObject.Parse(File.ReadAllText(ghostFile));
                    // Absent keys become empty strings. The meter type comes from the model
                    // string.
                    record.Model = (string)info?["Model"] ?? string.Empty;
                    record.MeterType = TaldeFen.GetMeterTypeFromModel(record.Model);
                    record.SerialNumber = (string)info?["SerialNumber"] ?? string.Empty;
                    record.FwVersion = (string)info?["FirmwareVersion"] ?? string.Empty;
                    record.User = (string)info?["User"] ?? string.Empty;
                    record.Location = (string)info?["Location"] ?? string.Empty;
                    record.JobDescription = (string)info?["JobDescription"] ?? string.Empty;
                    // The note is appended to any existing note, not replacing it.
                    record.GenInfoNote += (string)info?["Note"] ?? string.Empty;

                    metaData = new GeneralInfo
                    {
                        User = record.User ?? string.Empty,
                        Location = record.Location ?? string.Empty,
                        JobDescription = record.JobDescription ?? string.Empty,
                        Note = record.GenInfoNote ?? string.Empty
                    };

                    if (deleteMetaFile)
                    {
                        // A failed delete is ignored, so the metadata is still returned.
                        try
                        {
                            File.Delete(ghostFile);
                        }
                        catch (Exception)
                        {
                            // ignored
                        }
                    }
                }
            }
            catch (Exception)
            {
                // ignored
            }
            return metaData;
        }

        /// <summary>
        ///     Clears any existing meta data in a file
        /// </summary>
        /// <param name="filePath">The file to clear.</param>
        /// <returns>True for success, false for failure</returns>
        public virtual bool ClearExistingMetadata(string filePath) => false;

        /// <summary>
        ///     Gets a unique string identifier based upon the aggregates of the meter type, serial number, start time and sequence number.
        /// </summary>
        public string GetUniqueFileId(ILDRecord record)
        {
            var (meterType, serial, timeStamp, sequenceId) = (record.MeterType, record.SerialNumber, record.StartTimeSeconds, record.SequenceId);
            return GetUniqueFileId(meterType, serial, timeStamp, sequenceId);
        }

        /// <summary>
        ///     Gets a unique string identifier based upon the aggregates of the meter type, serial number, start time and sequence number.
        /// </summary>
        public string GetUniqueFileId(MeterType type, string serial, uint timeStamp, uint sequenceId) => new AgencyApproval().GetUniqueFileId(type, serial, timeStamp, sequenceId);

        /// <summary>
        ///     Opens a file for write before sequence number correction in a translator.
        /// </summary>
        /// <param name="fileName">Name of a file.</param>
        /// <returns>The opened file.</returns>
        public static FileStream OpenFile(string fileName)
        {
            FileStream file = null;
            // open with write access, only fallback to read access if unauthorized
            try
            {
                // Write access is tried first. Only UnauthorizedAccessException falls back to
                // read-only, and other errors reach the caller.
                file = new FileStream(fileName, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
            }
            catch (UnauthorizedAccessException)
            {
                file = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            }

            return file;
        }

        /// <summary>
        ///     Gets an export file type based on a file name
        /// </summary>
        /// <param name="fileToTranslate">The file name to translate.</param>
        /// <returns>The export file type.</returns>
        public static ExportFileType GetExportFileType(string fileToTranslate) =>
            Path.GetExtension(fileToTranslate).ToLower() switch
            {
                ".xlsx" => ExportFileType.xlsx,
                ".slmdl" => ExportFileType.slmdl,
                ".hvm2" => ExportFileType.hvm2,
                ".hvm1" => ExportFileType.hvm1,
                ".ld7" => ExportFileType.ld7,
                _ => ExportFileType.ldbin
            };

        /// <summary>
        ///     Gets a translate file type based on a file name
        /// </summary>
        /// <param name="fileToTranslate">The file name to translate.</param>
        /// <returns>The translate file type.</returns>
        public static TranslateType GetTranslateFileType(string fileToTranslate) =>
            Path.GetExtension(fileToTranslate).ToLower() switch
            {
                ".slmdl" => TranslateType.Slmdl,
                ".hvm2" => TranslateType.Hvm200,
                ".hvm1" => TranslateType.Hvm100,
                ".ld7" => TranslateType.Spartan,
                ".ldbin" => TranslateType.LDBin,
                ".raw" => TranslateType.HVM200Raw,
                _ => TranslateType.Invalid
            };
    }
}
