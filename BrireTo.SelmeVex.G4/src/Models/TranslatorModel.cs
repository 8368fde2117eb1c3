/*
 * Turns instrument data files into record lists, and those records into spreadsheet files and
 * viewer tabs. TranslateFile finds the format from the file's first two bytes or its extension and
 * has a TranslateManager parse it. It then reports the reply status and parse errors, and may ask
 * the user what to do with a large number of records. CreateTempXlsxFile takes the same records
 * and format and passes them to one of three per-format builders. Each builder writes records
 * through one ExportManager, may copy or move the result to an export name, and adds viewer models
 * to the shared open-items collection. In command-line mode many messages go to a log instead of a
 * dialog.
 */
using BrireTo.SelmeVex.MelvaNia.Models;
using BrireTo.SelmeVex.DrasaVex;
using BrireTo.SelmeVex.G4.ViewModels;
using BrireTo.SDK.LorvaDex.Base;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.MetaData;
using BrireTo.SDK.LorvaDex.Services;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDDialogServiceStd;
using BrireTo.SDK.LDDialogServiceStd.ViewModels;
using BrireTo.SDK.PrileNix;
using BrireTo.SDK.MimeMex;
using BrireTo.SDK.MimeMex.Properties;
using BrireTo.SDK.SyleTo;
using BrireTo.SDK.TelvoTec.Base;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Messaging;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Text;
using BrireTo.SDK.Windows;

namespace BrireTo.SelmeVex.G4.Models;

/// <summary>
/// Shares state across its methods: the caller's open-items collection, a default export folder,
/// the data store and protection objects, and three logs fetched once at construction. The
/// translate and spreadsheet methods all draw on these fields.
/// </summary>
[SupportedOSPlatform("windows10.0.19041")]
public class TranslatorModel : BaseFileModel
{
    /// <summary>
    /// Holds the most recent XlsxFileViewModel a builder created, replaced on every display. The
    /// tab itself reaches the UI through AddToOpenItems, not through this field.
    /// </summary>
    XlsxFileViewModel _xlsxFileViewModel;

    private readonly IDataStoreProvider _dataStoreProvider;
    private readonly IDispatcherHelper _dispatcherHelper;
    private readonly MarineMammalsProtection _marineMammalsProtection;
    /// <summary>
    /// The caller's collection, stored as given. AddToOpenItems appends to it, and
    /// GetUniqueFileName reads the Header of each item to avoid duplicate tab titles.
    /// </summary>
    private ICollection<ILegacyCompliant> _openItems;
    private readonly INotes _notesUtility;
    private readonly ILogProvider _logProvider;
    private readonly ILogFile _logGeneral;
    private readonly ILogFile _logCommandLine;
    private readonly ILogFile _logFileProcessing;

    private string _fileName = string.Empty;
    /// <summary>
    /// Export names are built by plain string concatenation with this value, for example
    /// _exportFolder + name + ".xlsx", so it is expected to end with a directory separator.
    /// </summary>
    private string _exportFolder = string.Empty;

    public TranslatorModel(
        ICollection<ILegacyCompliant> openItems,
        string defFilesPath,
        IDataStoreProvider dataStoreProvider,
        MarineMammalsProtection marineMammalsProtection)
    {
        // The first four values come from the caller. The notes, log and dispatcher services come
        // from the default service locator, so it must be configured before a model is built.
        _openItems = openItems;
        _exportFolder = defFilesPath;
        _dataStoreProvider = dataStoreProvider;
        _marineMammalsProtection = marineMammalsProtection;

        _notesUtility = Ioc.Default.GetService<INotes>();
        _logProvider = Ioc.Default.GetService<ILogProvider>();
        _dispatcherHelper = Ioc.Default.GetService<IDispatcherHelper>();

        // If no ILogProvider is registered, GetService returns null and this call throws, so
        // construction fails. The three log handles are looked up once here and reused by every
        // method.
        _logGeneral = _logProvider.GetLog(LogType.GeneralLog);
        _logCommandLine = _logProvider.GetLog(LogType.CommandLineLog);
        _logFileProcessing = _logProvider.GetLog(LogType.FileProcessing);
    }

