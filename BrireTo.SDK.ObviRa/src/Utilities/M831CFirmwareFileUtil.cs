/*
 * Picks the firmware file to install on a meter. ExtractFirmwareUpdateFiles turns the given path
 * into a candidate list, either the file itself or the contents of an expanded zip, and
 * GetUpdateFileAsync picks one entry from that list. A factory file is preferred; otherwise the
 * update and base versions are read from a text file in the list and compared with the meter's
 * current version to choose the patch or the full file. CompareVersions supplies the ordering for
 * that decision.
 */
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.ObviRa.Interface;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace BrireTo.SDK.ObviRa.Utilities
{
    public class M831CFirmwareFileUtil : IZippedFirmwareFile
    {
        public async Task<IList<string>> ExtractFirmwareUpdateFiles(string filePath, string extractPath)
        {
            IList<string> files = new List<string>();
            string name = Path.GetFileName(filePath);

            // Full, patch and factory files are used as they are.
            string n0 = name.ToLower();
            // Matching is case-insensitive and looks only at the file name, so "x_FULL.bin" counts
            // while a folder name holding these words does not.
            if(n0.Contains("full") || n0.Contains("patch") || n0.Contains("factory"))
            {
                files.Add(filePath);  
            }
            else // Otherwise the file is a zip holding the update files.
            {
                // Creating the target first lets expansion proceed when the folder is missing; an
                // existing folder is left as is.
                Directory.CreateDirectory(extractPath);
                files = await ZipUtil.ExpandZipAsync(filePath, extractPath).ConfigureAwait(false);
            }

            return files;
        }

        public async Task<string> GetUpdateFileAsync(IList<string> files, string currentVersion)
        {
            return await GetFullOrPatchUpdateFileAsync(files, currentVersion).ConfigureAwait(false);

        }

        private async Task<string> GetFullOrPatchUpdateFileAsync(IList<string> files, string currentVersion)
        {
            string result = string.Empty;
            string txt_file = string.Empty;
            string fullUpdateFile = string.Empty; // "Full"
            string patchUpdateFile = string.Empty; // "Patch"
            string factoryUpdateFile = string.Empty; // "Factory"

            string updateVersion = string.Empty;
            string baseVersion = string.Empty;
            string currVersion = currentVersion;

            try
            {
                // A single-entry list is returned unchecked, such as the one
                // ExtractFirmwareUpdateFiles returns for a full, patch or factory file.
                if (1 == files.Count)
                {
                    result = files[0];
                    return result;
                }

                // Each lookup takes the first match or null; an empty list leaves them all null
                // and ends with an empty result.
                txt_file = files.Where(x => x.ToLower().EndsWith(".txt")).FirstOrDefault();
                factoryUpdateFile = files.Where(x => x.ToLower().Contains("factory")).FirstOrDefault();
                fullUpdateFile = files.Where(x => x.ToLower().Contains("full")).FirstOrDefault();
                patchUpdateFile = files.Where(x => x.ToLower().Contains("patch")).FirstOrDefault();

                if (!string.IsNullOrEmpty(factoryUpdateFile))  // If Factory is present use it above all else.
                {
                    result = factoryUpdateFile;
                    return result;
                }

                if (string.IsNullOrEmpty(txt_file))
                    return result;

                // Each of the two lines keeps the text after its first '=' (the whole line when
                // there is none) with underscores turned into dots, so "V=1_2_3T6" gives
                // "1.2.3T6"; line one is the update version, line two the base. A file with fewer
                // than two lines throws here and yields an empty result.
                using (var file = new StreamReader(txt_file))
                {
                    string line = await file.ReadLineAsync();
                    line = line.Substring((line.IndexOf("=") + 1));
                    updateVersion = line.Replace("_", ".");

                    line = await file.ReadLineAsync();
                    line = line.Substring((line.IndexOf("=") + 1));
                    baseVersion = line.Replace("_", ".");
                }

                result = await SelectFullOrPatchAsync(patchUpdateFile, fullUpdateFile, currVersion, updateVersion, baseVersion).ConfigureAwait(false);
                // This "Full"/"Patch" test is case-sensitive, unlike the lookups above, so a file
                // found through lowercase "full" but not named with "Full" is rejected.
                if (string.IsNullOrEmpty(result)||! (result.Contains("Full")|| result.Contains("Patch")))
                {
                    result = string.Empty;
                }
            }
            catch (Exception)
            {
            }
            // Any exception, including one from a null list, returns the empty string, since
            // result is only set on the successful paths.
            return result;
        }

        /// <summary>
        /// Chooses the patch file when the meter's current version matches the patch's base version
        /// or its update version; otherwise the full file is chosen.
        /// </summary>
        /// <param name="patchUpdateFile"></param>
        /// <param name="fullUpdateFile"></param>
        /// <param name="currVersion"></param>
        /// <param name="patchVersion"></param>
        /// <param name="baseVersion">The version the patch is based on.</param>
        /// <returns></returns>
        private Task<string> SelectFullOrPatchAsync(string patchUpdateFile, string fullUpdateFile, string currVersion, string patchVersion, string baseVersion)
        {
            bool category1 = false;

            if (!string.IsNullOrEmpty(patchUpdateFile) && patchUpdateFile.ToLower().Contains("patch"))
            {
                // Each letter tag becomes its own dot-separated part and R and P are then folded
                // into T, so "1.2.3R4" becomes "1.2.3.T.4" and splits into [1,2,3,T,4]; D stays
                // distinct.
                baseVersion = baseVersion.Replace("R", ".R.").Replace("T", ".T.").Replace("D", ".D.").Replace("P", ".P.").Replace("R", "T").Replace("P", "T");
                currVersion = currVersion.Replace("R", ".R.").Replace("T", ".T.").Replace("D", ".D.").Replace("P", ".P.").Replace("R", "T").Replace("P", "T");
                patchVersion = patchVersion.Replace("R", ".R.").Replace("T", ".T.").Replace("D", ".D.").Replace("P", ".P.").Replace("R", "T").Replace("P", "T");

                string[] cbase = baseVersion.Split('.');
                string[] cmeter = currVersion.Split('.');
                string[] cupdate = patchVersion.Split('.');

                // Index 3 points to the O26 digit.
                if (cmeter.Length > 3 && cupdate.Length > 3 && cmeter[3] != cupdate[3])
                {
                    // The meter's O26 option doesn't match the Firmware update's O26 option. 
                    category1 = false; // Use Full
                }
                else
                {
                    // Example: meter 1.2.3R4, base 1.2.3P2 and update 1.2.3T6 all normalize to tag
                    // T; the meter is Greater than the base (4 > 2) and Less than the update (4 <
                    // 6), so the patch is chosen.
                    VerCompare compMeterVsBase = CompareVersions(cmeter, cbase);
                    VerCompare compMeterVsUpdate = CompareVersions(cmeter, cupdate);

                    // Current FW vs Patch Base Version
                    if (compMeterVsBase == VerCompare.Less)
                    {
                        // A meter below the patch base takes the full file.
                        category1 = false; 
                    }
                    else if (compMeterVsBase == VerCompare.Same) // Current = patch base version -> need patch file
                    {
                        category1 = true;
                    }
                    else if (compMeterVsBase == VerCompare.Greater && compMeterVsUpdate == VerCompare.Less)
                    {
                        category1 = true; 
                    }
                    // Current = patch version -> need patch file
                    else if (compMeterVsUpdate == VerCompare.Same)
                    {
                        category1 = true;
                    }
                    else if (compMeterVsUpdate == VerCompare.Greater)
                    {
                        category1 = false; 
                    }
                    else
                    {
                        // Reached only when a comparison is Invalid, as with a version part that
                        // isn't a number.
                        category1 = false; 
                    }
                }
            }

            // Without a need for a patch, the full file is the default.
            if (!category1 && !string.IsNullOrEmpty(fullUpdateFile) && fullUpdateFile.Contains("Full"))
            {
                // The "Full" check is case-sensitive; when it fails, the last line may still
                // return fullUpdateFile, null or not, and the caller then discards it.
                return Task.FromResult(fullUpdateFile);
            }

            return (category1 ? Task.FromResult(patchUpdateFile) : Task.FromResult(fullUpdateFile));
        }


        /// <summary>
        /// Result of CompareVersions; Invalid marks a part that failed to parse as an integer.
        /// </summary>
        public enum VerCompare
        {
            Less,
            Same,
            Greater,
            Invalid
        };


        // v1 and v2 are the results of the string.Split('.') function.
        // Compares the first three numbers and the fifth part of the versions.
        public VerCompare CompareVersions(string[] v1, string[] v2)  // v1=meter-in, v2=updateFile
        {
            // The first differing part decides, compared as integers so 10 ranks above 9;
            // [1,2,3,T,4] against [1,2,3,T,2] reaches part 4 and gives Greater.
            VerCompare relationship = VerCompare.Same;
            // Either array with fewer than five parts skips the comparison and reports Same.
            if (v1.Length > 4 && v2.Length > 4)
            {
                try
                {
                    // Major release
                    if (int.Parse(v1[0]) > int.Parse(v2[0]))
                    {
                        relationship = VerCompare.Greater;
                    }
                    else if (int.Parse(v1[0]) < int.Parse(v2[0]))
                    {
                        relationship = VerCompare.Less;
                    }
                    else if (int.Parse(v1[1]) > int.Parse(v2[1]))
                    {
                        relationship = VerCompare.Greater;
                    }
                    else if (int.Parse(v1[1]) < int.Parse(v2[1]))
                    {
                        relationship = VerCompare.Less;
                    }
                    else if (int.Parse(v1[2]) > int.Parse(v2[2]))
                    {
                        relationship = VerCompare.Greater;
                    }
                    else if (int.Parse(v1[2]) < int.Parse(v2[2]))
                    {
                        relationship = VerCompare.Less;
                    }
                    else if (int.Parse(v1[4]) > int.Parse(v2[4]))
                    {
                        relationship = VerCompare.Greater;
                    }
                    else if (int.Parse(v1[4]) < int.Parse(v2[4]))
                    {
                        relationship = VerCompare.Less;
                    }
                    else //=0
                    {
                        relationship = VerCompare.Same;
                    }
                }
                catch (Exception)
                {
                    // int.Parse throws on non-numeric or out-of-range parts, and the whole
                    // comparison becomes Invalid.
                    relationship = VerCompare.Invalid;
                }
            }
            return relationship;
        }
    }  
}
