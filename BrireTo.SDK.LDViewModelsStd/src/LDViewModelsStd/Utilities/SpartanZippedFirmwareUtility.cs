using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDViewModelsStd.Interface;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace BrireTo.SDK.LDViewModelsStd.Utilities
{
    /// <summary>
    /// Takes care of unzipping the location you want and searching for the needed files. Can continue 
    /// to unzip a zip or handle downloading and storing files and version to store for later use.
    /// </summary>
    public class SpartanZippedFirmwareUtility : IZippedFirmwareFile
    {
        private readonly IMeterViewModel _vm;

        public SpartanZippedFirmwareUtility(IMeterViewModel vm) => _vm = vm;

        /// <summary>
        /// Errors are returned in ErrorMessage rather than thrown. With several matching entries,
        /// each slot takes the first path in extraction order.
        /// </summary>
        public async Task<ExtractedFiles> ExtractFirmwareUpdateFiles(string filePath, string extractPath)
        {
            var result = new ExtractedFiles
            {
                SelectedFilePath = filePath,
                ExtractPath = extractPath
            };

            try
            {
                // Create the directory if it doesn't exist
                Directory.CreateDirectory(extractPath);

                // Expand the zip archive and get the extracted file paths
                var extractedFilePaths = await ZipUtil.ExpandZipAsync(filePath, extractPath)
                    .ConfigureAwait(false);

                if (extractedFilePaths.Count > 0)
                {
                    result.UpdateOrDfuFile = extractedFilePaths.FirstOrDefault(x => x.EndsWith(".dfu", StringComparison.OrdinalIgnoreCase));
                    // "app.fwble" and "360.fwble" are told apart by their suffix, so a file named
                    // like "xapp.fwble" would also match the first pattern.
                    result.PatchOrBleFile = extractedFilePaths.FirstOrDefault(x => x.EndsWith("app.fwble", StringComparison.OrdinalIgnoreCase));
                    result.Bmd360BleFile = extractedFilePaths.FirstOrDefault(x => x.EndsWith("360.fwble", StringComparison.OrdinalIgnoreCase));
                    result.FactoryOrFlashFile = extractedFilePaths.FirstOrDefault(x => x.EndsWith(".bin", StringComparison.OrdinalIgnoreCase));
                    result.VersionsFile = extractedFilePaths.FirstOrDefault(x => x.EndsWith(".txt", StringComparison.OrdinalIgnoreCase));
                }
                else
                {
                    string msg = "Failed to extract any valid files from zip archive.";
                    result.ErrorMessage = msg;
                }
            }
            catch(Exception ex)
            {
                string msg = ex.ToFullExceptionString();
                result.ErrorMessage = msg;
            }

            // Awaiting Task.FromResult adds nothing here; it simply returns the result.
            return await Task.FromResult(result);
        }


        public Task<ExtractedFiles> GetUpdateFileAsync(ExtractedFiles extracted) => GetDfuAndBleVersionsAsync(extracted);
        /// <summary>
        /// currentVersion is ignored; both overloads do the same thing.
        /// </summary>
        public Task<ExtractedFiles> GetUpdateFileAsync(ExtractedFiles extracted, string currentVersion) => GetDfuAndBleVersionsAsync(extracted);

        /// <summary>
        /// If we have a version txt file we can look at it to get the version
        /// from the built in firmware rather then having to ask for it from the meter.
        /// </summary>
        /// <param name="extracted">Includes path to current versions file.</param>
        /// <returns>Path/file that should be used.</returns>
        private async Task<ExtractedFiles> GetDfuAndBleVersionsAsync(ExtractedFiles extracted)
        {
            // Reads the first three lines of the versions file as DFU, BLE and 360 BLE versions,
            // in that order, keeping the text after the last tab. A line with no tab is kept
            // whole, and a missing line gives an empty string.
            try
            {
                if (!string.IsNullOrEmpty(extracted.VersionsFile))
                {
                    using var sr = new StreamReader(extracted.VersionsFile);

                    string? firstLine = await sr.ReadLineAsync();
                    // Adding 1 makes the "no tab" result of -1 into 0, so a line without a tab is
                    // kept whole. For example, "DFU\t1.2.3" gives "1.2.3". A line ending in a tab
                    // gives an empty string.
                    int lastIndex = (firstLine?.LastIndexOf('\t') ?? -1) + 1;
                    string UpdateOrDfuVersion = (lastIndex >= 0 && lastIndex < firstLine?.Length) ? firstLine.Substring(lastIndex) : string.Empty;

                    string? secondLine = await sr.ReadLineAsync();
                    lastIndex = (secondLine?.LastIndexOf('\t') ?? -1) + 1;
                    string BaseOrBleVersion = (lastIndex >= 0 && lastIndex < secondLine?.Length) ? secondLine.Substring(lastIndex) : string.Empty;

                    string? thirdLine = await sr.ReadLineAsync();
                    lastIndex = (thirdLine?.LastIndexOf('\t') ?? -1) + 1;
                    string Bmd360BleVersion = (lastIndex >= 0 && lastIndex < thirdLine?.Length) ? thirdLine.Substring(lastIndex) : string.Empty;

                    extracted.UpdateOrDfuVersion = UpdateOrDfuVersion;
                    extracted.BaseOrBleVersion = BaseOrBleVersion;
                    extracted.Bmd360BleVersion = Bmd360BleVersion;
                }
            }
            catch(Exception ex)
            {
                string msg = ex.ToFullExceptionString();
                extracted.ErrorMessage = msg;
            }

            return extracted;
        }
    }
}