    /// <summary>
    /// Translate a binary ldbin file to ...
    /// </summary>
    /// <param name="filename">ldbin file name</param>
    /// <returns>True indicates success</returns>
    /// <exception cref="FileNotFoundException"></exception>
    public bool TranslateFile(string filename, ExportFileType fileType, out IList<ILDRecord> records, out bool cancel, ref bool showSpreadsheet, ref bool exportToXlsx, bool automerge = false, bool cmdLineMode = false)
    {
        // The return value is validRecords. It starts true and is set to false only by a missing
        // file in the probe below, or by any exception caught at the end of the method. The out
        // parameter records starts as null, so a caller sees null, not an empty list, when
        // translation fails before a parse.
        TranslateManager? tm = null;
        var tpList = new List<string>();
        var waveForms = new List<IList<ToneInfo>>();

        bool validRecords = true;
        records = null!;
        cancel = false;       // Default is false

        // The existence probe runs through the dispatcher helper's CheckInvokeOnUi. A
        // FileNotFoundException here is the only outcome that marks the input invalid. Any other
        // exception is logged and leaves validRecords true, so translation still goes ahead.
        _dispatcherHelper.CheckInvokeOnUi(() =>
        {
            try
            {
                // An empty or null filename skips the probe entirely and leaves validRecords true.
                if (!string.IsNullOrEmpty(filename))
                {
                    // A directory whose lowercased name contains .ld7 is accepted without the
                    // probe. FileInfo.Length would throw FileNotFoundException for a directory and
                    // wrongly reject it.
                    if (Directory.Exists(filename) && filename.ToLower().Contains(".ld7"))
                    {
                        validRecords = true;
                    }
                    else
                    {
                        // The discarded value only forces the Length read. For a path that does
                        // not exist, that read throws FileNotFoundException, which the handler
                        // below turns into validRecords = false.
                        _ = new FileInfo(filename)?.Length;
                    }
                }
            }
            catch (FileNotFoundException ex)
            {
                var msg = ex.ToFullExceptionString();
                Debug.WriteLine($"TranslatorModel: TranslateFile(): FileNotFoundException: {msg}");

                _logGeneral.Error(ex);

                // Marking the input invalid here makes the main block throw straight away, so a
                // missing file ends in the shared error message rather than in a parse attempt.
                validRecords = false;
            }
            catch (Exception ex)
            {
                var msg = ex.ToFullExceptionString();
                Debug.WriteLine($"TranslatorModel: TranslateFile(): Exception: {msg}");

                _logGeneral.Error(ex);
            }
        });

        try
        {
            TonalityUtility tonalityUtility = new TonalityUtility();
            // Throwing sends a missing file to the catch at the end of the method. That catch
            // shows or logs the error and leaves the method returning false, with records still
            // null.
            if (!validRecords)
            {
                // File may not exist so return empty lists
                throw new FileNotFoundException();
            }

            // check to see if the TEMP tmp<guid> folder is created
            tm = new TranslateManager(_dataStoreProvider.GetPathProvider(), true);

            // Controls the large-record-count prompt. It is set for ldbin, slmdl and any unlisted
            // type, and stays false for hvm1, hvm2 and ld7, so those formats never prompt.
            bool showConfidential = false;

            // Precondition the file
            Tuple<ServiceReply, IList<ILDRecord>>? outTup = null;
            ServiceReply reply = null!;

            // check if LegacyFilePrim (otherwise default ExportFileType) is LDBIN
            if (File.Exists(filename))
            {
                // Only two bytes are read. A matching signature forces ldbin whatever fileType the
                // caller passed. If Read returns just one byte, buff[1] is still 0, so the
                // signature cannot match.
                using (FileStream fs = TranslatorBase.OpenFile(filename))  // open for read and get first 2 bytes
                {
                    var buff = new byte[2];
                    if (fs.Read(buff, 0, 2) > 0)
                    {
                        // Prints both byte values as decimal numbers written side by side with no
                        // separator.
                        Console.WriteLine($"FileType: {buff[0]}{buff[1]}");
                        if (buff[1] == 0x4C && buff[0] == 0x44)
                        {
                            fileType = ExportFileType.ldbin;
                        }
                    }
                }
            }

            // overrule legacyFilePrim with LD7
            if (string.Compare(Path.GetExtension(filename), ".LD7", true) == 0)
            {
                // This check runs after the signature test, so a file whose extension is .ld7 in
                // any letter case is treated as ld7 even when its first two bytes matched ldbin.
                fileType = ExportFileType.ld7;
            }

            switch (fileType)
            {
                case ExportFileType.ldbin:
                {
                    // The manager returns the reply and the parsed records as a pair.
                    // showSpreadsheet is passed as the last flag, and the other flags are false.
                    outTup = tm.TranslateBinaryData(TranslateType.LDBin, filename, false, false, false, showSpreadsheet);
                    reply = outTup.Item1;
                    records = outTup.Item2;

                    // A name containing model_serNum marks a file that must be renamed using the
                    // first record's model and serial number. The returned path replaces filename,
                    // so the FilePath filling further down uses the new location.
                    if (filename.Contains("model_serNum"))
                    {
                        filename = MoveTempFileToCorrectFolder(filename, records);
                    }

                    // Reply dialogs are shown only outside command-line mode. The FFT tone check
                    // that follows is not inside this guard.
                    if (!cmdLineMode)
                    {
                        switch (reply.Response)
                        {
                            case ServiceResponse.Success:
                                break;

                            case ServiceResponse.SuccessWithTruncation:
                                MessageDialogViewModel.Show(Resources.GIDS_ldbinFileWasTruncated, Resources.GIDS_WARNING, LDMessageBoxButton.OK, LDMessageBoxImage.Warning);
                                break;

                            case ServiceResponse.SuccessWithParseError:
                                MessageDialogViewModel.Show(Resources.GIDS_ldbinFileHadParseError, Resources.GIDS_WARNING, LDMessageBoxButton.OK, LDMessageBoxImage.Warning);
                                break;

                            case ServiceResponse.MultiRecord:
                                // For multi-record files, the reply message, which carries the
                                // status of each extracted record, is appended below the fixed
                                // explanation text.
                                MessageDialogViewModel.Show("This ldbin file contained multiple data records.\nEach data record has been extracted into a seperate file and translated.\nRefer to the messages below for the status of each data record.\n\n" +
                                    reply.Message, Resources.GIDS_INFO, LDMessageBoxButton.OK, LDMessageBoxImage.Information);
                                break;


                            default:
                                // Any other response, for example TranslationFail, shows the raw
                                // reply message as a warning.
                                MessageDialogViewModel.Show(reply.Message, Resources.GIDS_WARNING, LDMessageBoxButton.OK, LDMessageBoxImage.Warning);
                                break;
                        }
                    }
                    // Only FFT-mode SLM records with a nonzero tonality value have their tone data
                    // decoded. Just the error part of the result is used: a non-null error appends
                    // its message to the corruption warning.
                    foreach (ILDRecord rec in records)
                    {
                        if (rec is SlmRecord slmRec && slmRec.MeasProperties.Tonality_1996_2.data != 0 &&
                                                        slmRec.Mode == InstrumentMode.Fft)
                        {
                            var (error, outWaveForm) = tonalityUtility.GetTonalityData(slmRec);
                            if (error != null)  // "The Tonal Analysis Tone Data may be corrupted"
                            {
                                MessageDialogViewModel.Show(Resources.GIDS_FFT_DATA_CORRUPTED + error.Message, Resources.GIDS_WARNING, LDMessageBoxButton.OK, LDMessageBoxImage.Warning);
                            }
                        }
                    }

                    // Only ldbin and slmdl results, and unlisted types, can lead to the
                    // many-records prompt.
                    showConfidential = true;
                }
                break;

                case ExportFileType.slmdl:
                {
                    // Unlike ldbin, slmdl uses the manager's default flags and checks tone data on
                    // every FFT-mode SLM record, with no tonality-value filter.
                    outTup = tm.TranslateBinaryData(TranslateType.Slmdl, filename);
                    reply = outTup.Item1;
                    records = outTup.Item2;
                    foreach (ILDRecord rec in records)
                    {
                        if (rec is SlmRecord slmRec && slmRec.Mode == InstrumentMode.Fft)
                        {
                            var (error, outWaveForm) = tonalityUtility.GetTonalityData(slmRec);
                            if (error != null)  // "The Tonal Analysis Tone Data may be corrupted"
                            {
                                MessageDialogViewModel.Show(Resources.GIDS_FFT_DATA_CORRUPTED + error.Message, Resources.GIDS_WARNING, LDMessageBoxButton.OK, LDMessageBoxImage.Warning);
                            }
                        }
                    }


                    showConfidential = true;
                }
                break;

                case ExportFileType.hvm1:
                {
                    // hvm1 shows nothing from the reply. A problem reaches the user only if the
                    // manager throws, through the shared catch.
                    outTup = tm.TranslateBinaryData(TranslateType.Hvm100, filename);
                    reply = outTup.Item1;
                    records = outTup.Item2;
                }
                break;

                case ExportFileType.hvm2:
                {
                    // automerge is the only flag passed on for hvm2. When it is on, a non-empty
                    // reply message is shown as information.
                    outTup = tm.TranslateBinaryData(TranslateType.Hvm200,
                                    filename, false, automerge, false, false);
                    reply = outTup.Item1;
                    records = outTup.Item2;

                    if (automerge && !string.IsNullOrEmpty(reply.Message))
                    {
                        MessageDialogViewModel.Show(reply.Message, Resources.GIDS_INFO, LDMessageBoxButton.OK, LDMessageBoxImage.Information);
                    }
                }
                break;

                case ExportFileType.ld7:
                {
                    outTup = tm.TranslateBinaryData(TranslateType.Spartan, filename,
                                    false, false, false, false);
                    reply = outTup.Item1;
                    records = outTup.Item2;

                    // For ld7, a null or empty record list is the failure signal. The logged text
                    // keeps whatever follows "Cause: " in the reply message. If that marker is
                    // missing, IndexOf returns -1, so Substring(6) keeps everything except the
                    // first six characters.
                    if (records is null || records.Count == 0)
                    {
                        if (!cmdLineMode)
                        {
                            MessageDialogViewModel.Show(Resources.GIDS_unableToOpenFile, Resources.GIDS_WARNING, LDMessageBoxButton.OK, LDMessageBoxImage.Warning);
                        }
                        string msg = $"File processing error occurred in {filename}" + Environment.NewLine +
                                    reply.Message.Substring(reply.Message.IndexOf("Cause: ") + 7);

                        _logGeneral.Write(LogLevel.Error, msg);
                    }
                    else
                    {
                        // Only the first record is examined. Issue text and seal handling never
                        // touch the other records in the list.
                        SpartanRecord? sRec = records.FirstOrDefault() as SpartanRecord;

                        if (sRec is not null)
                        {
                            // concatFile is true only when the first option entry carries the
                            // Approval flag. It enables the seal-state check just below and the
                            // seal-breaking test in the parse-error branch.
                            bool concatFile = sRec.Options.Count > 0 &&
                                ((SpartanOption)sRec.Options[0]).HasFlag(SpartanOption.Approval);
                            if (concatFile)
                            {
                                PTBInfo_t ptbInfo = sRec.PTBInfo;

                                // With seal monitoring on, an unbroken seal whose flags read
                                // AGENCY_OFF is treated as a missing seal record. It adds
                                // the AgencyApproval parse error and turns a Success reply into a parse-error
                                // reply, so the parse-error branch below reports it.
                                if (ptbInfo.sealState.SealState != AgencySealState.Broken &&
                                    sRec.PTBInfo.sealStateFlags == AgencySealFlags.AGENCY_OFF)
                                {
                                    sRec.ParseErrors |= ParseError.AgencyApproval;
                                    if (reply.Response == ServiceResponse.Success)
                                    {
                                        reply.Response = ServiceResponse.SuccessWithParseError;
                                        // The message is only rewritten when the reply was
                                        // Success, so "Success" becomes "Success with Parse
                                        // Error(s)" followed by the flag names of all parse
                                        // errors.
                                        reply.Message = reply.Message.Replace("Success",
                                                                      "Success with Parse Error(s)");
                                        reply.Message += ": " + sRec.ParseErrors.ToString();
                                    }
                                }
                            }

                            // warnMsg starts as the localized name of the response. It is cleared
                            // for Success, and replaced by a generic failure text (with the cause
                            // logged) for TranslationFail. For SuccessWithParseError the name
                            // stays as a prefix and the error names are appended. Any other
                            // response keeps just the name, and issMsg stays empty.
                            string warnMsg = reply.Response.GetLocalizedDisplayString();
                            string issMsg = "";

                            if (reply.Response == ServiceResponse.Success)
                            {
                                warnMsg = "";
                            }
                            else if (reply.Response == ServiceResponse.TranslationFail)
                            {
                                warnMsg = Resources.GIDS_failUnknownException;
                                string msg = $"File processing error occurred in {filename}" + Environment.NewLine +
                                    reply.Message.Substring(reply.Message.IndexOf("Cause: ") + 7);

                                _logGeneral.Write(LogLevel.Error, msg);
                            }
                            else if (reply.Response == ServiceResponse.SuccessWithParseError)
                            {
                                if (concatFile)
                                {
                                    bool seal = false;
                                    // Enum.GetValues visits every defined ParseError value. None
                                    // never passes the mask test, so only set flags add "name, "
                                    // pieces. seal becomes true as soon as one set flag is also in
                                    // the record's seal-breaking set.
                                    foreach (ParseError parseErr in Enum.GetValues(typeof(ParseError)))
                                    {
                                        if ((sRec.ParseErrors & parseErr) != ParseError.None)
                                        {
                                            seal |= (uint)(sRec.AgencyInfo.SealBreakingErrors() &
                                                            parseErr) > 0;
                                            warnMsg += LocalizeParseError(sRec.ParseErrors, parseErr);
                                        }
                                    }
                                    // With a seal-breaking error, the AgencyApproval text is added
                                    // if it is not already present. For flags X and Y, warnMsg
                                    // ends in "X, Y, "; TrimEnd removes the final comma and space.
                                    // issMsg then gains a second line saying the errors break the
                                    // seal.
                                    if (seal)
                                    {
                                        if (!warnMsg.Contains(Resources.GIDS_agencyApproval))
                                        {
                                            warnMsg += ParseError.AgencyApproval.GetLocalizedDisplayString();
                                        }
                                        warnMsg = warnMsg.TrimEnd(' ', ',');
                                        issMsg = warnMsg + Environment.NewLine + Resources.GIDS_parseErrorsBreakSeal;
                                    }
                                    else
                                    {
                                        warnMsg = warnMsg.TrimEnd(' ', ',');
                                        issMsg = warnMsg;
                                    }
                                }

                                else
                                {
                                    // Without the Approval option, every set flag is listed the
                                    // same way, but no seal test is made and no seal line is
                                    // added.
                                    foreach (ParseError parseErr in Enum.GetValues(typeof(ParseError)))
                                    {
                                        if ((sRec.ParseErrors & parseErr) != ParseError.None)
                                        {
                                            warnMsg += LocalizeParseError(sRec.ParseErrors, parseErr);
                                        }
                                    }
                                    warnMsg = warnMsg.TrimEnd(' ', ',');
                                    issMsg = warnMsg;
                                }
                            }

                            // A non-empty issue string is stored on the record's Issues list, so
                            // it stays with the record after this method returns.
                            if (!string.IsNullOrEmpty(issMsg))
                            {
                                sRec.Issues.Add(issMsg);
                            }

                            // Some PTB warnings are so severe, the tab color will be red indicating serious issues
                            if (sRec.HasSeriousIssues())
                            {
                                // For a success-type reply, this shows the serious-issues dialog
                                // even in command-line mode. The break then leaves the switch, so
                                // the ordinary warning dialog below is skipped, but FilePath
                                // filling and the record-count prompt still run.
                                if (reply.Response == ServiceResponse.Success ||
                                    reply.Response == ServiceResponse.SuccessWithParseError ||
                                    reply.Response == ServiceResponse.SuccessWithTruncation)
                                {
                                    // tell the user about the issues via popup
                                    MessageDialogViewModel.Show(Resources.GIDS_issuesInFile, Resources.GIDS_WARNING, LDMessageBoxButton.OK, LDMessageBoxImage.Warning);
                                    break;
                                }
                            }
                            // The warning dialog appears only outside command-line mode and only
                            // when warnMsg has text. A plain Success reply has emptied it above.
                            if (!string.IsNullOrEmpty(warnMsg) && !cmdLineMode)
                            {
                                MessageDialogViewModel.Show(warnMsg, Resources.GIDS_WARNING, LDMessageBoxButton.OK, LDMessageBoxImage.Warning);
                            }
                        }
                    }
                }
                break;
                default:
                    showConfidential = true;
                    break;
            }

            if (records is not null)
            {
                // Null entries are skipped. A record without a FilePath gets filename, which for
                // ldbin may already be the relocated path returned by MoveTempFileToCorrectFolder.
                foreach (var r in records.Where(r => r is not null))
                {
                    r.FilePath = string.IsNullOrEmpty(r.FilePath) ? filename : r.FilePath;
                }
            }

            // if there is more than one, the user may become dizzy waiting
            // Let's ask them if they want them all, and warn them it may take awhile
            if (showSpreadsheet && validRecords && showConfidential && records!.Count > 10)
            {
                // The prompt appears only when spreadsheets are to be shown, the input was valid,
                // showConfidential is set and more than ten records exist; for example 11 records
                // prompt and 10 do not. Yes keeps both flags. No switches to export-only by
                // clearing showSpreadsheet and setting exportToXlsx. Cancel, or closing the
                // dialog, sets cancel.
                LDMessageBoxResult result = MessageDialogViewModel.Show(Lang.Get("GIDS_LARGE_NUM_OF_RECORDS", records.Count), Resources.GIDS_OPEN_ALL_RECORDS, LDMessageBoxButton.YesNoCancel, LDMessageBoxImage.Question);
                switch (result)
                {
                    case LDMessageBoxResult.Yes:     // open all
                        break;
                    case LDMessageBoxResult.No:      // export to .XLSX and don't show the spreadsheet
                        showSpreadsheet = false;
                        exportToXlsx = true;
                        break;
                    default: // like Cancel
                        cancel = true;
                        break;
                }
            }
        }
        catch (Exception e)
        {
            // Every failure, including the missing-file throw, ends here. One message is built
            // inside a dispatcher call and is logged in command-line mode or shown otherwise, and
            // the method returns false.
            _dispatcherHelper.CheckInvokeOnUi(() =>
            {
                string msg = string.Empty;

                // For a "file too large" message, the text between the first "[" and the first "]"
                // is treated as a path, and only its folder up to the last backslash is shown;
                // "file too large [C:\t\a.ldbin]" yields C:\t. The note about records marked too
                // large is added only in a 32-bit process whose message contains "one or more".
                if (e.Message.ToLower().Contains("file too large"))
                {
                    int from = 0, to = 0;
                    msg = Resources.GIDS_fileWithMultRecordsTooLarge;
                    msg += Environment.NewLine + Environment.NewLine;
                    from = e.Message.IndexOf('[') + 1;
                    to = e.Message.IndexOf(']');
                    string path = e.Message[from..to];
                    msg += path[..path.LastIndexOf('\\')];
                    msg += Environment.NewLine + Environment.NewLine;
                    if (Environment.Is64BitProcess == false && e.Message.ToLower().Contains("one or more"))
                    {
                        msg += Resources.GIDS_recordsMarkedTooLarge;
                        msg += Environment.NewLine + Environment.NewLine;
                    }
                    msg += Environment.NewLine;
                }
                else if (ExportFileType.hvm2 == fileType ||
                    ExportFileType.hvm1 == fileType)
                {
                    // Any failure with an HVM type gets the HVM heading, unless the message
                    // matched the file-too-large case first.
                    msg = Resources.GIDS_HVM_ERROR_TRANSLATING_FILE;
                    msg += Environment.NewLine + Environment.NewLine;
                }
                else if (e.Message.ToLower().Contains("firmware is obsolete"))
                {
                    // An obsolete-firmware message gets the same generic heading as the final
                    // branch.
                    msg = Resources.GIDS_ERROR_TRANSLATING_FILE;
                    msg += Environment.NewLine + Environment.NewLine;
                }
                else
                {
                    msg = Resources.GIDS_ERROR_TRANSLATING_FILE;
                    msg += Environment.NewLine + Environment.NewLine;
                }
                // The raw exception message is always added after the heading, so the user sees
                // the underlying cause.
                msg += e.Message;

                if (cmdLineMode)
                {
                    _logCommandLine.Write(LogLevel.Error, msg);
                }
                else
                {
                    MessageDialogViewModel.Show(msg, Resources.GIDS_INFO, LDMessageBoxButton.OK, LDMessageBoxImage.Information);
                }
            });
            validRecords = false;
        }
        return validRecords;
    }

