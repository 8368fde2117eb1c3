/*
 * Decides whether the program was started for an unattended export and turns the raw argument list
 * into an ordered list of tag/value pairs for the export code. The constructor loads the default
 * file-name pattern and input/output folders from the persisted options. It then takes the
 * argument list from the environment and sets CommandLineIsActive through CheckCommandLine.
 * ProcessArgs finds each tag by its position, reads the value in the next slot, sets one
 * Export...Records flag and returns the pairs. CheckForVerboseArg runs inside ProcessArgs and may
 * rewrite entries of the shared argument list in place. Problems are reported through the
 * command-line log, CommandLineParamErrors and, in some cases, a dialog.
 */
using BrireTo.SelmeVex.G4.Dialogs;
using BrireTo.SDK.MimeMex.Properties;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDDialogServiceStd;
using BrireTo.Tools.WinSpecific.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using System.Windows;
using ConsoleHelper = BrireTo.SelmeVex.VelmeRa.Utilities.ConsoleHelper;

namespace BrireTo.SelmeVex.G4.Utilities
{
    [SupportedOSPlatform("windows10.0.19041")]
    public class CommandLine
    {
        public readonly string ConstDefFileNamePattern = "$N_$T";
        private readonly ILogProvider _logProvider;
        private readonly ILogFile _log;
        private readonly IPersistenceManager _options;

        /// <summary>
        /// Holds the list returned by environment.CommandLineArgs. CheckForVerboseArg edits its
        /// entries in place, so later lookups by index see the cleaned values.
        /// </summary>
        private IList<string> _args;

        // Params and Results passed to Command-Line
        public bool ExportSoundRecords { get; set; }
        public bool ExportXlsxRecords { get; set; }
        public bool ExportXmlRecords { get; set; }
        public bool ExportUsbRecords { get; set; }
        public bool ExportCsvRecords { get; set; }
        public bool CommandLineMode { get; set; }
        public bool CommandLineParamErrors { get; set; }
        public string CmdLineFileNamePattern { get; set; }
        // End of region


        public bool CommandLineIsActive { get; private set; }
        public string DefCmdLineFileNamePattern { get; set; }
        public string DefCmdLineInputFolder { get; set; }
        public string DefCmdLineOutputFolder { get; set; }
        public string CmdLineInputFolder { get; set; }
        public string CmdLineOutputFolder { get; set; }

        /// <summary>
        /// Starts as file-only logging. ProcessArgs switches it to log plus console when a verbose
        /// flag is found, and every later log write in ProcessArgs passes it on.
        /// </summary>
        private LogOutputType _logOutputType = LogOutputType.LogFile;

        /// <summary>
        /// Rebuilt on each ProcessArgs call, and the order matters to the consumer. The export tag
        /// and its value come first, then the input tag and path at index 1, then the destination
        /// pair if given, then extra pairs such as folderType or -v.
        /// </summary>
        private IList<Tuple<string, string>> ExportParameters { get; set; } = new List<Tuple<string, string>>();

