/*
 * Turns a chosen firmware file or zip archive into an ExtractedFiles record, then picks the file
 * to flash onto the meter. ExtractFirmwareUpdateFiles either uses a single full, patch or factory
 * file as it is, or unzips the archive and sorts its entries into slots by name.
 * GetUpdateFileAsync prefers a factory file; otherwise it reads versions from the text file and
 * lets SelectFullOrPatchAsync weigh them against the current version. Failures are reported
 * through ErrorMessage rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Utilities;

namespace BrireTo.SDK.LDViewModelsStd.Utilities
{
    public class M831CZippedFirmwareUtility : Interface.IZippedFirmwareFile
    {
        /// <summary>
        /// Supplies the current firmware version and the version comparison used when choosing
        /// between patch and full.
        /// </summary>
        private readonly Interface.IMeterViewModel _vm;

        public M831CZippedFirmwareUtility(Interface.IMeterViewModel vm)
        {
            _vm = vm;
        }

        public async Task<ExtractedFiles> ExtractFirmwareUpdateFiles(string filePath, string extractPath)
        {
            var result = new ExtractedFiles { SelectedFilePath = filePath, ExtractPath = extractPath };

            try
            {
                IList<string> fileNames = new List<string>();
                // Names containing full, patch or factory in any case skip unzipping:
                // Meter_FULL.bin is used directly, while Firmware.zip is expanded.
                var justFileName = Path.GetFileName(filePath).ToLower();
                if (justFileName.Contains("full") || justFileName.Contains("patch") || justFileName.Contains("factory"))
                {
                    fileNames.Add(filePath);
                }
                else
                {
                    Directory.CreateDirectory(extractPath);
                    fileNames = await ZipUtil.ExpandZipAsync(filePath, extractPath!).ConfigureAwait(false);
                }

                // An archive that yields no entries returns here with an error and no slots
                // assigned.
                if (fileNames.Count == 0)
                {
                    var msg = "Failed to extract any valid files from zip archive.";
                    result.ErrorMessage = msg;
                    return result;
                }

                // Each slot takes the first path whose lowercase text contains its keyword, or an
                // empty string. A single picked file leaves VersionsFile empty unless its name
                // ends in .txt, so selection later falls to the factory or SelectedFilePath
                // branch.
                result.UpdateOrDfuFile = fileNames.FirstOrDefault(x => x.ToLower().Contains("full")) ?? string.Empty;
                result.PatchOrBleFile = fileNames.FirstOrDefault(x => x.ToLower().Contains("patch")) ?? string.Empty;
                result.FactoryOrFlashFile = fileNames.FirstOrDefault(x => x.ToLower().Contains("factory")) ?? string.Empty;
                result.VersionsFile = fileNames.FirstOrDefault(x => x.ToLower().EndsWith(".txt")) ?? string.Empty;
            }
            catch (Exception exc)
            {
                // Failures while naming, extracting or sorting become text in ErrorMessage, and
                // slots already filled are kept.
                var msg = exc.ToFullExceptionString();
                result.ErrorMessage = msg;
            }

            return result;
        }
        
        public Task<ExtractedFiles> GetUpdateFileAsync(ExtractedFiles extracted)
        {
            // Takes the current version from the view model's model, or passes null when there is
            // no view model.
            return GetUpdateFileAsync(extracted, _vm?.Model.FirmwareVersion);
        }

        public Task<ExtractedFiles> GetUpdateFileAsync(ExtractedFiles extracted, string? currentVersion)
        {
            return GetFullOrPatchUpdateFileAsync(extracted, currentVersion);
        }
        
        /// <summary>
        /// Writes the chosen path back into extracted.UpdateOrDfuFile, which holds an empty string
        /// when selection fails. An exception leaves that field unchanged and sets ErrorMessage
        /// instead.
        /// </summary>
        private async Task<ExtractedFiles> GetFullOrPatchUpdateFileAsync(ExtractedFiles extracted, string? currentVersion)
        {
            try
            {
                var resultingFileName = string.Empty;
                var fullUpdateFile = extracted.UpdateOrDfuFile;
                var patchUpdateFile = extracted.PatchOrBleFile;
                var factoryUpateFile = extracted.FactoryOrFlashFile;
                var versionsFile = extracted.VersionsFile;
                var nl = Environment.NewLine;

                // A factory image takes priority and is chosen without reading any versions.
                if (!string.IsNullOrEmpty(factoryUpateFile))
                {
                    resultingFileName = factoryUpateFile;
                }
                else if (!string.IsNullOrEmpty(versionsFile))
                {
                    string updateVersion;
                    string baseVersion;
                    using (var fs = new StreamReader(versionsFile))
                    {
                        var versionLine = await fs.ReadLineAsync();
                        // Line one gives the update version and line two the base version, each
                        // taken after the first '='. A missing line makes the lifted comparison
                        // false, which gives an empty version. With no '=' the whole line is kept.
                        // Example: ver=4_1_2 becomes 4.1.2.
                        var startPos = versionLine?.IndexOf('=') + 1 ?? -1;
                        updateVersion = startPos < versionLine?.Length ? versionLine![startPos..].Replace("_", ".") : string.Empty;
                        
                        versionLine = await fs.ReadLineAsync();
                        startPos = versionLine?.IndexOf('=') + 1 ?? -1;
                        baseVersion = startPos < versionLine?.Length ? versionLine![startPos..].Replace("_", ".") : string.Empty;
                    }
                    
                    // The parsed versions are stored before selection, so they stay on the record
                    // even if selection fails.
                    extracted.UpdateOrDfuVersion = updateVersion;
                    extracted.BaseOrBleVersion = baseVersion;
                
                    resultingFileName = await SelectFullOrPatchAsync(patchUpdateFile, fullUpdateFile,
                                                                     currentVersion, updateVersion, baseVersion)
                                                .ConfigureAwait(false);
                    // An empty result, or one naming neither full nor patch, is rejected. The
                    // message lists the base, current and update versions and the rejected name.
                    if (string.IsNullOrEmpty(resultingFileName) ||
                        (!resultingFileName.ToLower().Contains("full") && !resultingFileName.ToLower().Contains("patch")))
                    {
                        var msg = $"Failed to select Full/Patch!{nl}   Base Version: {baseVersion}{nl}" +
                                  $"Current Version: {currentVersion}{nl} Update Version: {updateVersion}{nl}" +
                                  $"ResultingFileName: {resultingFileName}";
                        extracted.ErrorMessage = msg;
                        resultingFileName = string.Empty;
                    }
                }
                else
                {
                    // A full or patch file picked by itself (not unzipped) is used as it is.
                    resultingFileName = extracted.SelectedFilePath == fullUpdateFile || extracted.SelectedFilePath == patchUpdateFile
                        ? extracted.SelectedFilePath : string.Empty;
                    // Reached when there is no factory or versions file and the picked path
                    // matches neither slot, as after unzipping an archive with no .txt entry.
                    if (string.IsNullOrEmpty(resultingFileName))
                    {
                        extracted.ErrorMessage = "Failed to select Full/Patch!";
                    }
                }

                extracted.UpdateOrDfuFile = resultingFileName;
            }
            catch (Exception exc)
            {
                var msg = exc.ToFullExceptionString();
                extracted.ErrorMessage = msg;
            }

            return extracted;
        }
        
        /// <summary>
        /// Returns patchUpdateFile only if it is non-empty, contains patch and the version rules
        /// allow it. Otherwise it returns fullUpdateFile, which may itself be empty.
        /// </summary>
        private async Task<string> SelectFullOrPatchAsync(string patchUpdateFile, string fullUpdateFile,
                                                           string currVersion, string patchVersion, string baseVersion)
        {
            var patchOk = !string.IsNullOrEmpty(patchUpdateFile) && 
                          patchUpdateFile.ToLower().Contains("patch");
            if (patchOk)
            {
                // All three versions are normalised alike: R, T, D and P become their own
                // dot-separated segments, then R and P are renamed to T so these three compare as
                // equal. Example: 3.0.1R becomes 3.0.1.T., which splits into 3, 0, 1, T and an
                // empty part.
                baseVersion = baseVersion.Replace("R", ".R.")
                                         .Replace("T", ".T.")
                                         .Replace("D", ".D.")
                                         .Replace("P", ".P.")
                                         .Replace("R", "T")
                                         .Replace("P", "T");  // not a typo SETPOINT - T
                currVersion = currVersion.Replace("R", ".R.")
                                         .Replace("T", ".T.")
                                         .Replace("D", ".D.")
                                         .Replace("P", ".P.")
                                         .Replace("R", "T")
                                         .Replace("P", "T");  // not a typo SETPOINT - T
                 patchVersion = patchVersion.Replace("R", ".R.")
                                            .Replace("T", ".T.")
                                            .Replace("D", ".D.")
                                            .Replace("P", ".P.")
                                            .Replace("R", "T")
                                            .Replace("P", "T");   // not a typo SETPOINT - T
                
                var baseSplits = baseVersion.Split('.');
                var currSplits = currVersion.Split('.');
                var patchSplits = patchVersion.Split('.');
                // If current and patch both have a fourth segment and they differ, such as D
                // against T, the full file is chosen without comparing the numbers.
                if (currSplits.Length>3 && patchSplits.Length>3 && currSplits[3] != patchSplits[3])
                {
                    patchOk = false;
                }
                else
                {
                    var cmpCurrBase = await _vm.VersionGreaterLessOrEqualTo(currVersion, baseVersion);
                    var cmpCurrPatch = await _vm.VersionGreaterLessOrEqualTo(currVersion, patchVersion);
                    // If comparing current with base gives Less, the full file is used. Greater
                    // allows the patch whatever the patch version is.
                    if (cmpCurrBase == VerCompare.Less)
                    {
                        patchOk = false;
                    }
                    else if (cmpCurrBase == VerCompare.Greater)  // # for FW 3.x.x
                    {
                        patchOk = true;
                    }
                    else if (cmpCurrBase == VerCompare.Equal && cmpCurrPatch == VerCompare.Less)  // for FW 4.x.x
                    {
                        patchOk = true;
                    }
                    else if (cmpCurrPatch == VerCompare.Greater)  // for FW 4.x.x
                    {
                        patchOk = true;
                    }
                    else if (cmpCurrPatch == VerCompare.Equal)  // for FW 4.x.x
                    {
                        patchOk = false;
                    }
                    else
                    {
                        patchOk = false;
                    }
                }
            }
            
            return patchOk ? patchUpdateFile : fullUpdateFile;
        }
    }
}