    /// <summary>
    /// Returns the display name of parseErrorBit followed by ", " when any of its bits are set in
    /// parseErrEnum, and an empty string otherwise. For example, with errors A and B set and bit A,
    /// it returns "A, ". Callers join the pieces and trim the trailing separator.
    /// </summary>
    private static string LocalizeParseError(ParseError parseErrEnum, ParseError parseErrorBit)
    {
        string msg = string.Empty;
        if ((uint)(parseErrEnum & parseErrorBit) > 0)
        {
            msg = $"{parseErrorBit.GetLocalizedDisplayString()}, ";
        }
        return msg;
    }

    /// <summary>
    /// Moves a freshly imported file out of its temporary location and returns the path to use
    /// afterwards. Failures are logged and never thrown, in which case the original path is
    /// returned and the file stays where it was. records must hold at least one element, because
    /// records[0] is read directly.
    /// </summary>
    private string MoveTempFileToCorrectFolder(string filename, IList<ILDRecord> records)
    {
        string model = records[0]?.Model ?? string.Empty;
        string serNum = records[0]?.SerialNumber ?? string.Empty;
        // A leading uppercase M is removed from the model. The check is an ordinal character
        // comparison, so a lowercase m is kept.
        if (model.StartsWith('M'))      // for Spartan records
        {
            model = model[1..];
        }
        // With model "M123" and serial "456", serModel is "123 456".
        string serModel = model + " " + serNum;
        // Every occurrence of "Imported" and of "model_serNum" in the whole path is replaced, with
        // a case-sensitive match. For example ...\Imported\model_serNum.ldbin becomes ...\123
        // 456\123 456.ldbin.
        string newPathAndFilename = filename.Replace("Imported", serModel).Replace("model_serNum", serModel);

        try
        {
            // Check to see if directory exists and create it if it does not
            Directory.CreateDirectory(Path.GetDirectoryName(newPathAndFilename)!);
            // An existing target is deleted first, because File.Move without the overwrite flag
            // throws when the destination already exists.
            if (File.Exists(newPathAndFilename))
            {
                File.Delete(newPathAndFilename);
            }
            File.Move(filename, newPathAndFilename);
            // Success is judged from the disk: the target must exist and the source must be gone.
            // The temporary folder is then deleted only if it has no files. Errors from that
            // delete, such as a remaining subfolder in the folder, are ignored.
            if (File.Exists(newPathAndFilename) && !File.Exists(filename))
            {
                string tempDir = Path.GetDirectoryName(filename)!;
                if (Directory.GetFiles(tempDir).Length == 0)
                {
                    try
                    {
                        Directory.Delete(tempDir);
                    }
                    catch (Exception)
                    {
                    }
                }
                filename = newPathAndFilename;

                // Each record is cast to SlmRecord. A record of another type throws and is caught
                // below, but filename has already been reassigned, so the new path is still
                // returned.
                foreach (var rec in records)
                {
                    ((SlmRecord)rec).LdbinFileName = filename;
                }
            }
            else
            {
                // A move that did not leave the expected state on disk is sent to the catch so
                // that it gets logged, and the original filename is returned.
                throw new Exception();   // throw it into catch for message
            }
        }
        catch (Exception e)
        {
            // The exception is written to the debug output and the general log, and nothing is
            // rethrown, so the caller simply continues with the returned path.
            var who = e.ToFullExceptionString();
            string nl = Environment.NewLine;
            Debug.WriteLine($"TranslatorModel: MoveTempFileToCorrectFolder(): " +
                            $"File.Move Failure: Imported file left in temporary folder:{nl}" +
                            $"   {filename}{nl}Exception: {who}");

            _logGeneral.Error(e);
        }
        return filename;
    }


