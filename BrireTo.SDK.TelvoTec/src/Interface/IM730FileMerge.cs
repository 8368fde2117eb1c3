using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;
using Newtonsoft.Json.Linq;
using System.IO;
using System.Threading.Tasks;

namespace BrireTo.SDK.TelvoTec.Interface
{
    /// <summary>
    /// Files merging interface for M410.
    /// </summary>
    public interface IM730FileMerge : IFileMerge
    {
        /// <summary>
        /// Check for time between runs.
        /// </summary>
        /// <param name="rec1">Record 1.</param>
        /// <param name="rec2">Record 2.</param>
        /// <returns>True if overlap, false otherwise.</returns>
        /// <remarks>
        /// Merging a file will drop file 2 runs before the first run of file 1.  This test simply tests
        /// if the overall timestamps are out-of-order and the last time of record 2 is <i>before</i> the first time, which
        /// means an overlap has occurred.  This is not a sophisticated test for truncation; however, it
        /// will take care of the case where the devices were off and the second file might contain revisions.
        /// </remarks>
        bool CheckForOverlap(SpartanRecord rec1, SpartanRecord rec2);
        /// <summary>
        /// Check weight sections for inconsistencies.
        /// </summary>
        /// <param name="meas1">Measurement 1.</param>
        /// <param name="meas2">Measurement 2.</param>
        /// <returns>True if the measurement settings pass muster.</returns>
        bool CheckWeightSettings(MeasSettingsSpartan_t meas1, MeasSettingsSpartan_t meas2);
        /// <summary>
        /// Check outdoor octave settings.
        /// </summary>
        /// <param name="meas1">Measurement 1.</param>
        /// <param name="meas2">Measurement 2.</param>
        /// <returns>True if the measurement settings pass muster.</returns>
        bool CheckObaSettings(MeasSettingsSpartan_t meas1, MeasSettingsSpartan_t meas2);
        /// <summary>
        /// Check Time History settings.
        /// </summary>
        /// <param name="meas1">Measurement 1.</param>
        /// <param name="meas2">Measurement 2.</param>
        /// <returns>True if the measurement settings pass muster.</returns>
        bool CheckTimeHistorySettings(MeasSettingsSpartan_t meas1, MeasSettingsSpartan_t meas2);
        /// <summary>
        /// Check exceedance settings.
        /// </summary>
        /// <param name="meas1">Measurement 1.</param>
        /// <param name="meas2">Measurement 2.</param>
        /// <returns>True if the measurement settings pass muster.</returns>
        bool CheckExceedanceSettings(MeasSettingsSpartan_t meas1, MeasSettingsSpartan_t meas2);
        /// <summary>
        /// Check sound recording settings.
        /// </summary>
        /// <param name="meas1">Measurement 1.</param>
        /// <param name="meas2">Measurement 2.</param>
        /// <returns>True if the measurement settings pass muster.</returns>
        bool CheckSoundRecordingSettings(MeasSettingsSpartan_t meas1, MeasSettingsSpartan_t meas2);
        /// <summary>
        /// Check Virtual dosimeter settings.
        /// </summary>
        /// <param name="meas1">Measurement 1.</param>
        /// <param name="meas2">Measurement 2.</param>
        /// <returns>True if the measurement settings pass muster.</returns>
        bool CheckVirtualDosimeterSettings(MeasSettingsSpartan_t meas1, MeasSettingsSpartan_t meas2);
        /// <summary>
        /// Merge overall data.
        /// </summary>
        /// <returns>Merged data.</returns>
        Task<OverallDataSpartan_t> MergeOverallData();
        /// <summary>
        /// Merge outdoor octave data.
        /// </summary>
        /// <returns>Merged outdoor octave.</returns>
        Task<ObaData48Bins_t> MergeObaData();
        /// <summary>
        /// Merge exceedance data.
        /// </summary>
        /// <returns>Merged data.</returns>
        Task<ExcdDataSpartan_t> MergeExceedanceData();
        /// <summary>
        /// Merge pre-calibration data.
        /// </summary>
        /// <returns>Pre-calibration data.</returns>
        Task<PrePostCalSpartan_v2_t> MergePreCalibrationData();
        /// <summary>
        /// Merge post-calibration data.
        /// </summary>
        /// <returns>Post calibration data.</returns>
        Task<PrePostCalSpartan_v2_t> MergePostCalibrationData();
        /// <summary>
        /// Merge two detectors.  If second one is older, then nop.
        /// </summary>
        /// <param name="det1">Detector.</param>
        /// <param name="det2">Detector.</param>
        /// <returns>Detector that is newest.</returns>
        Task<DetectorTs_t> MergeDetectors(DetectorTs_t det1, DetectorTs_t det2);
        /// <summary>
        /// Create a manifest.
        /// </summary>
        /// <returns>Manifest for this file.</returns>
        Task<ManifestBlockSpartan_t> CreateManifest();
        /// <summary>
        /// Create a file info header.
        /// </summary>
        /// <param name="blockTag">Block tag.</param>
        /// <param name="version">Version.</param>
        /// <param name="size">Size of payload related to byte count.</param>
        /// <param name="name">Extra file name.</param>
        /// <returns>File info header.</returns>
        Task<FileInfoHeaderSpartan_t> CreateFileInfoHeader(BlockTagSpartan blockTag, int version, string name, int size = 0);
        /// <summary>
        /// Create block header.
        /// </summary>
        /// <param name="blockTag">Block tag.</param>
        /// <param name="version">Version.</param>
        /// <param name="length">Length in bytes of previous payload.</param>
        /// <returns>Block header.</returns>
        Task<BlockHeaderSpartan_t> CreateBlockHeader(BlockTagSpartan blockTag, int version, int length = 0);
        /// <summary>
        /// Create block footer.
        /// </summary>
        /// <param name="blockTag">Block tag.</param>
        /// <param name="data">Payload data in bytes.</param>
        /// <param name="size">Size of payload in bytes.</param>
        /// <returns>Block footer.</returns>
        Task<BlockFooterSpartan_t> CreateBlockFooter(BlockTagSpartan blockTag, byte[] data, int size);
        /// <summary>
        /// Create block footer.
        /// </summary>
        /// <param name="blockTag">Block tag.</param>
        /// <param name="crc">Computed CRC of payload.</param>
        /// <returns>Block footer.</returns>
        Task<BlockFooterSpartan_t> CreateBlockFooter(BlockTagSpartan blockTag, int crc = 0);
        /// <summary>
        /// Write manifest.
        /// </summary>
        /// <param name="outStream">File stream.</param>
        /// <param name="manifest">Manifest.</param>
        /// <returns>Task.</returns>
        Task WriteManifest(FileStream outStream, ManifestBlockSpartan_t manifest);
        /// <summary>
        /// Write merge overall data.
        /// </summary>
        /// <param name="outStream">File stream.</param>
        /// <returns>Task.</returns>
        Task WriteMergedOverallData(FileStream outStream);
        /// <summary>
        /// Write merged session log data.
        /// </summary>
        /// <param name="outStream">File stream.</param>
        /// <returns>Task.</returns>
        Task WriteMergedSessionLogData(FileStream outStream);
        /// <summary>
        /// Write merge notes.
        /// </summary>
        /// <param name="outStream">File stream.</param>
        /// <returns>Task.</returns>
        Task WriteMergedNoteData(FileStream outStream);
        /// <summary>
        /// Write merge time history data.
        /// </summary>
        /// <param name="outStream">File stream.</param>
        /// <returns>Task.</returns>
        Task WriteMergedTimeHistoryData(FileStream outStream);
        /// <summary>
        /// Write merge sound records.
        /// </summary>
        /// <param name="outStream">File stream.</param>
        /// <returns>Task.</returns>
        Task WriteMergedSoundRecords(FileStream outStream);

}
}