        public CommandLine(ILogProvider logProvider, IPersistenceManager options, ILdEnvironment environment,
           IPathProvider pathProvider)
        {
            DefCmdLineFileNamePattern = ConstDefFileNamePattern;
            // A stored option value wins. If it was saved as empty, the next line falls back to
            // the default pattern; the folder options below have no such empty fallback.
            CmdLineFileNamePattern = options.Get("Options", "DefaultAudioSaveFileName", DefCmdLineFileNamePattern!);
            CmdLineFileNamePattern = string.IsNullOrEmpty(CmdLineFileNamePattern) ? DefCmdLineFileNamePattern : CmdLineFileNamePattern;

            // The trailing backslash in the literal stays in the combined path, so the default
            // folders end with a separator.
            DefCmdLineInputFolder = Path.Combine(pathProvider.DefFilesPath, @"ldbin\");
            CmdLineInputFolder = options.Get("Options", "DefaultAudioInputFolder", DefCmdLineInputFolder!);

            DefCmdLineOutputFolder = Path.Combine(pathProvider.DefFilesPath, @"Exports\");
            CmdLineOutputFolder = options.Get("Options", "DefaultAudioSaveFolder", DefCmdLineOutputFolder!);

            CommandLineMode = false;
            _logProvider = logProvider;
            _log = _logProvider.GetLog(LogType.CommandLineLog);

            _options = options;
            _args = environment.CommandLineArgs;   
            // Must run after _args is assigned, since CheckCommandLine reads it.
            CommandLineIsActive = CheckCommandLine();
        }

        /// <summary>
        /// Matching is exact and case-sensitive. Only the camelCase tags, their two-letter forms or
        /// the all-lowercase long forms turn command-line mode on, so '-ExportAudio', or an
        /// '-inputFile' with no export tag, leaves it off. No input file or folder is looked at
        /// here.
        /// </summary>
        public bool CheckCommandLine()
        {           
            bool CommandLineIsActive = false;
            if (_args.Contains("-exportAudio") || _args.Contains("-ea") || _args.Contains("-exportXlsx") || _args.Contains("-ex") || _args.Contains("-exportXml") || _args.Contains("-el") ||
                _args.Contains("-exportUsb") || _args.Contains("-eu") || _args.Contains("-exportCsv") || _args.Contains("-ec"))
            {
                CommandLineIsActive = true;
            }
            else if (_args.Contains("-exportaudio") || _args.Contains("-exportxlsx") || _args.Contains("-exportxml") || _args.Contains("-exportusb") || _args.Contains("-exportcsv"))
            {
                CommandLineIsActive = true;
            }
            return CommandLineIsActive;
        }

        /// <summary>
        /// Resolves each tag to its index in the argument list and treats the entry after a tag as
        /// that tag's value. Only one export kind is built, and an input tag is required. The
        /// method returns the pairs built so far: empty when the input-path check fails or no
        /// branch matched, possibly partial after an exception.
        /// </summary>
        public IList<Tuple<string, string>> ProcessArgs()
        {
            ExportParameters = new List<Tuple<string, string>>();
            _log.Write(LogLevel.Info, () => { return $"Command-line parameters detected, beginning command-line processing..."; }, _logOutputType);

            var exportAudio = _args.IndexOf("-exportAudio");
            var exportXlsx = _args.IndexOf("-exportXlsx");
            var exportXml = _args.IndexOf("-exportXml");
            var exportUsb = _args.IndexOf("-exportUsb");
            var exportCsv = _args.IndexOf("-exportCsv");
            var inputFile = _args.IndexOf("-inputFile");
            var destFolder = _args.IndexOf("-destFolder");
            // Each tag is looked up as camelCase first, then all-lowercase, then (below) in its
            // short form. IndexOf gives the first occurrence, so a repeated tag uses its first
            // value.
            exportAudio = exportAudio < 0 ? _args.IndexOf("-exportaudio") : exportAudio;
            exportXlsx = exportXlsx < 0 ? _args.IndexOf("-exportxlsx") : exportXlsx;
            exportXml = exportXml < 0 ? _args.IndexOf("-exportxml") : exportXml;
            exportUsb = exportUsb < 0 ? _args.IndexOf("-exportusb") : exportUsb;
            exportCsv = exportCsv < 0 ? _args.IndexOf("-exportcsv") : exportCsv;
            inputFile = inputFile < 0 ? _args.IndexOf("-inputfile") : inputFile;
            destFolder = destFolder < 0 ? _args.IndexOf("-destfolder") : destFolder;

            // '-dfn' has no long or lowercase alias.
            var outputFilePattern = _args.IndexOf("-dfn");

            // Set before any validation, so it stays true even when the arguments turn out to be
            // invalid.
            CommandLineMode = true;

            try
            {
                // similar tags for some commands.
                exportAudio = exportAudio < 0 ? _args.IndexOf("-ea") : exportAudio;
                exportXlsx = exportXlsx < 0 ? _args.IndexOf("-ex") : exportXlsx;
                exportXml = exportXml < 0 ? _args.IndexOf("-el") : exportXml;
                exportUsb = exportUsb < 0 ? _args.IndexOf("-eu") : exportUsb;
                exportCsv = exportCsv < 0 ? _args.IndexOf("-ec") : exportCsv;
                inputFile = inputFile < 0 ? _args.IndexOf("-if") : inputFile;
                destFolder = destFolder < 0 ? _args.IndexOf("-df") : destFolder;

                // Runs before the input-path check below, so a verbose flag glued to the input
                // path is already stripped when that path is inspected.
                var hasVerboseArg = CheckForVerboseArg(_args, inputFile, destFolder);
                if (hasVerboseArg)
                {
                    ConsoleHelper.GetConsole();
                    _logOutputType = LogOutputType.LogAndConsole;
                }

                // A path ending in a backslash just before its closing quote makes that quote
                // literal, and the following tag is swallowed into this value. Finding ' -d' (from
                // -destFolder or -df) inside the input value detects that case. For example, the
                // value 'C:\in" -df C:\out' has ' -d' at index 6, which is above 1, so the dialog
                // is shown and an empty list is returned.
                if (inputFile >= 0 && _args[inputFile + 1].IndexOf(" -d") > 1)
                {
                    string nl = Environment.NewLine;
                    string msg = $"An issue was found with the command-line arguments.{nl}{nl}This is usually caused by including trailing back-slashes on the input and/or output file path.{nl}{nl}Please remove any back-slashes at the end of the paths.";
                    // Closes itself after 10 seconds (the caller once passed a warning type no file declares).
                    new AutoCloseMessage("Error in Command-Line Arguments", msg, 10).ShowDialogSafe();
                    _log.Write(LogLevel.Info, msg, _logOutputType);

                    return ExportParameters;
                }

                // Needs at least one export tag plus an input tag. The branches below are else-if,
                // so when several export tags are given only the first in the order audio, xlsx,
                // xml, usb, csv is used.
                if ((exportAudio >= 0 || exportXlsx >= 0 || exportXml >= 0 || exportUsb >= 0 || exportCsv >= 0) && inputFile >= 0)
                {
                    if (outputFilePattern >= 0)
                    {
                        // Takes the entry after '-dfn' as the pattern, replacing the one loaded
                        // from options.
                        CmdLineFileNamePattern = _args[outputFilePattern + 1];
                        _log.Write(LogLevel.Info, () => { return $"App.ConstDefAudioFileNamePattern: {App.ConstDefAudioFileNamePattern}"; }, _logOutputType);
                    }

                    if (exportAudio >= 0)
                    {
                        ExportSoundRecords = true;
                        // For audio, the entry after the export tag is passed through unchecked as
                        // its value; the xlsx branch passes an empty value instead.
                        ExportParameters.Add(new Tuple<string, string>(_args[exportAudio], _args[exportAudio + 1]));
                        ExportParameters.Add(new Tuple<string, string>(_args[inputFile], _args[inputFile + 1]));

                        // Without a destination tag an empty pair is built and then dropped by the
                        // check below, leaving only two entries. The other branches follow the
                        // same pattern.
                        Tuple<string, string> fourthParam = destFolder >= 0 ? new Tuple<string, string>(_args[destFolder], _args[destFolder + 1]) : new Tuple<string, string>(string.Empty, string.Empty);

                        if (!string.IsNullOrEmpty(fourthParam.Item1))
                        {
                            ExportParameters.Add(fourthParam);
                        }

                        _log.Write(LogLevel.Info, () => { return $"Exporting Sound Records to Audio file with parameters: " + string.Join(" ", ExportParameters); }, _logOutputType);
                    }
                    else if (exportXlsx >= 0)
                    {
                        ExportParameters.Add(new Tuple<string, string>(_args[exportXlsx], string.Empty));
                        ExportParameters.Add(new Tuple<string, string>(_args[inputFile], _args[inputFile + 1]));
                        Tuple<string, string> fourthParam = destFolder >= 0 ? new Tuple<string, string>(_args[destFolder], _args[destFolder + 1]) : new Tuple<string, string>(string.Empty, string.Empty);
                        if (!string.IsNullOrEmpty(fourthParam.Item1))
                        {
                            ExportParameters.Add(fourthParam);
                        }

                        ExportXlsxRecords = true;
                        _log.Write(LogLevel.Info, () => { return $"Exporting to XLSX file with parameters: " + string.Join(" ", ExportParameters); }, _logOutputType);
                    }
                    else if (exportXml >= 0)
                    {
                        // The entry after the tag is read as the format and lowered, and anything
                        // other than 'xml' or 'json' becomes 'xml'. For example, '-el -if C:\in'
                        // gives format 'xml', because the next entry is '-if'.
                        var format = _args[exportXml + 1]?.ToLower() ?? "xml";
                        format = (format != "xml" && format != "json") ? "xml" : format;
                        ExportParameters.Add(new Tuple<string, string>(_args[exportXml], format));
                        ExportParameters.Add(new Tuple<string, string>(_args[inputFile], _args[inputFile + 1]));
                        Tuple<string, string> fourthParam = destFolder >= 0 ? new Tuple<string, string>(_args[destFolder], _args[destFolder + 1]) : new Tuple<string, string>(string.Empty, string.Empty);
                        if (!string.IsNullOrEmpty(fourthParam.Item1))
                        {
                            ExportParameters.Add(fourthParam);
                        }

                        ExportXmlRecords = true;
                        _log.Write(LogLevel.Info, () => { return $"Exporting to XML file with parameters: " + string.Join(" ", ExportParameters); }, _logOutputType);
                    }
                    else if (exportUsb >= 0)
                    {
                        var format = _args[exportUsb + 1]?.ToLower() ?? "xml";
                        // Accepts xml, ldbin, json or xlsx; any other value, including a following
                        // tag, becomes 'xml'.
                        format = (format != "xml" && format != "ldbin" && format != "json" && format != "xlsx") ? "xml" : format;
                        ExportParameters.Add(new Tuple<string, string>(_args[exportUsb], format));

                        Tuple<string, string> thirdParam;
                        // Reads the input value only when an entry follows the input tag;
                        // otherwise no input pair is added.
                        if (_args.Count > inputFile + 1)
                        {
                            string fileOrFolder = _args[inputFile + 1];
                            // A trailing double-quote character is cut off. Then a '\*.*' wildcard
                            // suffix and any curly quotes are removed.
                            fileOrFolder = fileOrFolder.Last() == '\"' ? fileOrFolder.Remove(fileOrFolder.Length - 1) : fileOrFolder;
                            fileOrFolder = fileOrFolder.Replace(@"\*.*", "");
                            fileOrFolder = fileOrFolder.Replace("”", "").Replace("“", "");
                            ExportParameters.Add(new Tuple<string, string>(_args[inputFile], fileOrFolder));
                            // Index 1 is the input pair just added, since index 0 holds the export
                            // tag.
                            string arDirorFile = ExportParameters[1].Item2;

                            // An extension on the last name makes it count as a file. A folder whose
                            // own name contains a dot is therefore checked as a file.
                            if (Path.HasExtension(arDirorFile))
                            {
                                string extension = Path.GetExtension(arDirorFile);
                                // Only the three archive extensions pass. Any other extension
                                // marks a parameter error, but the pair list is still built and
                                // returned.
                                if (extension != ".s" && extension != ".r" && extension != ".f")
                                {
                                    _log.Write(LogLevel.Info, () => { return $"Input file is not an archive file and can't be processed. Archive files have extension of '.s', '.r', or '.f'"; }, _logOutputType);
                                    CommandLineParamErrors = true;
                                }
                            }
                            else
                            {
                                // get subfolders of this folder, and see if any of them are archive files.
                                string[] subfolders = Directory.GetDirectories(arDirorFile);
                                // A folder with subfolders counts as an error unless at least one
                                // subfolder path contains '.s', '.r' or '.f' anywhere in it. A
                                // folder with no subfolders leaves the flag as it was.
                                // Directory.GetDirectories throws if the folder does not exist,
                                // which lands in the catch below.
                                if (subfolders.Length != 0)
                                {
                                    CommandLineParamErrors = true;
                                    foreach (var folder in subfolders)
                                    {
                                        if (folder.Contains(".s") || folder.Contains(".r") || folder.Contains(".f"))
                                        {
                                            CommandLineParamErrors = false;
                                            break;
                                        }
                                    }
                                }

                            }

                        }

                        // Curly quotes are stripped from the destination value in the argument
                        // list itself before the pair is built.
                        _args[destFolder + 1] = _args[destFolder + 1].Replace("”", "").Replace("“", "");
                        thirdParam = destFolder >= 0 ? new Tuple<string, string>(_args[destFolder], _args[destFolder + 1]) : new Tuple<string, string>(string.Empty, string.Empty);
                        if (!string.IsNullOrEmpty(thirdParam.Item1))
                        {
                            ExportParameters.Add(thirdParam);
                        }

                        ExportUsbRecords = true;
                        _log.Write(LogLevel.Info, () => { return $"Exporting Archive file with parameters: " + string.Join(" ", ExportParameters); }, _logOutputType);
                    }
                    else if (exportCsv >= 0)
                    {
                        ExportParameters.Add(new Tuple<string, string>(_args[exportCsv], "csv"));
                        ExportParameters.Add(new Tuple<string, string>(_args[inputFile], _args[inputFile + 1]));
                        Tuple<string, string> fourthParam = destFolder >= 0 ? new Tuple<string, string>(_args[destFolder], _args[destFolder + 1]) : new Tuple<string, string>(string.Empty, string.Empty);
                        if (!string.IsNullOrEmpty(fourthParam.Item1))
                        {
                            ExportParameters.Add(fourthParam);
                        }

                        // The CSV value after the tag selects 'single' or 'multiple', and anything
                        // else becomes 'single'. This pair is added after the destination pair, so
                        // its index depends on whether a destination was given.
                        var folderType = _args[exportCsv + 1]?.ToLower() ?? "single";
                        folderType = (folderType != "single" && folderType != "multiple") ? "single" : folderType;
                        ExportParameters.Add(new Tuple<string, string>("folderType", folderType));
                        ExportCsvRecords = true;
                        _log.Write(LogLevel.Info, () => { return $"Exporting to CSV file with parameters: " + string.Join(" ", ExportParameters); }, _logOutputType);
                    }

                    if (hasVerboseArg)
                    {
                        // Added last so that the export code, which receives only this list, also
                        // runs verbosely.
                        ExportParameters.Add(new Tuple<string, string>("-v", ""));
                    }
                }
                else
                {
                    _log.Write(LogLevel.Info, () => { return $"Required input file was not specified. Use the '-inputFile' tag to specify the file to process."; }, _logOutputType);
                    // Only the flag and the log record this case. Unlike the exception path, no
                    // dialog is shown, and an empty list is returned.
                    CommandLineParamErrors = true;
                }
            }
            catch (Exception ex)
            {
                // A non-empty list means the tags were found but a value or path failed, for
                // example a tag given as the last argument with nothing after it.
                if (ExportParameters.Count > 0)
                {
                    _log.Write(LogLevel.Error, () => { return $"Command line parameters were invalid! Exception: {ex.Message}"; }, _logOutputType);
                }
                else
                {
                    _log.Write(LogLevel.Error, () => { return $"Exception occurred while processing command-line parameters! Exception: {ex.Message}"; }, _logOutputType);
                }

                // The dialog runs on a thread-pool continuation after three seconds and is
                // marshalled to the UI thread with Dispatcher.Invoke, so ProcessArgs returns at
                // once without waiting for it. Application.Current must still exist when the delay
                // ends.
                Task.Delay(3000).ContinueWith(t =>
                {
                    StringBuilder sbComLineError = new StringBuilder();
                    var newLine = Environment.NewLine;
                    // Quotes are not shown because the runtime has already removed them when it
                    // split the command line.
                    sbComLineError.Append($"Command line parameters were invalid!{newLine}{newLine}     Bad: {String.Join("  ", _args)}    (quotes not shown)");
                    sbComLineError.Append($"{newLine}{newLine}One (and only one) of the following tags must be present: '-exportAudio', '-ea', '-exportXlsx', '-ex', '-exportXml', '-el', '-exportCsv' or '-ec'");
                    sbComLineError.Append($"{newLine}{newLine}'-inputFile' or '-if' tag must be present and followed by a full folder or file path (in quotes).");
                    sbComLineError.Append($"{newLine}{newLine}'-destFolder' or '-df' tag is optional, but if present, must be followed by a full folder path (in quotes).");
                    sbComLineError.Append($"{newLine}{newLine}Each tag must be separated by a space.{newLine}{newLine}");

                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        MsgBox.Show(sbComLineError.ToString(), Resources.GIDS_WARNING, System.Windows.MessageBoxButton.OK,
                             System.Windows.MessageBoxImage.Warning, System.Windows.MessageBoxResult.OK, System.Windows.WindowStyle.None, BrireTo.SDK.LDDialogServiceStd.DontShowList.None);
                    });
                });
            }

            return ExportParameters;
        }

