using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.MimeMex.Properties;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    public static class CreateDownloadPath
    {
        /// <summary>
        /// Built from the platform's invalid path characters, escaped so they are literal inside
        /// the character class.
        /// </summary>
        public static readonly Regex InvalidPathPattern = new Regex($"[{Regex.Escape(new string(System.IO.Path.GetInvalidPathChars()))}]");
        /// <summary>
        /// Whitelist: anything other than letters, digits, space and -=#&amp;(){}[]_. is removed,
        /// so path separators and drive colons never survive in a file name.
        /// </summary>
        public static readonly Regex InvalidFileNamePattern = new Regex("[^-=#&(){}\\[\\]_. a-zA-Z0-9]");

        /// <summary>
        /// Builds the full path for a downloaded file under the program data folder, creating the
        /// containing folder first. dateTime is seconds since SlmConstants.Epoch; zero or negative
        /// leaves out the date part.
        /// </summary>
        public static string GenerateDownloadFileName(string containingFolder, string model, string serialNum, string meterFileName, string extension, double dateTime = 0, int storage = 0)
        {
            System.Diagnostics.Debug.Assert(!string.IsNullOrEmpty(meterFileName));

            // The meter type is read before the leading "M" is stripped, so the lookup sees the
            // model exactly as it was passed in.
            var type = model.GetMeterTypeFromModel();

            // Remove leading "M" if it exists
            if (model.StartsWith("M")) { model = model.Substring(1); } ;

            var download = GetPathProgData.Data();
            var pathWithFolder = System.IO.Path.Combine(new List<string> { download, containingFolder }.ToArray());
            System.IO.Directory.CreateDirectory(pathWithFolder);

            string preFileNameDateAdd = string.Empty;
            string timeAdd = string.Empty;
            // Example: dateTime 3600 gives "-<epoch date> 010000" in preFileNameDateAdd and
            // "010000" in timeAdd, both relative to the epoch.
            if (dateTime > 0)
            { 
                var time = SlmConstants.Epoch.AddSeconds(dateTime);
                preFileNameDateAdd = $"-{ time:yyyyMMdd HHmmss}";
                timeAdd = $"{ time:HHmmss}";
            }

            string pre = string.Empty; // pre is preceding part of filename

            // external meter models with serial
            if (type == MeterType.HVM200) { pre = $"{model}_{ serialNum}-{ meterFileName}"; } // model returns "mHVM_200" => HVM includes a "_"
            else if (type.Is730() || type.IsX21()) { pre = $"{model} { serialNum}-{ meterFileName}-{ timeAdd}"; } // model is "400", type is "730" for 730 => 730 uses a " "
            else { pre = $"{model}_{ serialNum}{ preFileNameDateAdd}-{ meterFileName}";  }

            // Dots are stripped before one is prepended, so "csv" and ".csv" both become ".csv".
            string fileExt = "." + extension.Replace(".","");
            // For these types every extension except ".xlsx" becomes ".ldbin", whatever the caller
            // asked for.
            if (type.IsFullSlm() || type.IsLegacyLxT())
            {
                // These guys want to output to xlsx
                if (fileExt != ".xlsx") { fileExt = ".ldbin"; }
            }

            // Only storage value 3 adds the "-usb" suffix, which goes before the extension.
            if (storage == 3) // IsStorageThumbDrive
            {
                pre += "-usb";
            }

            pre += fileExt;

            // add prefix to a prog data
            string pathFixed = StripInvalidCharsFromPath(pathWithFolder);
            // Stripping runs after the extension is added, so the dot survives because it is
            // whitelisted, while characters like ':' in the model or serial number are removed.
            pre = StripInvalidCharsFromFileName(pre); // strip invalid from file name

            return System.IO.Path.Combine(pathFixed, pre);
        }

        /// <summary>
        /// Renames the project folder from oldName to newName.
        /// </summary>
        /// <param name="oldName">The old name of the project folder.</param>
        /// <param name="newName">The new name of the project folder.</param>
        /// <returns>Tuple item 1 is bool success, item 2 message, item 3 user friendly details.</returns>
        public static Task<(bool,string, string)> RenameProjectFolder(this string oldName, string newName)
        {
            // Create results, assume failure
            var res = new ValueTuple<bool, string, string>(false, Resources.GIDS_FAILED_TO_RENAME_FOLDER, string.Empty);

            // Messages put a blank line between the header resource and the details.
            string newline = Environment.NewLine;

            try
            { 
                // An empty name or an unchanged name skips all work and returns the failure result
                // built above.
                if (string.IsNullOrEmpty(oldName) == false && string.IsNullOrEmpty(newName) == false && oldName != newName)
                {
                    // Create PathProgData for oldName
                    var prog = GetPathProgData.Data();

                    var old = System.IO.Path.Combine(prog, oldName);
                    var newP = System.IO.Path.Combine(prog, newName);

                    bool oldExists = System.IO.Directory.Exists(old);
                    bool newPExists = System.IO.Directory.Exists(newP);

                    try
                    {
                        // Three cases. Old exists and new does not: move. New exists: keep both
                        // and report that the data was not moved, still counting it as success.
                        // Neither exists: create the new folder.
                        if (oldExists && !newPExists)
                        {
                            // Ensure the parent directory of newP exists
                            var parentDir = System.IO.Path.GetDirectoryName(newP);
                            if (!string.IsNullOrEmpty(parentDir))
                            {
                                System.IO.Directory.CreateDirectory(parentDir);
                            }

                            System.IO.Directory.Move(old, newP);
                        }
                        else if (newPExists)
                        {
                            res.Item2 = Resources.GIDS_HDR_EXISTING_FILES_NOT_MOVED;
                            res.Item3 = $"{ Resources.GIDS_METER_DATA_STORED_IN_FOLDER}{ newline}{ newline}{ Resources.GIDS_FOLDER_ALREADY_EXISTS} { Resources.GIDS_EXISTING_DATA_WILL_NOT_BE_MOVED}";
                        }
                        else if (!oldExists && !newPExists)
                        {
                            System.IO.Directory.CreateDirectory(newP);
                        }
                        res.Item1 = true; // Indicate success
                    }
                    catch (System.IO.DirectoryNotFoundException e)
                    {
                        // A missing folder is still treated as success when the target already
                        // existed, because the data has somewhere to go.
                        string exMsg = e.ToFullExceptionString();
                        var res1 = newPExists;
                        res.Item1 = res1;
                        res.Item3 = res1 ? string.Empty : $"{ Resources.GIDS_METER_DATA_STORED_IN_FOLDER}{ newline}{ newline}{ Resources.GIDS_COULD_NOT_FIND_FOLDER} { Resources.GIDS_CANT_RENAME_METER}{ newline}{ newline}{ exMsg}";
                        // Directory not found exception occurred so we won't rename the file
                    }
                    catch (System.IO.IOException e)
                    {
                        string exMsg = e.ToFullExceptionString();
                        res.Item3 = $"{ Resources.GIDS_METER_DATA_STORED_IN_FOLDER}{ newline}{ newline}{ Resources.GIDS_FILE_MAY_BE_OPEN}{ newline}{ newline}{ exMsg}";
                        // file is open exception occurred so we won't rename the file
                    }
                    catch (UnauthorizedAccessException e)
                    {
                        string exMsg = e.ToFullExceptionString();
                        res.Item3 = $"{ Resources.GIDS_METER_DATA_STORED_IN_FOLDER}{ newline}{ newline}{ Resources.GIDS_DONT_HAVE_PERMISSIONS} { Resources.GIDS_CANT_RENAME_METER}{ newline}{ newline}{ exMsg}";
                        // Unauthorized Access Exception occurred so we won't rename the file
                    }
                    catch (System.Exception e)
                    {
                        string exMsg = e.ToFullExceptionString();
                        // As with a missing folder, an existing target counts as success, but a
                        // message is still returned.
                        var res1 = newPExists;
                        res.Item1 = res1;
                        res.Item3 = res1 ? $"{ Resources.GIDS_METER_DATA_STORED_IN_FOLDER}{ newline}{ newline}{ Resources.GIDS_FAILED_TO_MOVE_FOLDER}{ newline}{ newline}{ exMsg}" : $"{ Resources.GIDS_METER_DATA_STORED_IN_FOLDER}{ newline}{ newline}{ Resources.GIDS_FAILED_TO_MOVE_FOLDER} { Resources.GIDS_CANT_RENAME_METER}{ newline}{ newline}{ exMsg}";
                    }
                }
            }
            catch (System.Exception exAll)
            {
                // Outer errors only get formatted. The result keeps whatever was set before the
                // failure.
                exAll.ToFullExceptionString();
            }

            // This work is synchronous. The Task exists only so the method fits async callers.
            return Task.FromResult(res);
        }

        public static string StripInvalidCharsFromPath(string path)
        {
            path = InvalidPathPattern.Replace(path, "");

            return path;
        }

        public static string StripInvalidCharsFromFileName(string fileName)
        {
            fileName = InvalidFileNamePattern.Replace(fileName, "");
            return fileName;
        }

    }
}