    /// <summary>
    /// Create the .xlsx tempfile for slm and hhm and spartan records
    /// </summary>
    /// <param name="binaryFilename">For LDBIN (ExportFileType), ignored for SPARTAN (.ld7)</param>
    /// <param name="dataRecords">Slm, Hvm or Spartan records</param>
    public bool CreateTempXlsxFile(string binaryFilename, ExportFileType fileType, IList<ILDRecord> dataRecords, out IList<string> xlsxFiles,
                                    bool display, bool export, string destPathAndFile = "", bool cmdLineMode = false)
    {
        // One ExportManager is built per call and shared by whichever builder runs. success starts
        // true, so an unlisted fileType returns true with an empty xlsxFiles list.
        ExportManager exportManager = null!;
        var waveForms = new List<IList<ToneInfo>>();

        bool success = true;
        xlsxFiles = new List<string>();

        // The persistence manager comes from the service locator and is passed to ExportManager as
        // it is.
        var persistenceManager = Ioc.Default.GetService<IPersistenceManager>();

        exportManager = new ExportManager(Resources.GIDS_BUILDING_SPREADSHEETS, _dataStoreProvider, _marineMammalsProtection, _notesUtility, _logProvider, persistenceManager);

        // Set the various required flags used in AddAllCachedOBAHeatMaps() and DrasaVex.ctor
        if (export)
        {
            // When exporting, every record that has a Spartan meta record gets Issue20389 set
            // before the builders run. Nothing here resets it. A null dataRecords list is
            // tolerated at this point.
            foreach (var record in dataRecords ?? Enumerable.Empty<ILDRecord>())
            {
                if (record is ILDRecordWithMetaRecord<SpartanMetaRecord> spartan)
                {
                    spartan.MetaRec.Issue20389 = true;
                }
            }
        }

        switch (fileType)
        {
            case ExportFileType.ldbin:
            case ExportFileType.slmdl:
            {
                success = CreateTempXlsxFromSlmRecords(binaryFilename, exportManager, dataRecords,
                    ref xlsxFiles, display, export, destPathAndFile, cmdLineMode);

                break;
            }

            case ExportFileType.hvm1:
            case ExportFileType.hvm2:
            {
                try
                {
                    // If the HVM builder throws, success keeps its previous value of true, and the
                    // failure shows up only as a warning or a log line.
                    success = CreateTempXlsxFromHvmRecords(binaryFilename, exportManager,
                        dataRecords, ref xlsxFiles, display, export, destPathAndFile);
                }
                catch (Exception e)
                {
                    string msg = string.Format("ProcessHvmRecords threw an exception: {0}", e.Message);
                    ShowWarningMessage(msg, cmdLineMode);
                }
                break;
            }

            case ExportFileType.ld7:
            {
                // Only the first record is exported for ld7, and it is cast to SpartanRecord. An
                // empty or null list returns false.
                success = false;    // until proven otherwise

                if (dataRecords != null && dataRecords.Count > 0)
                {
                    success = CreateTempXlsxFromSpartanRecords(binaryFilename, exportManager,
                        (SpartanRecord)dataRecords[0], ref xlsxFiles, display, export, destPathAndFile);
                }
                break;
            }
        }
        return success;
    }


