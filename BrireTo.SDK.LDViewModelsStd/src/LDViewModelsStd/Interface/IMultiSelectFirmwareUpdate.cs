/*
 * Contract for firmware updates delivered as an archive. Its files are extracted into an
 * ExtractedFiles value, the correct update file is selected (optionally against the meter's
 * firmware version), and the update is then run from that value with a cancellation token.
 */
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LDViewModelsStd.Utilities;

namespace BrireTo.SDK.LDViewModelsStd.Interface;

public interface IMultiSelectFirmwareUpdate
{
    #region Properties and Commands

    ExtractedFiles Extracted { get; set; }

    #endregion Properties and Commands

    Task<ExtractedFiles> ExtractFilesFromArchive(string filePath);

    Task<ExtractedFiles> ExtractFilesFromArchive(string filePath, string extractPath);

    Task<ExtractedFiles> SelectCorrectUpdateFile(ExtractedFiles extracted);

    Task<ExtractedFiles> SelectCorrectUpdateFile(ExtractedFiles extracted, string meterFirmware);

    Task MultiSelectUpdateMeterAsync(ExtractedFiles extracted, UpdateFileType uft, CancellationToken token);
}