        /// <summary>
        /// Returns true if '-verbose' or '-v' is its own argument. Otherwise it looks for a flag
        /// glued onto the input or destination value, removes it from _args and returns true. The
        /// only caller passes _args as args, so both names refer to the same list.
        /// </summary>
        private bool CheckForVerboseArg(IList<string> args, int inFileTag, int destFolderTag)
        {
            bool retVal = args.IndexOf("-verbose") >= 0 || args.IndexOf("-v") >= 0;

            if (!retVal)
            {
                if (inFileTag >= 0)
                {
                    // "> 0" means the flag must come after at least one character of the path.
                    // A glued flag was a separate argument, so a space comes before it; a path
                    // such as "C:\my-video" is not changed.
                    if(_args[inFileTag + 1].IndexOf(" -verbose") > 0)
                    {
                        _args[inFileTag + 1] = _args[inFileTag + 1].Replace(" -verbose", "").Trim();
                        retVal = true;
                    }

                    // Checked after ' -verbose', so ' -v' never cuts the front off '-verbose' and
                    // leaves 'erbose'. For example, 'C:\in -v' becomes 'C:\in'.
                    if (_args[inFileTag + 1].IndexOf(" -v") > 0)
                    {
                        _args[inFileTag + 1] = _args[inFileTag + 1].Replace(" -v", "").Trim();
                        retVal = true;
                    }
                }

                // Applies the same two glued-flag checks to the destination value.
                if (destFolderTag >= 0)
                {
                    if(_args[destFolderTag + 1].IndexOf(" -verbose") > 0)
                    {
                        _args[destFolderTag + 1] = _args[destFolderTag + 1].Replace(" -verbose", "").Trim();
                        retVal = true;
                    }

                    if(_args[destFolderTag + 1].IndexOf(" -v") > 0)
                    {
                        _args[destFolderTag + 1] = _args[destFolderTag + 1].Replace(" -v", "").Trim();
                        retVal = true;
                    }
                }
            }

            return retVal;
        }
    }
}