    /// <summary>
    /// Works in two passes. The first sums NumberOfTimeSlots over the HVM records. The second, for
    /// each HVM record, writes a temp spreadsheet, builds heat maps, may open a tab and may copy or
    /// move the file to an export name. Non-HVM records are skipped in both passes. A failure on
    /// one record sets success to false but the loop continues with the next.
    /// </summary>
    private bool CreateTempXlsxFromHvmRecords(string binFilename, ExportManager exportManager,
                                        IList<ILDRecord> dataRecords, ref IList<string> xlsxFiles,
                                        bool display, bool export, string destPathFileName)
    {
        bool success = true;

        IList<string> spreads = new List<string>();

        try
        {
            // DO NOT BE TEMPTED TO MOVE THIS FOR LOOP INSIDE THE FOLLOWING FOR LOOP
            int totalSamples = 0, recsSoFar = 0;

            // Gather the sum total of all samples before starting the nested foreach loop
            string postProcessingMsg = string.Empty;
            foreach (var record in dataRecords)
            {
                if (record is HvmRecord hvmRec)
                {
                    totalSamples += hvmRec.NumberOfTimeSlots;
                }
            }

            Doze.Delay(300);  // Make sure the screen refreshes

            // This is called for each and every translation for both MULTIPLE records and non-MULTIPLE record files
            int recNumber = 1;
            foreach (var record in dataRecords)
            {
                MelvaNiaModel? heatMap;
                if (record is HvmRecord hvmRec)
                {
                    postProcessingMsg = Resources.GIDS_MAY_WAIT_FOR_OTHER_SPREADSHEETS;
                    recsSoFar += hvmRec.HVMSampleData.Count;
                    // This is a floating-point division, so a totalSamples of zero gives infinity
                    // or NaN rather than an exception.
                    double percent = ((double)recsSoFar) / totalSamples;

                    // ExportToXlsx returns the temp spreadsheet path. A null or empty result skips
                    // the rest for this record, including the update of xlsxFiles.
                    string tmpXlsxPathFile = exportManager.ExportToXlsx(hvmRec);
                    string xlsxFile = tmpXlsxPathFile;
                    heatMap = null;

                    // The heat maps are created inside a dispatcher call and written against the
                    // temp path before any export copy or move takes place.
                    _dispatcherHelper.CheckInvokeOnUi(() =>
                    {
                        heatMap = new MelvaNiaModel();
                        heatMap.CreateAllObaHeatMaps(hvmRec, tmpXlsxPathFile);
                    });

                    if (!string.IsNullOrEmpty(tmpXlsxPathFile))
                    {
                        try
                        {
                            try
                            {
                                if (display)
                                {
                                    string dataFileName = hvmRec.FileName;

                                    // The tab is opened on xlsxFile, which is still the temp path
                                    // at this point.
                                    _xlsxFileViewModel = new XlsxFileViewModel(dataFileName, hvmRec,
                                        xlsxFile, 0, this);

                                    _xlsxFileViewModel.ToolTipText = hvmRec.FilePath;
                                    AddToOpenItems(_xlsxFileViewModel);
                                }
                                if (export)
                                {
                                    // If exporting, destPathFileName must be valid
                                    string fileName = destPathFileName;
                                    // With several records, each export name gets a suffix _n,
                                    // where n starts at 1 and grows with each exported record. For
                                    // example run.hvm with no destination gives run_1.xlsx, then
                                    // run_2.xlsx in _exportFolder, and a destination D:\out\x.xlsx
                                    // gives D:\out\x_1.xlsx. With one record, the destination is
                                    // used as given or falls back to _exportFolder plus the data
                                    // file name.
                                    if (dataRecords.Count > 1)
                                    {
                                        if (string.IsNullOrEmpty(fileName))
                                        {
                                            fileName = _exportFolder +
                                                       Path.GetFileNameWithoutExtension(hvmRec.FileName) +
                                                             string.Format("_{0}", recNumber++) + ".xlsx";
                                        }
                                        else
                                        {
                                            string dir = Path.GetDirectoryName(fileName)!;
                                            string tempName = Path.GetFileNameWithoutExtension(fileName) +
                                                              string.Format("_{0}", recNumber++) + ".xlsx";
                                            fileName = Path.Combine(dir, tempName);
                                        }
                                    }
                                    else if (string.IsNullOrEmpty(fileName))
                                    {
                                        fileName = _exportFolder + Path.GetFileNameWithoutExtension(hvmRec.FileName) + ".xlsx";
                                    }
                                    // NOTE WELL: This from Slm does a check on existing files first, while HVM doesn't
                                    spreads.Add(fileName);
                                    try
                                    {
                                        int tries = 0;
                                        // While the name exists, any "_(" suffix is cut off and
                                        // "_(n)" is appended, with n counting from 0, always under
                                        // _exportFolder. For example, an existing x.xlsx gives
                                        // x_(0).xlsx and then x_(1).xlsx.
                                        while (File.Exists(fileName))
                                        {
                                            // remove _(?) if present
                                            int x = fileName.LastIndexOf("_(");
                                            if (x >= 0)
                                            {
                                                fileName = fileName[..x];
                                            }

                                            fileName = _exportFolder + Path.GetFileNameWithoutExtension(fileName) +
                                                               string.Format("_({0})", tries++) + ".xlsx";
                                        }
                                        // When displaying, the tab opened above still uses the
                                        // temp file, so that file is copied and kept. An
                                        // export-only run moves it instead.
                                        if (display)
                                        {
                                            File.Copy(tmpXlsxPathFile, fileName);
                                        }
                                        else
                                        {
                                            File.Move(tmpXlsxPathFile, fileName);
                                        }
                                        fileName.GrantAccessToFile();
                                        xlsxFile = fileName;
                                    }
                                    catch (Exception e)
                                    {
                                        string msg = string.Format("{0}\n\nPath: {1}\n\nExc: {2}\n\nLoc: 1001",
                                                        Resources.GIDS_FAILED_TO_EXPORT_SPREADSHEET, fileName, e.Message);
                                        _dispatcherHelper.CheckInvokeOnUi(() =>
                                        {
                                            MessageDialogViewModel.Show(msg, Resources.GIDS_WARNING, LDMessageBoxButton.OK, LDMessageBoxImage.Warning);
                                        });
                                        // The failure is recorded, but the loop continues with the
                                        // remaining records.
                                        success = false;
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                _dispatcherHelper.CheckInvokeOnUi(() =>
                                {
                                    MessageDialogViewModel.Show(string.Format(Resources.GIDS_ERROR_SOFTWARE_COMPONENT, 8710) + e.Message,
                                                                Resources.GIDS_WARNING, LDMessageBoxButton.OK, LDMessageBoxImage.Warning);
                                });
                                // The CloseActiveTabQuietly payload is sent through the
                                // weak-reference messenger together with the building-spreadsheets
                                // text.
                                WeakReferenceMessenger.Default.Send(new MessagePayload("CloseActiveTabQuietly",
                                                                    Resources.GIDS_BUILDING_SPREADSHEETS));
                                success = false;
                            }
                        }
                        catch (Exception e)
                        {
                            _dispatcherHelper.CheckInvokeOnUi(() =>
                            {
                                MessageDialogViewModel.Show(Resources.GIDS_ERROR_WRITING_DATA_TO_VIEWER + " 9922 " + e.Message,
                                                            Resources.GIDS_WARNING, LDMessageBoxButton.OK, LDMessageBoxImage.Warning);
                            });
                            WeakReferenceMessenger.Default.Send(new MessagePayload("CloseActiveTabQuietly",
                                                                Resources.GIDS_BUILDING_SPREADSHEETS));
                            success = false;
                        }
                        // The caller's list is replaced only when at least one record produced a
                        // temp file, so if none did, the list is left as the caller passed it.
                        xlsxFiles = spreads;
                    }
                }
            }
        }
        catch (Exception e)
        {
            _dispatcherHelper.CheckInvokeOnUi(() =>
            {
                MessageDialogViewModel.Show(string.Format(
                    "Exception occurred in TranslatorModel.cs, ProcessHvmRecords(): {0}", e.Message),
                    Resources.GIDS_WARNING, LDMessageBoxButton.OK, LDMessageBoxImage.Warning);
            });
            WeakReferenceMessenger.Default.Send(new MessagePayload("CloseActiveTabQuietly", Resources.GIDS_BUILDING_SPREADSHEETS));
            // This outer failure sends the close message but does not set success to false, so the
            // result is whatever the loop had reached.
            return success;
        }
        return success;
    }

    /// <summary>
    /// Exports the single record, warns in a 32-bit process when time-history rows exceed the Excel
    /// row limit, may open a tab and may copy the temp file to destPathFileName. After the try
    /// blocks, slot 0 of xlsxFiles is set to destPathFileName in every case, even after a failure
    /// or when not exporting.
    /// </summary>
    private bool CreateTempXlsxFromSpartanRecords(string binFilename, ExportManager exportManager,
                                        SpartanRecord record, ref IList<string> xlsxFiles,
                                        bool display, bool export, string destPathFileName)
    {
        const int numSheets = 1;
        bool success = true;

        try
        {
            // This is called for each and every translation for both MULTIPLE records and non-MULTIPLE record files
            int recNumber = 1;
            int totalSamples = 0;
            string postProcessingMsg = string.Empty;

            totalSamples = record.NumberTimeHistoryRecords;

            Doze.Delay(300);  // Make sure the screen refreshes


            postProcessingMsg = Resources.GIDS_MAY_WAIT_FOR_OTHER_SPREADSHEETS;
            double percent = (double)numSheets / totalSamples;

            string spread = exportManager.ExportToXlsx(record);

            string aSpreadsheet = spread;
            if (!string.IsNullOrEmpty(spread))
            {
                try
                {
                    try
                    {
                        // In a 64-bit process maxRows equals totalSamples, so the warning never
                        // fires. In a 32-bit process it fires when totalSamples exceeds
                        // MaxExcelRows, and the message quotes MaxExcelRows + 1.
                        int maxRows = Environment.Is64BitProcess ? totalSamples : SlmConstants.MaxExcelRows;
                        if (totalSamples > maxRows)
                        {
                            _dispatcherHelper.CheckInvokeOnUi(() =>
                            {
                                MessageDialogViewModel.Show(string.Format(Resources.GIDS_TH_RECS_EXCEEDED,
                                        SlmConstants.MaxExcelRows + 1), Resources.GIDS_WARNING,
                                                LDMessageBoxButton.OK, LDMessageBoxImage.Information);
                            });
                        }
                        if (display)
                        {
                            string dataFileName = record.DataFileName;

                            // The tooltip is read back from the view model's SpartanRec. Each null
                            // step in that chain gives an empty string.
                            _xlsxFileViewModel = new XlsxFileViewModel(dataFileName, record,
                                aSpreadsheet, 0, this);

                            _xlsxFileViewModel.ToolTipText = _xlsxFileViewModel?.DrasaVex?.SpartanRec?.FilePath ?? "";
                            AddToOpenItems(_xlsxFileViewModel);
                        }
                        if (export)
                        {
                            // If exporting, destPathFileName must be valid
                            try
                            {
                                int tries = 0;
                                // The same "_(n)" renaming as the HVM builder: on each collision
                                // the name is rebuilt under _exportFolder from the base name, with
                                // n starting at 0.
                                while (File.Exists(destPathFileName))
                                {
                                    // remove _(?) if present
                                    int x = destPathFileName.LastIndexOf("_(");
                                    if (x >= 0)
                                    {
                                        destPathFileName = destPathFileName[..x];
                                    }

                                    destPathFileName = _exportFolder +
                                                       Path.GetFileNameWithoutExtension(destPathFileName) +
                                                       string.Format("_({0})", tries++) + ".xlsx";
                                }
                                // NOTE WELL: If this is a display but not an export, the source file needs to be copied
                                //            and the exported spreadsheet should NOT be automatically opened.  If it
                                //            is an export only, the source and destination files are the same, which
                                //            needs to be moved so it doesn't take a lot of extra space on the drive.
                                if (display)
                                {
                                    File.Copy(spread, destPathFileName);
                                }
                                else
                                {
                                    // The export-only branch also copies, then deletes the temp
                                    // file. The end result equals a move but goes through a copy.
                                    File.Copy(spread, destPathFileName);
                                    File.Delete(spread);
                                }
                                destPathFileName.GrantAccessToFile();
                                aSpreadsheet = destPathFileName;
                            }
                            catch (Exception e)
                            {
                                string msg = string.Format("{0}\n\nPath: {1}\n\nExc: {2}\n\nLoc: 1001",
                                            Resources.GIDS_FAILED_TO_EXPORT_SPREADSHEET, destPathFileName, e.Message);
                                _dispatcherHelper.CheckInvokeOnUi(() =>
                                {
                                    MessageDialogViewModel.Show(msg, Resources.GIDS_WARNING, LDMessageBoxButton.OK, LDMessageBoxImage.Warning);
                                });
                                _logFileProcessing.Error(e);
                                success = false;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        _dispatcherHelper.CheckInvokeOnUi(() =>
                        {
                            MessageDialogViewModel.Show(string.Format(Resources.GIDS_ERROR_SOFTWARE_COMPONENT, 8710) + e.Message,
                                        Resources.GIDS_WARNING, LDMessageBoxButton.OK, LDMessageBoxImage.Warning);
                        });
                        _logFileProcessing.Error(e);
                        WeakReferenceMessenger.Default.Send(new MessagePayload("CloseActiveTabQuietly", Resources.GIDS_BUILDING_SPREADSHEETS));
                        success = false;
                    }
                }
                catch (Exception ex)
                {
                    // the file may have not been opened
                    _dispatcherHelper.CheckInvokeOnUi(() =>
                    {
                        MessageDialogViewModel.Show(Resources.GIDS_ERROR_WRITING_DATA_TO_VIEWER + ex.Message,
                                    Resources.GIDS_WARNING, LDMessageBoxButton.OK, LDMessageBoxImage.Warning);
                    });
                    _logFileProcessing.Error(ex);
                    WeakReferenceMessenger.Default.Send(new MessagePayload("CloseActiveTabQuietly", Resources.GIDS_BUILDING_SPREADSHEETS));
                    success = false;
                }
            }
        }
        catch (Exception ex)
        {
            {
                string msg = string.Format("Exception occurred in TranslatorModel.cs, CreateTempXlsxFromSpartanRecords(): {0}", ex.Message);
                _dispatcherHelper.CheckInvokeOnUi(() =>
                {
                    MessageDialogViewModel.Show(msg, Resources.GIDS_WARNING, LDMessageBoxButton.OK, LDMessageBoxImage.Warning);
                });
            }
            _logFileProcessing.Error(ex);
            WeakReferenceMessenger.Default.Send(new MessagePayload("CloseActiveTabQuietly", Resources.GIDS_BUILDING_SPREADSHEETS));
            success = false;
        }
        // The slot is set after every outcome, so the caller always gets exactly the destination
        // name in slot 0.
        if (xlsxFiles.Count == 0)
        {
            xlsxFiles.Add(destPathFileName);
        }
        else
        {
            xlsxFiles[0] = destPathFileName;
        }
        return success;
    }

    /// <summary>
    /// Create the .xlsx tempfile for .ldbin SLM, SoundLevelMeter, and FFT_A instruments (sound level meters)
    /// </summary>
    /// <param name="filename">ldbin file name</param>
    /// <param name="export">if false, pass back via xlsxFile, else no need</param>
    /// <param name="destPathAndFile">if export, destPath must be valid plus full filename.xlsx</param>
    private bool CreateTempXlsxFromSlmRecords(string filename, ExportManager exportManager,
                                                IList<ILDRecord> dataRecords, ref IList<string> xlsxFiles,
                                                bool display, bool export, string destPathAndFile = "", bool cmdLineMode = false)
    {
        // For each SLM record, writes a temp spreadsheet, may place it at an export name, then
        // acts by instrument mode. SLM mode warns about truncated histories and either opens a tab
        // or hides columns in the file. FFT mode opens an FFT tab. The finally block always sends
        // SpreadsheetLoaded, even after failures.
        bool success = true;
        IList<IList<ToneInfo>> waveForms = null!;
        var spreads = new List<string>();

        try
        {
            foreach (var record in dataRecords)
            {
                if (record is SlmRecord slmRec)
                {
                    string spread = exportManager.ExportToXlsx(slmRec);

                    string aSpreadsheet = spread;
                    if (!string.IsNullOrEmpty(spread))
                    {
                        try
                        {
                            // both null and empty are possible
                            string givenFileName = Path.GetFileName(destPathAndFile);
                            // An empty destination falls back to _exportFolder and the source
                            // file's base name. For example, no destination and a.ldbin give the
                            // folder _exportFolder and the base name a.
                            string givenFolder = string.IsNullOrEmpty(destPathAndFile) ? _exportFolder :
                                                Path.GetDirectoryName(destPathAndFile)!;
                            string givenFileNameNoExt = string.IsNullOrEmpty(givenFileName) ?
                                Path.GetFileNameWithoutExtension(filename) :
                                Path.GetFileNameWithoutExtension(givenFileName);

                            string fileName;
                            // If exporting, destPathFileName must be valid
                            if (export)
                            {
                                fileName = givenFileName;
                                // determine the name of the file using serial number and AGG save location
                                if (dataRecords.Count > 1)
                                {
                                    // Batch name: the given base name or "SLM_", two underscores,
                                    // the serial number padded to four digits with zeros, an
                                    // underscore and the data file name. For example serial "12"
                                    // and a.ldbin with no destination give SLM___0012_a.xlsx,
                                    // which is then numbered if it already exists.
                                    string serialNum = slmRec.SerialNumber.PadLeft(4, '0');
                                    // this is for batch translation mode
                                    fileName = string.IsNullOrEmpty(givenFileName) ? "SLM_" : givenFileNameNoExt;
                                    var ldbinFileName = Path.GetFileNameWithoutExtension(slmRec.DataFileName);
                                    fileName = $"{fileName}__{serialNum}_{ldbinFileName}.xlsx";
                                    fileName = Path.Combine(givenFolder, fileName);
                                    fileName = CheckForDuplicateFileNames(fileName);
                                }
                                else
                                {
                                    // Single LDBIN file is being processed, so use the destination filename
                                    fileName = Path.Combine(givenFolder, givenFileNameNoExt + ".xlsx");
                                }
                                // From here on, the tab and the hide-columns step use the export
                                // path instead of the temp file.
                                spreads.Add(fileName);
                                aSpreadsheet = fileName;
                                try
                                {
                                    // make sure no file exists where you want to move or copy the completed spreadsheet
                                    if (File.Exists(fileName))
                                    {
                                        // An existing file at that name is deleted. For a single
                                        // record, unlike the HVM and Spartan builders, no numbered
                                        // alternative is chosen.
                                        File.Delete(fileName);
                                    }

                                    // The source file is opened as a data store so it cannot be moved or copied,
                                    // so openandsaveas to move it according to the rules of ldsprdsheet library
                                    if (slmRec.Mode == InstrumentMode.Fft)
                                    {
                                        // If OpenAndSaveAs reports failure, a plain move is tried
                                        // instead. Any temp file still left afterwards is deleted.
                                        if (!DrasaVex.Tools.OpenAndSaveAs(spread, fileName))
                                        {
                                            File.Move(spread, fileName);
                                        }
                                        if (File.Exists(spread))
                                        {
                                            File.Delete(spread);
                                        }
                                    }
                                    else
                                    {
                                        File.Move(spread, fileName);
                                    }
                                    fileName.GrantAccessToFile();
                                    if (cmdLineMode)
                                    {
                                        _logCommandLine.Write(LogLevel.DebugHigh, string.Format("...Exported file written to {0}", fileName));
                                    }
                                }
                                catch (Exception e)
                                {
                                    string msg = $"{Resources.GIDS_FAILED_TO_EXPORT_SPREADSHEET}\n\nPath: {fileName}\n\nExc: {e.ToFullExceptionString()}\n\nLoc: 1003";
                                    ShowWarningMessage(msg, cmdLineMode);
                                    success = false;
                                }
                            }

                            // This runs whether or not an export took place.
                            switch (slmRec.Mode)
                            {
                                case InstrumentMode.Slm:
                                {
                                    try
                                    {
                                        // Truncation notices are shown as information rather than
                                        // warnings, because warning is passed as false.
                                        if (slmRec.TimeHistoryTruncated)
                                        {
                                            string msg = string.Format(Resources.GIDS_TH_RECS_EXCEEDED, SlmConstants.MaxExcelRows + 1);
                                            ShowWarningMessage(msg, cmdLineMode, false);
                                        }
                                        if (slmRec.EventTimeHistoryTruncated)
                                        {
                                            string msg = string.Format(Resources.GIDS_ETH_RECS_EXCEEDED, SlmConstants.MaxExcelRows + 1);
                                            ShowWarningMessage(msg, cmdLineMode, false);
                                        }
                                        if (display)
                                        {
                                            string niceFileName = GetUniqueFileName(slmRec);
                                            // Reading the length throws if aSpreadsheet does not
                                            // exist, and that error lands in the catch below.
                                            var info = new FileInfo(aSpreadsheet);
                                            _xlsxFileViewModel = new XlsxFileViewModel(niceFileName, slmRec,
                                                aSpreadsheet, info.Length, this);

                                            _xlsxFileViewModel.ToolTipText = slmRec.FilePath;
                                            AddToOpenItems(_xlsxFileViewModel);
                                        }
                                        else if (File.Exists(aSpreadsheet))
                                        {
                                            // When no tab is opened, the columns are hidden
                                            // directly in the file on disk.
                                            DrasaVex.Tools.OpenAndHideColumns(aSpreadsheet);
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        string msg = string.Format(Resources.GIDS_ERROR_SOFTWARE_COMPONENT, 8710) +
                                                        Environment.NewLine + e.ToFullExceptionString();
                                        ShowWarningMessage(msg, cmdLineMode);
                                        WeakReferenceMessenger.Default.Send(new MessagePayload("CloseActiveTabQuietly", Resources.GIDS_BUILDING_SPREADSHEETS));
                                        success = false;
                                    }

                                    break;
                                }

                                case InstrumentMode.Fft:
                                {
                                    if (display)
                                    {
                                        // The FFT view model gets a null waveForms list and a
                                        // header from GetUniqueFileName. If it has no DrasaVex
                                        // instance, one is built from the same services given to
                                        // ExportManager, plus its SlmRec. Otherwise the existing
                                        // instance is given the view model's SlmRec and HvmRec.
                                        var fftFileVM = new FftFileViewModel(GetUniqueFileName(slmRec), slmRec, aSpreadsheet, waveForms, Model: this);

                                        if (fftFileVM.DrasaVex == null)
                                        {
                                            var persistenceManager = Ioc.Default.GetService<IPersistenceManager>();
                                            fftFileVM.DrasaVex = new DrasaVex.DrasaVex(_dataStoreProvider, _marineMammalsProtection, _notesUtility, _logProvider, persistenceManager, fftFileVM.SlmRec);
                                        }
                                        else
                                        {
                                            fftFileVM.DrasaVex.SlmRec = fftFileVM.SlmRec;
                                            fftFileVM.DrasaVex.HvmRec = fftFileVM.HvmRec;
                                        }

                                        // The tooltip is the source data file, not the spreadsheet
                                        // path.
                                        fftFileVM.ToolTipText = filename;
                                        AddToOpenItems(fftFileVM);
                                    }
                                    break;
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            string msg = Resources.GIDS_ERROR_WRITING_DATA_TO_VIEWER + " Exception: " + e.ToFullExceptionString();
                            ShowWarningMessage(msg, cmdLineMode);
                            WeakReferenceMessenger.Default.Send(new MessagePayload("CloseActiveTabQuietly", Resources.GIDS_BUILDING_SPREADSHEETS));
                            success = false;
                        }
                        // As in the HVM builder, the caller's list is replaced only for records
                        // that produced a temp file.
                        xlsxFiles = spreads;
                    }
                }
            }
        }
        catch (Exception e)
        {
            string msg = "Exception occurred in TranslatorModel.cs, CreateTempXlsxFromSlmRecords(): " + e.ToFullExceptionString();
            ShowWarningMessage(msg, cmdLineMode);
            WeakReferenceMessenger.Default.Send(new MessagePayload("CloseActiveTabQuietly", Resources.GIDS_BUILDING_SPREADSHEETS));
            success = false;
        }
        finally
        {
            // Sent after success and after failure alike, so that listeners always learn when
            // spreadsheet building has ended.
            WeakReferenceMessenger.Default.Send(new MessagePayload("SpreadsheetLoaded", Resources.GIDS_BUILDING_SPREADSHEETS));
        }

        return success;
    }

    ////////////////////////////////////////////
    /// Helper functions for Translator(), translate the individual records within the ldbin file
    ////////////////////////////////////////////
    #region HelperFunction
    /// <summary>
    /// This method is the core of adding xlsx files
    /// It has to be on UI thread as it updates the UI's collection which is also a UI element
    /// </summary>
    /// <param name="viewModel"></param>
    private void AddToOpenItems(ILegacyCompliant viewModel)
    {
        _dispatcherHelper.CheckBeginInvokeOnUi(() =>
        {
            _openItems.Add(viewModel);
        });
    }

    /// <summary>
    /// In command-line mode the message goes to the command-line log at DebugHigh, framed by blank
    /// lines and marked "!!!! " for a warning or "### " for information; "x" as a warning logs a
    /// newline, "!!!! x" and a newline. Otherwise a dialog shows it with the matching title and
    /// icon.
    /// </summary>
    private void ShowWarningMessage(string msg, bool cmdLineMode, bool warning = true)
    {
        if (cmdLineMode)
        {
            string warnFlag = warning ? "!!!! " : "### ";
            msg = Environment.NewLine + warnFlag + msg + Environment.NewLine;
            _logCommandLine.Write(LogLevel.DebugHigh, msg);
        }
        else
        {
            _dispatcherHelper.CheckInvokeOnUi(() =>
            {
                if (warning)
                {
                    MessageDialogViewModel.Show(msg, Resources.GIDS_WARNING, LDMessageBoxButton.OK, LDMessageBoxImage.Warning);
                }
                else
                {
                    MessageDialogViewModel.Show(msg, Resources.GIDS_INFO, LDMessageBoxButton.OK, LDMessageBoxImage.Information);
                }
            });
        }
    }

    private string GetUniqueFileName(SlmRecord slmRec)
    {
        // A null serial number becomes empty, which drops the serial prefix from the header.
        string serNum = slmRec.SerialNumber;
        if (string.IsNullOrEmpty(serNum))
        {
            serNum = "";
        }

        return GetUniqueFileName(serNum, slmRec.DataFileName);
    }

    /// <summary>
    /// Starts with "&lt;serial&gt; &lt;name&gt;", or just the name, and appends " (1)", " (2)" and
    /// so on until no open item's Header equals it. The whole collection is rescanned each round.
    /// For example, with "S1 a" and "S1 a (1)" open, the result is "S1 a (2)".
    /// </summary>
    private string GetUniqueFileName(string serNum, string dataFileName)
    {
        int ext = 0;
        bool found = false;
        string niceFileName = !string.IsNullOrEmpty(serNum) ?
            serNum + " " + dataFileName :
            dataFileName ?? "";

        while (!found)
        {
            found = true;
            foreach (var openItem in _openItems)
            {
                if (niceFileName == openItem.Header)
                {
                    found = false;
                    break;
                }
            }
            if (!found)
            {
                niceFileName = !string.IsNullOrEmpty(serNum) ? $"{serNum} {dataFileName} ({++ext})" : $"{dataFileName} ({++ext})";
            }
        }
        return niceFileName;
    }

    /// <summary>
    /// Inserts "_n" before the last dot of the original path, with n from 1. Each candidate is
    /// built from the original, so a.xlsx gives a_1.xlsx, then a_2.xlsx. Only 49 candidates are
    /// tried: if they all exist, the loop stops and returns a_49.xlsx anyway. The path must contain
    /// a dot, because Insert at index -1 throws.
    /// </summary>
    private string CheckForDuplicateFileNames(string pathAndFilename)
    {
        int count = 1;
        string newPathAndFilename = pathAndFilename;
        int extStart = pathAndFilename.LastIndexOf('.');
        while (File.Exists(newPathAndFilename) && count < 50)
        {
            newPathAndFilename = pathAndFilename.Insert(extStart, "_" + count.ToString());
            ++count;
        }
        return newPathAndFilename;
    }

    /// <summary>
    /// Connects a TCP socket over IPv4 to the parsed address, sends the whole array in one Send
    /// call and warns if fewer bytes went out. It then blocks on one Receive into a fixed buffer.
    /// It returns true on every path that does not throw. Errors from address parsing, connecting
    /// or the socket reach the caller, and the using declaration disposes the socket on exit.
    /// </summary>
    public bool UploadFile(string ipadd, int port, byte[] byteArray)
    {
        using Socket sck = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        IPEndPoint ep = new IPEndPoint(IPAddress.Parse(ipadd), port);
        sck.Connect(ep);

        byte[] ack = new byte[7024];

        if (sck.Send(byteArray, byteArray.Length, SocketFlags.None) < byteArray.Length)
        {
            MessageDialogViewModel.Show(Resources.GIDS_ERROR_SENDING_PROPERTY_FILE, Resources.GIDS_WARNING, LDMessageBoxButton.OK, LDMessageBoxImage.Warning);
        }

        sck.Receive(ack);
        _ = Encoding.ASCII.GetString(ack);

        return true;
    }
    #endregion //HelperFunctions
}
