/*
 * Zipped-firmware contract: extract update files from an archive into a folder, then pick the
 * update file, optionally for a given current version.
 */
using BrireTo.SDK.LDViewModelsStd.Utilities;

namespace BrireTo.SDK.LDViewModelsStd.Interface;

public interface IZippedFirmwareFile
{
    Task<ExtractedFiles> ExtractFirmwareUpdateFiles(string filePath, string extractPath);

    Task<ExtractedFiles> GetUpdateFileAsync(ExtractedFiles extracted);

    Task<ExtractedFiles> GetUpdateFileAsync(ExtractedFiles extracted, string currentVersion);
}
