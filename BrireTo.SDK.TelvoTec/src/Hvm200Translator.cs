/*
 * Reads one JSON HVM data file into a single HvmRecord, wraps it in a DataFileInfo, and returns it
 * with a ServiceReply that gives success or the reason for failure. The full translation
 * deserializes the whole document into an HvmIntermediate. It then runs the header, column-layout,
 * setup and calibration parsers, turns every time-history row into an interval sample, and only
 * after that reads notes, edit bands and the summary, which need the samples and the header's
 * start time. The overall translation reads only the header, setup and summary objects, found by
 * searching the stream. Values go through FromMps2 with the record after the setup section has
 * filled its units and dB reference, and column positions are shared through the static
 * H2Index.Layout. A file that fails to parse on an '∞' character can be repaired into a new file
 * chosen by the user and translated again within the same call.
 */
using System;
using System.Linq;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LorvaDex.Services;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Core.Hvm;
using BrireTo.SDK.LorvaDex.Extension;

using BrireTo.SDK.TelvoTec.Base;
using BrireTo.SDK.TelvoTec.Interface;
using BrireTo.SDK.LDDialogServiceStd;
using BrireTo.SDK.LDDialogServiceStd.Interface;
using BrireTo.SDK.LDDialogServiceStd.ViewModels;
using BrireTo.SDK.MimeMex.Properties;

namespace BrireTo.SDK.TelvoTec
{
    /// <summary>
    /// Overrides the HvmTranslator entry points for full and overall translation; the helpers below
    /// are private and fill one HvmRecord at a time, reporting trouble through their bool results
    /// rather than by throwing.
    /// </summary>
    public class Hvm200Translator : HvmTranslator
    {
        private const int TH_BLOCK_SIZE = 1000;
        private const int MIN_VALID_LINE_LENGTH = 30; // I choose this because we really should have a much longer line if it has any real data

        public Hvm200Translator() { }

        /// <summary>
        /// Delegates to the two-argument overload with autoMerge set to false.
        /// </summary>
        override public Tuple<ServiceReply, IDataFileInfo> TranslateFileComplete(string fileName)
        {
            return TranslateFileComplete(fileName, false);
        }

        /// <summary>
        /// Returns BadFileName and a null file info when the path does not exist. Otherwise a file
        /// info is always returned, and it holds the record once header, setup and calibration
        /// parse, even if notes, edit bands or summary fail afterwards. The reply becomes Success
        /// only when those three later sections also parse.
        /// </summary>
        override public Tuple<ServiceReply, IDataFileInfo> TranslateFileComplete(string fileName, bool autoMerge)
        {
            ServiceReply lastReply = new ServiceReply(ServiceResponse.TranslationFail);
            IDataFileInfo fileInfo = null;
            bool validFile = true;
            bool atLeastOneRecordBuilt = false;
            // badUnits lasts across loop passes: once the user accepts the unit correction, or a
            // repair has run, later passes convert without asking again and the record is marked
            // modified.
            bool badUnits = false;

            if (!File.Exists(fileName))
            {
                lastReply.Response = ServiceResponse.BadFileName;
                lastReply.Message = $"Error: TranslateFile input file [{fileName}] does not exist";
                validFile = false;
            }

            if (validFile)
            {
                fileInfo = new DataFileInfo();

                try
                {
                    // needToLoop is set again only by a successful repair, which also points
                    // fileName at the repaired copy; needDelete then makes that next pass write
                    // the record back into the repaired file.
                    bool needToLoop = true;
                    bool needDelete = false;

                    while (needToLoop)
                    {
                        // Each pass starts from a fresh record, so values parsed before a failure
                        // on the previous pass do not carry into the retry.
                        HvmRecord hvmRecord = new HvmRecord { DeviceType = HvmType.HVM100, FileName = Path.GetFileName(fileName), NumberOfTimeSlots = 0 };
                        IDataRecordInfo rec = new DataRecordInfo(hvmRecord);

                        // By default, copy the File Path, Serial number, Model etc.
                        ReadMetaData(hvmRecord, fileName);

                        // Cleared before parsing, so any exception ends the loop unless the repair
                        // branch below sets it again.
                        needToLoop = false;

                        try
                        {
                            // The stream, reader and JsonTextReader are nested usings, so the file
                            // is closed before the write-back further down opens it a second time.
                            using (FileStream inputFileStream = OpenFile(fileName))
                            {
                                using (StreamReader reader = new StreamReader(inputFileStream))
                                {
                                    using (JsonTextReader jsonSumData = new JsonTextReader(reader))
                                    {
                                        var serializer = JsonSerializer.Create();

                                        // The entire document, time history included, is loaded
                                        // into memory at once; a syntax error anywhere surfaces
                                        // here as a JsonReaderException handled below.
                                        HvmIntermediate hvm = serializer.Deserialize<HvmIntermediate>(jsonSumData);

                                        // Check for and fix any Annoying Unit conversion issues
                                        if (hvm.Header.ContainsKey("ModifiedDateTime") && !((string)hvm.Header["G4Version"]).VersionGreaterOrEqualTo("5.3.1"))
                                        {
                                            // Runs only for files whose header has
                                            // ModifiedDateTime and whose G4Version is below 5.3.1,
                                            // and only when one of the VDV, A8 action or A8
                                            // exposure X keys is present.
                                            if (hvm.Summary.ContainsKey("VdvX") || hvm.Summary.ContainsKey("A8Actx") || hvm.Summary.ContainsKey("A8Expx"))
                                            {
                                                // Names are shortened for the prompt: 'Sum' becomes
                                                // 'S' and the last character is dropped, so VdvX,
                                                // VdvY, VdvZ and VdvSum all give 'Vdv', and A8Actx
                                                // gives 'A8Act'.
                                                IEnumerable<string> distinctProp = hvm.Summary.Properties()
                                                                        .Where(p => p.Name.Contains("Vdv") || p.Name.Contains("A8Act") || p.Name.Contains("A8Exp"))
                                                                                .Select(p => p.Name.Replace("Sum", "S")).Select(n => n.Substring(0, n.Length - 1)).Distinct();
                                                // With VDV and A8 action keys present the prompt
                                                // lists 'Vdv, A8Act' in the order the properties
                                                // appear in the summary.
                                                string affectedProps = string.Join(", ", distinctProp);
                                                // The Yes/No prompt is skipped when badUnits is
                                                // already set; answering No leaves every summary
                                                // value exactly as stored in the file.
                                                if (badUnits || LDMessageBoxResult.Yes == MessageDialogViewModel.Show(string.Format(Resources.GIDS_HvmFileBadUnitConversions, affectedProps), Resources.GIDS_HvmFileBadUnitConversionsTitle, LDMessageBoxButton.YesNo))
                                                {
                                                    badUnits = true;
                                                    // Units and dB reference are read straight from the
                                                    // raw measurement properties, defaulting to 0 when a
                                                    // tag is missing, because the setup section has not
                                                    // yet been parsed onto the record.
                                                    HvmUnits units = (HvmUnits)((int?)hvm.MeasurementProperties["MeasProperties"]["TAG_DISPLAY_UNIT_31"]).GetValueOrDefault();
                                                    ReferenceLevel bum_speed = (ReferenceLevel)((int?)hvm.MeasurementProperties["MeasProperties"]["TAG_DB_REFERENCE_51"]).GetValueOrDefault();
                                                    // Only the X key of each group is tested; the Y, Z
                                                    // and Sum casts throw if those keys are absent,
                                                    // which ends this pass in the generic not-parsable
                                                    // dialog.
                                                    if (hvm.Summary.ContainsKey("VdvX"))
                                                    {
                                                        // Converted values replace the originals inside
                                                        // hvm.Summary, which ProcessSummarySection reads
                                                        // later in this same pass; these are the groups that
                                                        // ProcessSummarySection stores without FromMps2.
                                                        hvm.Summary["VdvX"] = ((double)hvm.Summary["VdvX"]).FromMps2(units, bum_speed);
                                                        hvm.Summary["VdvY"] = ((double)hvm.Summary["VdvY"]).FromMps2(units, bum_speed);
                                                        hvm.Summary["VdvZ"] = ((double)hvm.Summary["VdvZ"]).FromMps2(units, bum_speed);
                                                        hvm.Summary["VdvSum"] = ((double)hvm.Summary["VdvSum"]).FromMps2(units, bum_speed);
                                                    }
                                                    if (hvm.Summary.ContainsKey("A8Actx"))
                                                    {
                                                        hvm.Summary["A8Actx"] = ((double)hvm.Summary["A8Actx"]).FromMps2(units, bum_speed);
                                                        hvm.Summary["A8Acty"] = ((double)hvm.Summary["A8Acty"]).FromMps2(units, bum_speed);
                                                        hvm.Summary["A8Actz"] = ((double)hvm.Summary["A8Actz"]).FromMps2(units, bum_speed);
                                                        hvm.Summary["A8ActSum"] = ((double)hvm.Summary["A8ActSum"]).FromMps2(units, bum_speed);
                                                    }
                                                    if (hvm.Summary.ContainsKey("A8Expx"))
                                                    {
                                                        hvm.Summary["A8Expx"] = ((double)hvm.Summary["A8Expx"]).FromMps2(units, bum_speed);
                                                        hvm.Summary["A8Expy"] = ((double)hvm.Summary["A8Expy"]).FromMps2(units, bum_speed);
                                                        hvm.Summary["A8Expz"] = ((double)hvm.Summary["A8Expz"]).FromMps2(units, bum_speed);
                                                        hvm.Summary["A8ExpSum"] = ((double)hvm.Summary["A8ExpSum"]).FromMps2(units, bum_speed);
                                                    }
                                                }
                                            }
                                        }

                                        // rec.Record is the HvmRecord created at the top of this
                                        // pass, so the match binds it as rec200.
                                        if (rec.Record is HvmRecord rec200 && validFile)
                                        {
                                            // Header goes first because ProcessSummarySection
                                            // measures Duration from the MeasStartTime set here.
                                            validFile = ProcessHeaderSection(hvm.Header, rec200);

                                            // Publishes the column layout on the static H2Index
                                            // before the rows below are indexed through it; the
                                            // result is not used, so a missing layout does not
                                            // make the file invalid.
                                            ProcessTHColumnLayout(hvm.TimeHistoryColumns);

                                            // Process the rest of the sections
                                            validFile = ProcessSetupSection(hvm.MeasurementProperties, rec200) && validFile;
                                            // Each parser is written before '&& validFile', so it
                                            // still runs after an earlier failure and fills
                                            // whatever it can, while any single failure keeps
                                            // validFile false.
                                            validFile = ProcessCalCheckSection(hvm.CalCheck, rec200) && validFile;

                                            // Setup must already be parsed here:
                                            // IntervalDataToIntervalObject reads FullOba and
                                            // ThirdOba from the record and passes the record to
                                            // FromMps2.
                                            rec200.HVMSampleData = new List<H1IntervalData>();
                                            foreach (double[] thArray in hvm.TimeHistory)
                                            {
                                                // The last element of every row is taken as the
                                                // over/under flags, so a row of 40 values reads its
                                                // flags at index 39.
                                                H2IntervalData sampleObject = IntervalDataToIntervalObject(rec200, thArray, thArray.Length - 1);
                                                rec200.HVMSampleData.Add(sampleObject);
                                                // TimeStamp gets one entry per sample in the same
                                                // order, keeping both lists the same length.
                                                rec200.TimeStamp.Add(sampleObject.TimeStamp);
                                            }

                                            // Update the record time slots too.  This is important because we might have to recalculate missing data which could affect the total time slots
                                            rec200.NumberOfTimeSlots = rec200.HVMSampleData.Count;

                                            // Only a record whose header, setup and calibration
                                            // all parsed is added to the file info.
                                            if (validFile)
                                            {
                                                if (validFile)
                                                {
                                                    // The record is added before notes, edit bands and
                                                    // summary run, so it stays in RecordList even if one
                                                    // of them fails; such a failure only keeps the reply
                                                    // from becoming Success.
                                                    fileInfo.RecordList.Add(rec);
                                                    rec200.FilePath = fileName;
                                                    atLeastOneRecordBuilt = true;
                                                    // Notes can set lastReply to 'Measurement
                                                    // interrupted' with TranslationFail; if every
                                                    // section parses, the Success reply set after the
                                                    // loop replaces both.
                                                    atLeastOneRecordBuilt = ProcessNotesSection(hvm.Notes, rec200, lastReply) && atLeastOneRecordBuilt;
                                                    atLeastOneRecordBuilt = ProcessEditBandsSection(hvm.EditBands, rec200) && atLeastOneRecordBuilt;
                                                    // Summary runs last because it reads the TimeStamp
                                                    // and HVMSampleData lists filled above and the
                                                    // Duration base from the header.
                                                    atLeastOneRecordBuilt = ProcessSummarySection(hvm.Summary, rec200, lastReply) && atLeastOneRecordBuilt;
                                                }
                                            }

                                            // Read-only is judged from the access of the stream
                                            // that OpenFile returned.
                                            rec200.IsReadOnlyFile = !inputFileStream.CanWrite;
                                            if (badUnits)
                                            {
                                                // Marks the record changed whenever the unit
                                                // correction or a repair applied to this file during
                                                // the call.
                                                rec200.IsModified = true;
                                            }
                                        }
                                    }
                                }
                            }

                            // Only on the pass after a repair: fileName now holds the repaired
                            // path, the record is saved into that file, and IsModified is then
                            // cleared.
                            if (needDelete && rec.Record is IHvmRecord hvmDelete)
                            {
                                using (FileStream inputFileStream = OpenFile(fileName))
                                {
                                    using (StreamWriter? writer = new StreamWriter(inputFileStream)) { hvmDelete.SaveToStream(writer, true, 0, int.MaxValue); hvmDelete.IsModified = false; }
                                }
                            }
                        }
                        catch (JsonReaderException exception)
                        {
                            // Only an 'Unexpected character' error whose message contains '∞' is
                            // offered for repair; every other parse error shows the not-parsable
                            // dialog and, with needToLoop already false, ends the loop.
                            if (exception.Message.Contains("Unexpected character"))
                            {
                                if (exception.Message.Contains("∞"))
                                {
                                    if (MessageDialogViewModel.Show(Resources.GIDS_HvmFileNotParsableButFixable, Resources.GIDS_HvmFileNotParsableTitle, LDMessageBoxImage.Error, 0, new ButtonDescription { IsDefault = true, Result = LDMessageBoxResult.Yes, Text = Resources.GIDS_SAVE_DATA_FILE_AS }, new ButtonDescription { IsCancel = true, Result = LDMessageBoxResult.No, Text = Resources.GIDS_CANCEL }) == LDMessageBoxResult.Yes)
                                    {
                                        // The suggested name adds '_Repaired' before the extension
                                        // in the source folder, so run.hvm2 is offered as
                                        // run_Repaired.hvm2.
                                        SaveFileDialogViewModel? d = new SaveFileDialogViewModel() { FileName = Path.GetFileNameWithoutExtension(fileName) + "_Repaired" + Path.GetExtension(fileName), Filter = @"HVM Data File|*.hvm2", DefaultExt = ".hvm2", InitialDirectory = Path.GetDirectoryName(fileName), Title = Resources.GIDS_HvmFileSaveBackupTitle };
                                        // Wait blocks this thread until the save dialog closes; a
                                        // cancelled or null result leaves needToLoop false, so the
                                        // method returns without a record.
                                        DialogService.InvokeFile(d).Wait();
                                        if (d.Result.GetValueOrDefault())
                                        {
                                            HvmFileErrorRepairUtilities fixHvmErrors = new HvmFileErrorRepairUtilities();
                                            // A repaired copy is written to the chosen path and
                                            // the next pass reads it; badUnits is forced on so
                                            // that, if the version check applies, the unit
                                            // correction runs there without prompting.
                                            fixHvmErrors.ProcessFile(fileName, d.FilePath);
                                            fileName = d.FilePath;
                                            needDelete = true;
                                            needToLoop = true;
                                            badUnits = true;
                                        }
                                    }
                                }
                                else
                                {
                                    MessageDialogViewModel.Show(Resources.GIDS_HvmFileNotParsable, Resources.GIDS_HvmFileNotParsableTitle, LDMessageBoxButton.OK, LDMessageBoxImage.Error);
                                }
                            }
                            else
                            {
                                MessageDialogViewModel.Show(Resources.GIDS_HvmFileNotParsable, Resources.GIDS_HvmFileNotParsableTitle, LDMessageBoxButton.OK, LDMessageBoxImage.Error);
                            }
                        }
                        catch (Exception)
                        {

                            // Any other exception raised while opening, deserializing, converting
                            // or building the record shows the same dialog and ends the loop.
                            MessageDialogViewModel.Show(Resources.GIDS_HvmFileNotParsable, Resources.GIDS_HvmFileNotParsableTitle, LDMessageBoxButton.OK, LDMessageBoxImage.Error);
                        }

                    }

                    // Without a built record, an empty message is replaced by a BadFileFormat
                    // reply, while a message already set by a section parser, such as the
                    // missing-summary text, is kept with its response.
                    if (atLeastOneRecordBuilt)
                    {
                        lastReply.Response = ServiceResponse.Success;
                        lastReply.Message = $"Successfully translated file: [{fileName}].";
                    }
                    else if (String.Empty == lastReply.Message)
                    {
                        lastReply.Response = ServiceResponse.BadFileFormat;
                        lastReply.Message = $"File contains invalid data.";
                    }
                }
                catch (OutOfMemoryException)
                {
                    // Reached for exceptions thrown outside the inner try or from inside its catch
                    // blocks, such as ReadMetaData or the repair step, because the inner catch
                    // (Exception) absorbs everything raised while reading.
                    lastReply.Response = ServiceResponse.OutOfMemoryError;
                    lastReply.Message = $"An 'Out of Memory' error occurred during file translation. The file was not successfully translated.";
                }
                catch (Exception exception)
                {

                    // Exceptions are sorted by message text; only this exact message maps to
                    // BadFileFormat with the file name appended.
                    if (exception.Message == "Invalid file size (record length exceeds filesize)")
                    {
                        lastReply.Response = ServiceResponse.BadFileFormat;
                        lastReply.Message = $"{exception.Message} - [{fileName}]";
                    }
                    else if (exception.Message.Contains("OutOfMemoryException"))
                    {
                        lastReply.Response = ServiceResponse.OutOfMemoryError;
                        lastReply.Message = $"An 'Out of Memory' error occurred during file translation. The file was not successfully translated.";
                    }
                    else
                    {
                        lastReply.Response = ServiceResponse.BadFileFormat;
                        lastReply.Message = $"Failed to translate file [{fileName}]";
                    }
                }
            }

            // fileInfo is null only when the input file did not exist.
            return new Tuple<ServiceReply, IDataFileInfo>(lastReply, fileInfo);
        }

        /// <summary>
        /// Copies header values onto the record and returns true only if every step succeeds; a
        /// null header, or any cast that throws, returns false and keeps whatever fields were set
        /// before the failure.
        /// </summary>
        static private bool ProcessHeaderSection(JObject header, HvmRecord rec)
        {
            bool valid = false;

            try
            {
                if (header != null)
                {
                    // Extract Header values into the record
                    rec.MeasStartTime = SlmConstants.Epoch.AddSeconds((double)header["StartDateTime"]);
                    // MeasStartTime, set just above, is SlmConstants.Epoch plus the StartDateTime
                    // seconds; MeterType is derived from the model name, so Model must be set
                    // first.
                    rec.Model = (string)header["UnitName"];
                    rec.MeterType = TaldeFen.GetMeterTypeFromModel(rec.Model);
                    rec.FwVersion = (string)header["Version"];
                    // The ?? fallbacks keep the values that ReadMetaData or the record's creation
                    // supplied whenever the header omits a key.
                    rec.FileName = (string)header["FileName"] ?? rec.FileName;
                    rec.SerialNumber = (string)header["SerialNum"];
                    rec.User = (string)header["User"] ?? rec.User;
                    rec.Location = (string)header["Location"] ?? rec.Location;
                    rec.JobDescription = (string)header["JobDescription"] ?? rec.JobDescription;
                    rec.GenInfoNote = (string)header["GeneralNote"] ?? rec.GenInfoNote;
                    // Lines of the general note are stored joined by '||', so 'a||b' becomes 'a'
                    // and 'b' on two lines.
                    rec.GenInfoNote = rec.GenInfoNote.Replace("||", Environment.NewLine);

                    rec.TedsData = new TEDSData();

                    // When a TEDS object exists, its X, Y and Z sub-objects and all their fields
                    // are required; a missing one throws and makes the whole header invalid.
                    if (header["TEDS"] != null)
                    {
                        JObject tedsSection = (JObject)header["TEDS"]["X"];

                        rec.TedsData.X_axis.Valid = (bool)tedsSection["Valid"];
                        rec.TedsData.X_axis.Manufacturer = (string)tedsSection["Manufacturer"];
                        rec.TedsData.X_axis.ModelNumber = (string)tedsSection["ModelNumber"];
                        // VersionLetter is stored as a number and turned into a one-character
                        // ASCII string, so 65 becomes 'A'.
                        rec.TedsData.X_axis.VersionLetter = Encoding.ASCII.GetString(new byte[] { (byte)tedsSection["VersionLetter"] });
                        rec.TedsData.X_axis.VersionNumber = (int)tedsSection["VersionNumber"];
                        rec.TedsData.X_axis.SerialNumber = (string)tedsSection["SerialNumber"];
                        rec.TedsData.X_axis.Sensitivity = (double)tedsSection["Sensitivity"];

                        tedsSection = (JObject)header["TEDS"]["Y"];

                        rec.TedsData.Y_axis.Valid = (bool)tedsSection["Valid"];
                        rec.TedsData.Y_axis.Manufacturer = (string)tedsSection["Manufacturer"];
                        rec.TedsData.Y_axis.ModelNumber = (string)tedsSection["ModelNumber"];
                        rec.TedsData.Y_axis.VersionLetter = Encoding.ASCII.GetString(new byte[] { (byte)tedsSection["VersionLetter"] });
                        rec.TedsData.Y_axis.VersionNumber = (int)tedsSection["VersionNumber"];
                        rec.TedsData.Y_axis.SerialNumber = (string)tedsSection["SerialNumber"];
                        rec.TedsData.Y_axis.Sensitivity = (double)tedsSection["Sensitivity"];

                        tedsSection = (JObject)header["TEDS"]["Z"];

                        rec.TedsData.Z_axis.Valid = (bool)tedsSection["Valid"];
                        rec.TedsData.Z_axis.Manufacturer = (string)tedsSection["Manufacturer"];
                        rec.TedsData.Z_axis.ModelNumber = (string)tedsSection["ModelNumber"];
                        rec.TedsData.Z_axis.VersionLetter = Encoding.ASCII.GetString(new byte[] { (byte)tedsSection["VersionLetter"] });
                        rec.TedsData.Z_axis.VersionNumber = (int)tedsSection["VersionNumber"];
                        rec.TedsData.Z_axis.SerialNumber = (string)tedsSection["SerialNumber"];
                        rec.TedsData.Z_axis.Sensitivity = (double)tedsSection["Sensitivity"];
                    }
                    else
                    {
                        rec.TedsData.X_axis.Valid = false;
                        rec.TedsData.Y_axis.Valid = false;
                        rec.TedsData.Z_axis.Valid = false;
                    }
                    // Reached only after every field, TEDS included, converted without throwing.
                    valid = true;
                }
            }
            catch (Exception exception)
            {
                exception.ToFullExceptionString();
            }

            return valid;
        }

        /// <summary>
        /// Stores the time-history column layout on the static H2Index, where it stays for every
        /// record read afterwards until another file replaces it; with no layout in the file it
        /// returns false and leaves the previous layout in place.
        /// </summary>
        static private bool ProcessTHColumnLayout(JObject thColumns)
        {
            bool valid = false;
            if (thColumns != null)
            {
                H2Index.Layout = thColumns;
                valid = true;
            }

            return valid;
        }

        /// <summary>
        /// Reads only the Header and MeasurementProperties objects, searched from the start of the
        /// stream, and the Summary object, searched from its end, without loading the time history.
        /// The record is added and the reply set to Success only when all three parse.
        /// </summary>
        override public Tuple<ServiceReply, IDataFileInfo> TranslateOverallComplete(string fileName)
        {
            bool validFile = true;

            ServiceReply lastReply = new ServiceReply(ServiceResponse.TranslationFail);
            IDataRecordInfo rec = null;
            IDataFileInfo fileInfo = new DataFileInfo();

            try
            {
                if (!File.Exists(fileName))
                {
                    lastReply.Response = ServiceResponse.BadFileName;
                    lastReply.Message = $"Error: TranslateFile input file [{fileName}] does not exist";
                }
                else
                {
                    HvmRecord hvmRecord = new HvmRecord { DeviceType = HvmType.HVM100, FileName = Path.GetFileName(fileName), NumberOfTimeSlots = 0 };
                    rec = new DataRecordInfo(hvmRecord);

                    //By default, copy the File Path, Serial number, Model etc.
                    ReadMetaData(hvmRecord, fileName);

                    // The stream stays open across all three searches, and each search runs on the
                    // same FileStream.
                    using (FileStream inputFileStream = OpenFile(fileName))
                    {
                        hvmRecord.FilePath = fileName;


                        try
                        {
                            // Each section has its own try, so a failed search or parse in one
                            // does not stop the next from running.
                            validFile = ProcessHeaderSection(inputFileStream.FindJObjectFromStart("Header"), hvmRecord);
                        }
                        catch
                        {
                            validFile = false;
                        }
                        try
                        {
                            // Setup is parsed before the summary so FromMps2 in
                            // ProcessSummarySection sees the record's units.
                            validFile = ProcessSetupSection(inputFileStream.FindJObjectFromStart("MeasurementProperties"), hvmRecord) && validFile;
                        }
                        catch
                        {
                            validFile = false;
                        }

                        try
                        {
                            // An exception here is swallowed and leaves validFile as it was;
                            // ProcessSummarySection itself returns false when the object is
                            // missing.
                            validFile = ProcessSummarySection(inputFileStream.FindJObjectFromEnd("Summary"), hvmRecord, lastReply) && validFile;
                        }
                        catch
                        {
                        }
                    }

                    // No success message is written on this path; only the response changes.
                    if (validFile)
                    {
                        fileInfo.RecordList.Add(rec);
                        lastReply.Response = ServiceResponse.Success;
                    }
                }
            }
            catch (Exception exception)
            {
                exception.ToFullExceptionString();
                validFile = false;
            }

            return Tuple.Create(lastReply, fileInfo);
        }

        /// <summary>
        /// Reads the MeasurementProperties object into record fields and returns false if a
        /// required tag is missing or has the wrong type, keeping fields set before the failure. A
        /// null object returns true and changes nothing.
        /// </summary>
        private bool ProcessSetupSection(JObject? measProps, HvmRecord rec)
        {
            bool valid = true;

            try
            {
                if (measProps != null)
                {
                    // Compacts the indented text from ToString: for example '{\r\n  "a": 1\r\n}'
                    // loses its line break, then ': ' becomes ':' and '{  "' becomes '{"', giving
                    // '{"a":1}'.
                    rec.MeasProps = measProps.ToString().Replace("\r\n", "").Replace("\": ", "\":").Replace(",  \"", ",\"").Replace("{  \"", "{\"").Replace(",    ", ",").Replace("  }", "}").Replace("{    ", "{");

                    // From here measProps is the nested MeasProperties object holding the TAG_
                    // values; without it only the text copy above is stored and the method still
                    // returns true.
                    measProps = (JObject?)measProps["MeasProperties"];

                    // Convert to a local MeasProperties class

                    if (measProps != null)
                    {
                        // The HVM program has a really goofy thing where it declares an Enumeration and then tests for Default if it can't directly cast it.  Really weird but we'll just go with it.
                        // HVM Enum castings had a default of 1 or 0 depending on the type
                        int tempInt = (int)measProps["TAG_ACCELEROMETER_30"];
                        // Undefined values fall back to 1 for SensorType and IntervalTimeEnum and
                        // to 0 for the other enums, so a TAG_ACCELEROMETER_30 value that
                        // SensorType does not define becomes (SensorType)1.
                        rec.Accelerometer = Enum.IsDefined(typeof(SensorType), tempInt) ? (SensorType)tempInt : (SensorType)1;

                        tempInt = (int)measProps["TAG_AC_DC_OUTPUT_X_40"];
                        rec.AcDcOut_X = Enum.IsDefined(typeof(AcDcOut), tempInt) ? (AcDcOut)tempInt : 0;

                        tempInt = (int)measProps["TAG_AC_DC_OUTPUT_Y_41"];
                        rec.AcDcOut_Y = Enum.IsDefined(typeof(AcDcOut), tempInt) ? (AcDcOut)tempInt : 0;

                        tempInt = (int)measProps["TAG_AC_DC_OUTPUT_Z_42"];
                        rec.AcDcOut_Z = Enum.IsDefined(typeof(AcDcOut), tempInt) ? (AcDcOut)tempInt : 0;

                        rec.AutoStoreData = AutoStoreMode.Off; // Not listed in the MeasProperties block

                        rec.StorePeak = StorePeakEn.None; // Not listed in the MeasProperties block

                        tempInt = (int)measProps["TAG_DB_REFERENCE_51"];
                        rec.dBReference = Enum.IsDefined(typeof(ReferenceLevel), tempInt) ? (ReferenceLevel)tempInt : 0;

                        tempInt = (int)measProps["TAG_DETECTOR_RATE_21"];
                        rec.IntervalTime = Enum.IsDefined(typeof(IntervalTimeEnum), tempInt) ? (IntervalTimeEnum)tempInt : (IntervalTimeEnum)1;
                        rec.IntervalTime = rec.IntervalTime == 0 ? IntervalTimeEnum.A1Sec : rec.IntervalTime; // Not sure why the hvmviewer translator looks for 0 and switches that to 1.  This copies the behavior from that translator though.

                        tempInt = (int)measProps["TAG_INTEGRATION_32"];
                        rec.Integration = Enum.IsDefined(typeof(IntMethod), tempInt) ? (IntMethod)tempInt : 0;

                        tempInt = (int)measProps["TAG_DISPLAY_UNIT_31"];
                        rec.SelectedUnits = Enum.IsDefined(typeof(HvmUnits), tempInt) ? (HvmUnits)tempInt : 0;
                        // The preferred units string is built from the Integration value read just
                        // above, so these lines must stay after it.
                        rec.SelectedUnitsString = rec.GetPreferredUnits(rec.Integration);

                        tempInt = (int)measProps["TAG_GAIN_X_22"];
                        rec.Gain_X = Enum.IsDefined(typeof(AxisGain), tempInt) ? (AxisGain)tempInt : 0;

                        tempInt = (int)measProps["TAG_GAIN_Y_23"];
                        rec.Gain_Y = Enum.IsDefined(typeof(AxisGain), tempInt) ? (AxisGain)tempInt : 0;

                        tempInt = (int)measProps["TAG_GAIN_Z_24"];
                        rec.Gain_Z = Enum.IsDefined(typeof(AxisGain), tempInt) ? (AxisGain)tempInt : 0;

                        tempInt = (int)measProps["TAG_OPERATING_MODE_20"];
                        rec.Mode = Enum.IsDefined(typeof(OperatingMode), tempInt) ? (OperatingMode)tempInt : 0;

                        // Sensitivity text is parsed by ExtractSensitivity, which yields 0 for
                        // empty text and SlmConstants.InvalidVal for unreadable text rather than
                        // throwing.
                        rec.Sensitivity_X = ExtractSensitivity(rec, (string)measProps["TAG_SENSITIVITY_X_46"]);

                        rec.Sensitivity_Y = ExtractSensitivity(rec, (string)measProps["TAG_SENSITIVITY_Y_47"]);

                        rec.Sensitivity_Z = ExtractSensitivity(rec, (string)measProps["TAG_SENSITIVITY_Z_48"]);

                        string[] delimiter = {"e", " "};
                        // Splitting on 'e' or a space turns '1.0000000e+001' into '1.0000000' and
                        // '+001', giving 1.0 × 10^1 = 10; text without either delimiter gives
                        // SlmConstants.InvalidVal.
                        string[] calLevel = ((string)measProps["TAG_CAL_LEVEL_49"]).Split(delimiter, StringSplitOptions.None);
                        rec.CalLevel = calLevel.Length > 1 ? Convert.ToDouble(calLevel[0], CultureInfo.InvariantCulture) * Math.Pow(10, Convert.ToDouble(calLevel[1], CultureInfo.InvariantCulture)) : SlmConstants.InvalidVal;

                        // Sum factors must be present and numeric; a missing tag throws and fails
                        // the whole section.
                        rec.Sum_X = (float)measProps["TAG_SUM_FACTOR_KX_34"];
                        rec.Sum_Y = (float)measProps["TAG_SUM_FACTOR_KY_35"];
                        rec.Sum_Z = (float)measProps["TAG_SUM_FACTOR_KZ_36"];

                        tempInt = (int)measProps["TAG_WEIGHTING_X_37"];
                        rec.Weight_X = Enum.IsDefined(typeof(Weighting), tempInt) ? (Weighting)tempInt : 0;

                        tempInt = (int)measProps["TAG_WEIGHTING_Y_38"];
                        rec.Weight_Y = Enum.IsDefined(typeof(Weighting), tempInt) ? (Weighting)tempInt : 0;

                        tempInt = (int)measProps["TAG_WEIGHTING_Z_39"];
                        rec.Weight_Z = Enum.IsDefined(typeof(Weighting), tempInt) ? (Weighting)tempInt : 0;

                        tempInt = (int)measProps["TAG_HAND_ARM_EXPOSURE_RE_52"];
                        rec.ExposureReference = Enum.IsDefined(typeof(ExposureRef), tempInt) ? (ExposureRef)tempInt : 0;

                        // Exposure action and limit are taken only when both tags exist; otherwise
                        // the record keeps the values it already had.
                        if (measProps["TAG_EXPOSURELIMIT_65"] != null && measProps["TAG_EXPOSUREACTION_66"] != null)
                        {
                            rec.ExposureAction = (double)measProps["TAG_EXPOSUREACTION_66"];
                            rec.ExposureLimit = (double)measProps["TAG_EXPOSURELIMIT_65"];
                        }

                        rec.FullOba = (bool)measProps["TAG_FULL_OCTAVE_54"];
                        rec.ThirdOba = (bool)measProps["TAG_THIRD_OCTAVE_55"];

                        rec.Header0 = (string)measProps["TAG_REPORT_HEADER_0_6"];
                        rec.Header1 = (string)measProps["TAG_REPORT_HEADER_1_7"];
                        rec.Header2 = (string)measProps["TAG_REPORT_HEADER_2_8"];

                        rec.StoreRawData = (bool)measProps["TAG_STORE_RAW_53"];
                        rec.BaudRate = (int)measProps["TAG_BAUD_RATE_9"];
                        rec.HistoryValue = (bool)measProps["TAG_HISTORY_VALUE_44"];
                        rec.PrintHistory = (bool)measProps["TAG_PRINT_HISTORY_50"];

                        // VDV mode on an HVM100 record without integration places the RMS/peak
                        // pairs three columns apart (2,3 / 5,6 / 8,9 / 11,12) instead of two, and
                        // moves the offset column from 13 to 17.
                        if (rec.Mode == OperatingMode.VDV && rec.DeviceType == HvmType.HVM100 && rec.Integration == IntMethod.None)
                        {
                            rec.RmsXCol = 2;
                            rec.PkXCol = 3;
                            rec.RmsYCol = 5;
                            rec.PkYCol = 6;
                            rec.RmsZCol = 8;
                            rec.PkZCol = 9;
                            rec.RmsSumCol = 11;
                            rec.PkSumCol = 12;

                            rec.OffsetCol = 17;
                        }
                        else
                        {
                            rec.RmsXCol = 2;
                            rec.PkXCol = 3;
                            rec.RmsYCol = 4;
                            rec.PkYCol = 5;
                            rec.RmsZCol = 6;
                            rec.PkZCol = 7;
                            rec.RmsSumCol = 8;
                            rec.PkSumCol = 9;

                            rec.OffsetCol = 13;
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                string result = exception.Message;
                valid = false;
            }

            return valid;
        }

        /// <summary>
        /// Reads the CalBefore and CalAfter arrays; both must exist with at least twelve elements,
        /// since index 11 is read, otherwise it returns false with the before values possibly
        /// already set. A null object returns true and changes nothing.
        /// </summary>
        private bool ProcessCalCheckSection(JObject calCheck, HvmRecord rec)
        {
            bool valid = true;

            try
            {
                if (calCheck != null)
                {
                    JArray cal_before = (JArray)calCheck["CalBefore"];
                    JArray cal_after = (JArray)calCheck["CalAfter"];

                    DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, System.DateTimeKind.Utc);

                    // CalCheck keeps the whole object as text with only line breaks removed,
                    // unlike MeasProps, which also strips spacing.
                    rec.CalCheck = calCheck.ToString().Replace("\r\n", "");
                    // OrginalString rebuilds each array in the file's text layout through
                    // JsonArrayToString.
                    rec.CalCheckBefore.OrginalString = JsonArrayToString((JArray)calCheck["CalBefore"]);
                    // Element 0 is seconds after the UTC epoch built above, element 1 the
                    // reference and elements 2 to 4 the per-axis RMS values.
                    rec.CalCheckBefore.timestamp = epoch.AddSeconds((double)cal_before[0]);
                    rec.CalCheckBefore.reference = (double)cal_before[1];
                    rec.CalCheckBefore.xRms = (double)cal_before[2];
                    rec.CalCheckBefore.yRms = (double)cal_before[3];
                    rec.CalCheckBefore.zRms = (double)cal_before[4];
                    // Element 11 packs three two-bit results: bits 0-1 for X, 2-3 for Y, 4-5 for
                    // Z; a value of 22 (binary 010110) gives X = 2, Y = 1, Z = 1.
                    rec.CalCheckBefore.xResult = (CalCheckResult)(((byte)cal_before[11] >> 0) & 0x03);
                    rec.CalCheckBefore.yResult = (CalCheckResult)(((byte)cal_before[11] >> 2) & 0x03);
                    rec.CalCheckBefore.zResult = (CalCheckResult)(((byte)cal_before[11] >> 4) & 0x03);

                    rec.CalCheckAfter.OrginalString = JsonArrayToString((JArray)calCheck["CalAfter"]);
                    rec.CalCheckAfter.timestamp = epoch.AddSeconds((double)cal_after[0]);
                    rec.CalCheckAfter.reference = (double)cal_after[1];
                    rec.CalCheckAfter.xRms = (double)cal_after[2];
                    rec.CalCheckAfter.yRms = (double)cal_after[3];
                    rec.CalCheckAfter.zRms = (double)cal_after[4];

                    rec.CalCheckAfter.xResult = (CalCheckResult)(((byte)cal_after[11] >> 0) & 0x03);
                    rec.CalCheckAfter.yResult = (CalCheckResult)(((byte)cal_after[11] >> 2) & 0x03);
                    rec.CalCheckAfter.zResult = (CalCheckResult)(((byte)cal_after[11] >> 4) & 0x03);
                }
            }
            catch (Exception exception)
            {
                string result = exception.Message;
                valid = false;
            }

            return valid;
        }

        /// <summary>
        /// Writes the first element as-is, each middle element in seven-decimal scientific form
        /// followed by a comma, then three spaces and the last element: [10, 0.25, 3] becomes
        /// '10,2.5000000e-1,   3'. A one-element array repeats its value, [7] giving '7,   7'.
        /// </summary>
        private string JsonArrayToString(JArray jArray)
        {
            string result = jArray[0].ToString() + ",";

            for (int i = 1; i < jArray.Count - 1; i++)
            {
                result += ((double)jArray[i]).ToString("0.0000000e+0", CultureInfo.InvariantCulture) + ",";
            }

            result += "   " + jArray[jArray.Count - 1];

            return result;
        }

        /// <summary>
        /// Returns 0 for null or empty text; text that splits on 'e' or a space gives mantissa ×
        /// 10^exponent, so '3.7504400e-002' gives 0.037504400; other text is parsed as a plain
        /// float or becomes SlmConstants.InvalidVal.
        /// </summary>
        static private float ExtractSensitivity(HvmRecord rec, string sensitivity)
        {
            float output = 0.0f;

            string[] delimiter = { "e", " " };
            // 3.7504400 e   -002
            try
            {
                if (!String.IsNullOrEmpty(sensitivity))
                {
                    string[] splitStr = sensitivity.Split(delimiter, StringSplitOptions.None);
                    if (splitStr.Length > 1)
                    {
                        // The file writes dotted numbers, so they are read in the invariant culture.
                        double.TryParse(splitStr[0], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double val);
                        // A part that fails to parse counts as 0, so an unreadable exponent leaves
                        // the mantissa unchanged (× 10^0) and an unreadable mantissa gives 0.
                        double.TryParse(splitStr[1], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double power);

                        output = (float)(val * Math.Pow(10, power));
                    }
                    else
                    {
                        // AllowThousands also accepts grouped text, so '1,234' parses as 1234.
                        output = float.TryParse(sensitivity, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out float val) ? val : SlmConstants.InvalidVal;
                    }
                }
            }
            catch (Exception)
            {
                output = SlmConstants.InvalidVal;
            }

            return output;
        }

        /// <summary>
        /// Turns the notes array into annotations on the record: each array item is an object whose
        /// keys carry the note type and time. Returns false on any malformed key, keeping
        /// annotations already added; a null array returns true.
        /// </summary>
        private bool ProcessNotesSection(JArray notes, HvmRecord rec, ServiceReply reply)
        {
            bool valid = true;

            try
            {
                if (notes != null)
                {
                    MeterAnnotation meterNote = null;

                    foreach (JToken item in notes)
                    {
                        foreach (KeyValuePair<string, JToken> data in (JObject)item)
                        {
                            // Keys are one letter followed by whole seconds after
                            // SlmConstants.Epoch; 'O' marks the overall note and any other letter
                            // a meter note, so 'O1000' is the overall note at Epoch plus 1000 s.
                            // An empty key throws and fails the section.
                            bool overallNote = data.Key[0] == 'O';

                            long timeStamp = Convert.ToInt64(data.Key.Substring(1));
                            DateTime dataTimeStamp = SlmConstants.Epoch.AddSeconds(timeStamp);
                            string note = data.Value.ToString();

                            // Any note containing this text sets the reply message; it survives
                            // only if the file ends without a fully built record.
                            if (note.Contains("Measurement interrupted"))
                            {
                                reply.Message = "Measurement interrupted";
                                reply.Response = ServiceResponse.TranslationFail;
                            }

                            if (overallNote)
                            {
                                // Each overall note creates a new annotation, so only the last 'O'
                                // entry survives.
                                rec.OverallNote = new MeterAnnotation(dataTimeStamp, AnnotationTypes.MeterNote);

                                rec.OverallNote.Append(note);
                            }
                            else
                            {
                                // Only consecutive notes with the same time merge into one
                                // annotation: times 100, 100, 105, 100 give three annotations, the
                                // final 100 separate from the first.
                                if (null == meterNote || meterNote.timeStamp != dataTimeStamp)
                                {
                                    meterNote = new MeterAnnotation(dataTimeStamp, AnnotationTypes.MeterNote);
                                    rec.MeterNotesList.Add(meterNote);
                                }

                                meterNote.Append(note);
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                string result = exception.Message;
                valid = false;
            }

            return valid;
        }

        /// <summary>
        /// Replaces EditBands with the bands in the array: Type, Start and Width must be present,
        /// Offset defaults to 0 and a missing Tip gives null. A failure stops the loop, keeps the
        /// bands already added and returns false; a null array leaves EditBands untouched.
        /// </summary>
        private bool ProcessEditBandsSection(JArray editBands, HvmRecord rec)
        {
            bool valid = true;

            try
            {
                if (editBands != null)
                {
                    rec.EditBands = new List<EditBandData>();

                    foreach (var editBand in editBands)
                    {
                        EditBandData bandData = new EditBandData();

                        bandData.EditBadType = (int)editBand["Type"];
                        if (editBand["Offset"] != null)
                        {
                            bandData.Offset = (double)editBand["Offset"];
                        }
                        else
                        {
                            bandData.Offset = 0;
                        }
                        bandData.Start = (double)editBand["Start"];
                        bandData.Width = (double)editBand["Width"];
                        bandData.Tooltip = (string)editBand["Tip"];

                        rec.EditBands.Add(bandData);
                    }
                }
            }
            catch (Exception exception)
            {
                string result = exception.Message;
                valid = false;
            }

            return valid;
        }

        /// <summary>
        /// Fills the overall results from the Summary object and derives run time; returns false
        /// when the object is missing or a required key is absent, keeping the fields set before
        /// the failure.
        /// </summary>
        private bool ProcessSummarySection(JObject summary, HvmRecord rec, ServiceReply reply)
        {
            bool valid = true;

            try
            {
                if (summary != null)
                {
                    DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, System.DateTimeKind.Utc);

                    DateTime finish = epoch.AddSeconds((double)summary["FinishTime"]);

                    // Duration is whole seconds from MeasStartTime, set by the header, to
                    // FinishTime, so a finish 90.7 s after the start gives 90.
                    rec.Duration = (uint)(finish - rec.MeasStartTime).TotalSeconds;

                    // Internal Hvm Data is stored as meters
                    rec.OvAeqX = ((float)summary["AeqX"]).FromMps2(rec);
                    // Acceleration levels, min, max, the A1 to A8 sums and CFmp values go through
                    // FromMps2 with the record; the VDV, A8 action, A8 exposure and PESum values
                    // are stored as read.
                    rec.OvAeqY = ((float)summary["AeqY"]).FromMps2(rec);
                    rec.OvAeqZ = ((float)summary["AeqZ"]).FromMps2(rec);
                    rec.OvAeqSum = ((float)summary["AeqSum"]).FromMps2(rec);

                    rec.OvAmpX = ((float)summary["AmpX"]).FromMps2(rec);
                    rec.OvAmpY = ((float)summary["AmpY"]).FromMps2(rec);
                    rec.OvAmpZ = ((float)summary["AmpZ"]).FromMps2(rec);
                    rec.OvAmpSum = ((float)summary["AmpSum"]).FromMps2(rec);

                    rec.OvVdvX = (float)summary["VdvX"];
                    rec.OvVdvY = (float)summary["VdvY"];
                    rec.OvVdvZ = (float)summary["VdvZ"];
                    rec.OvVdvSum = (float)summary["VdvSum"];

                    rec.OvAminX = ((float)summary["AminX"]).FromMps2(rec);
                    rec.OvAminY = ((float)summary["AminY"]).FromMps2(rec);
                    rec.OvAminZ = ((float)summary["AminZ"]).FromMps2(rec);
                    rec.OvAminSum = ((float)summary["AminSum"]).FromMps2(rec);

                    rec.OvAmaxX = ((float)summary["AmaxX"]).FromMps2(rec);
                    rec.OvAmaxY = ((float)summary["AmaxY"]).FromMps2(rec);
                    rec.OvAmaxZ = ((float)summary["AmaxZ"]).FromMps2(rec);
                    rec.OvAmaxSum = ((float)summary["AmaxSum"]).FromMps2(rec);

                    rec.A1X = ((float)summary["A1x"]).FromMps2(rec);
                    rec.A1Y = ((float)summary["A1y"]).FromMps2(rec);
                    rec.A1Z = ((float)summary["A1z"]).FromMps2(rec);
                    rec.A1Sum = ((float)summary["A1Sum"]).FromMps2(rec);

                    rec.A2X = ((float)summary["A2x"]).FromMps2(rec);
                    rec.A2Y = ((float)summary["A2y"]).FromMps2(rec);
                    rec.A2Z = ((float)summary["A2z"]).FromMps2(rec);
                    rec.A2Sum = ((float)summary["A2Sum"]).FromMps2(rec);

                    rec.A4X = ((float)summary["A4x"]).FromMps2(rec);
                    rec.A4Y = ((float)summary["A4y"]).FromMps2(rec);
                    rec.A4Z = ((float)summary["A4z"]).FromMps2(rec);
                    rec.A4Sum = ((float)summary["A4Sum"]).FromMps2(rec);

                    rec.A8X = ((float)summary["A8x"]).FromMps2(rec);
                    rec.A8Y = ((float)summary["A8y"]).FromMps2(rec);
                    rec.A8Z = ((float)summary["A8z"]).FromMps2(rec);
                    rec.A8Sum = ((float)summary["A8Sum"]).FromMps2(rec);

                    // A missing A8Act key throws on its cast and is ignored here, keeping the axes
                    // set before it; the A8Exp keys below and every other key remain required.
                    try
                    {
                        // these a8 act are needed for the exposure report but they aren't saved to the file someone didn't save them before they closed the app.
                        rec.A8ActX = (float)summary["A8Actx"];
                        rec.A8ActY = (float)summary["A8Acty"];
                        rec.A8ActZ = (float)summary["A8Actz"];
                        rec.A8ActSum = (float)summary["A8ActSum"];
                    }
                    catch
                    {
                    }

                    rec.A8ExpX = (float)summary["A8Expx"];
                    rec.A8ExpY = (float)summary["A8Expy"];
                    rec.A8ExpZ = (float)summary["A8Expz"];
                    rec.A8ExpSum = (float)summary["A8ExpSum"];

                    rec.OvCFmpX = ((float)summary["CFmpx"]).FromMps2(rec);
                    rec.OvCFmpY = ((float)summary["CFmpy"]).FromMps2(rec);
                    rec.OvCFmpZ = ((float)summary["CFmpz"]).FromMps2(rec);
                    rec.OvCFmpSum = ((float)summary["CFmpSum"]).FromMps2(rec);

                    rec.OverUnder = (int)summary["OverUnder"];

                    rec.OverUnderTimeX = (int)summary["OverUnderTimeX"];
                    rec.OverUnderTimeY = (int)summary["OverUnderTimeY"];
                    rec.OverUnderTimeZ = (int)summary["OverUnderTimeZ"];

                    // Either spelling of the occurrences key is accepted, the first preferred; a
                    // file with neither throws and fails the section.
                    rec.OverUnderOccurrencesX = (int)(summary["OverUnderOccurrencesX"] ?? summary["OverUnderOccurancesX"]);
                    rec.OverUnderOccurrencesY = (int)(summary["OverUnderOccurrencesY"] ?? summary["OverUnderOccurancesY"]);
                    rec.OverUnderOccurrencesZ = (int)(summary["OverUnderOccurrencesZ"] ?? summary["OverUnderOccurancesZ"]);

                    rec.PE_Sum = (float)summary["PESum"];

                    rec.RunInterrupted = false; // Not in file

                    rec.FileID = 0;

                    // With samples present the run time starts as the summary Duration, otherwise
                    // at 0; WholeBodyA8 is computed from that value, before the correction below
                    // can change it.
                    if (rec.TimeStamp.Count > 0)
                    {
                        rec.RunTimeSeconds = rec.Duration;
                        rec.WholeBodyA8 = GetA8ForWholeBody(rec, rec.RunTimeSeconds);
                    }
                    else
                    {
                        rec.RunTimeSeconds = 0;
                        rec.WholeBodyA8 = GetA8ForWholeBody(rec, rec.RunTimeSeconds);
                    }

                    // A run time of 0 here means either no samples were read or the finish time
                    // equalled the start.
                    if (rec.RunTimeSeconds == 0)
                    {
                        if (rec.HVMSampleData.Count > 1) // There is some bad hvm2 where the summary is completely missing, usually has exactly one missing sample
                        {
                            // With at least two samples, the summary is flagged as missing and run
                            // time becomes the sample span plus one averaging interval: first and
                            // last samples 59 s apart with a 1 s interval give 60.
                            rec.MissingSummary = true;
                            var forceTime = rec.HVMSampleData[rec.HVMSampleData.Count - 1].TimeStamp - rec.HVMSampleData[0].TimeStamp;
                            rec.RunTimeSeconds = (uint)(forceTime.TotalSeconds + rec.IntervalTime.GetHvmAverageTime());
                        }
                        else
                        {
                            // With fewer than two samples, run time falls back to Duration, which
                            // restores it when samples were absent but the summary had a finish
                            // time.
                            rec.RunTimeSeconds = rec.Duration;
                        }
                    }
                }
                else
                {
                    // A missing Summary object fails the section and sets the reply message only
                    // when no earlier message exists.
                    valid = false;
                    if (reply.Message == string.Empty)
                    {
                        reply.Message = "No Summary data exists in the file";
                        reply.Response = ServiceResponse.TranslationFail;
                    }
                }
            }
            catch (Exception exception)
            {
                string result = exception.Message;
                valid = false;
            }

            return valid;
        }

        /// <summary>
        /// Appends a JSON TimeHistory array to the record's samples; gaps and duplicates are noted
        /// first and NumberOfTimeSlots grows by the row count. An empty array does nothing; a
        /// missing array or a bad row returns false, keeping rows already added.
        /// </summary>
        private bool ProcessDataBlock(JObject json, HvmRecord rec)
        {
            bool valid = true;

            try
            {
                JArray timeHistory = (JArray)json["TimeHistory"];
                if (timeHistory.Count > 0)
                {
                    // Runs before rows are added, so annotations are based on the incoming rows
                    // alone.
                    CheckForMissingData(rec, timeHistory);

                    // Need to use this count not just the child count because we need to potentially add data
                    rec.NumberOfTimeSlots += timeHistory.Count;

                    // The flag column is taken from the first row's length and applied to every
                    // row, so all rows must share that length.
                    int indexOfOverUnder = timeHistory[0].Count() - 1;

                    for (int i = 0; i < timeHistory.Count; i++)
                    {
                        double[] thArray = timeHistory[i].ToObject<double[]>();//last one is over/under
                        H2IntervalData sampleObject = IntervalDataToIntervalObject(rec, thArray, indexOfOverUnder);
                        rec.HVMSampleData.Add(sampleObject);
                        rec.TimeStamp.Add(sampleObject.TimeStamp);
                    }
                }
            }
            catch (Exception exception)
            {
                string result = string.Format("Exception occurred during processing of data section of the Hvm data file. Exc: {0}", exception.Message);
                valid = false;
            }

            return valid;
        }

        /// <summary>
        /// Builds one sample from a time-history row using H2Index positions; extendedSampleObject
        /// is the same object as sample, so fields set through either name land on the returned
        /// sample.
        /// </summary>
        private H2IntervalData IntervalDataToIntervalObject(HvmRecord rec, double[] timeHistory, int indexOfOverUnder)
        {
            H2IntervalData sample = new H2IntervalData();

            // Row element times are seconds after SlmConstants.Epoch, kept fractional by
            // AddSeconds.
            sample.TimeStamp = SlmConstants.Epoch.AddSeconds(timeHistory[H2Index.timeStamp]);
            sample.RmsX = ((float)timeHistory[H2Index.rmsX]).FromMps2(rec);
            sample.RmsY = ((float)timeHistory[H2Index.rmsY]).FromMps2(rec);
            sample.RmsZ = ((float)timeHistory[H2Index.rmsZ]).FromMps2(rec);
            sample.RmsSum = ((float)timeHistory[H2Index.rmsSum]).FromMps2(rec);

            sample.PeakX = ((float)timeHistory[H2Index.peakX]).FromMps2(rec);
            sample.PeakY = ((float)timeHistory[H2Index.peakY]).FromMps2(rec);
            sample.PeakZ = ((float)timeHistory[H2Index.peakZ]).FromMps2(rec);
            sample.PeakSum = ((float)timeHistory[H2Index.peakSum]).FromMps2(rec);

            // Rows with nine or fewer values skip the VDV, min, max and raw fields below, which
            // keep their default values.
            H2IntervalData extendedSampleObject = sample;

            // Might not be set if we are just doing a default translation.  This means we should save it no matter what
            if (timeHistory.Count() > 9)
            {
                extendedSampleObject.vdvX = (float)timeHistory[H2Index.vdvX];
                extendedSampleObject.vdvY = (float)timeHistory[H2Index.vdvY];
                extendedSampleObject.vdvZ = (float)timeHistory[H2Index.vdvZ];

                extendedSampleObject.minX = ((float)timeHistory[H2Index.minX]).FromMps2(rec);
                extendedSampleObject.minY = ((float)timeHistory[H2Index.minY]).FromMps2(rec);
                extendedSampleObject.minZ = ((float)timeHistory[H2Index.minZ]).FromMps2(rec);
                extendedSampleObject.minSum = ((float)timeHistory[H2Index.minSum]).FromMps2(rec);

                extendedSampleObject.maxX = ((float)timeHistory[H2Index.maxX]).FromMps2(rec);
                extendedSampleObject.maxY = ((float)timeHistory[H2Index.maxY]).FromMps2(rec);
                extendedSampleObject.maxZ = ((float)timeHistory[H2Index.maxZ]).FromMps2(rec);
                extendedSampleObject.maxSum = ((float)timeHistory[H2Index.maxSum]).FromMps2(rec);

                extendedSampleObject.RawX = ((float)timeHistory[H2Index.rawX]).FromMps2(rec);
                extendedSampleObject.RawY = ((float)timeHistory[H2Index.rawY]).FromMps2(rec);
                extendedSampleObject.RawZ = ((float)timeHistory[H2Index.rawZ]).FromMps2(rec);
                extendedSampleObject.RawSum = ((float)timeHistory[H2Index.rawSum]).FromMps2(rec);
            }

            if (rec.FullOba)
            {
                // Full-octave bins start at H2Index.firstOba; third-octave bins follow at
                // secondOba when full-octave data is present and otherwise start at firstOba.
                int fullIndexStart = H2Index.firstOba;
                for (int i = 0; i < HvmConstants.FullObaBinCount; i++)
                {
                    extendedSampleObject.FullOba.Add(InsertDataIntoObaBin(timeHistory, fullIndexStart, i, rec));
                }
            }
            if (rec.ThirdOba)
            {
                int thirdIndexStart = rec.FullOba ? H2Index.secondOba : H2Index.firstOba;
                for (int i = 0; i < HvmConstants.ThirdObaBinCount; i++)
                {
                    extendedSampleObject.ThirdOba.Add(InsertDataIntoObaBin(timeHistory, thirdIndexStart, i, rec));
                }
            }

            // The flag value is truncated to int; bits 0 to 2 mark overload on X, Y, Z and bits 3
            // to 5 underrange, so 0x0A sets OverloadY and UnderrangeX.
            int overUnderFlags = (int)timeHistory[indexOfOverUnder];

            sample.OverloadX = (overUnderFlags & 0x0001) != 0;
            sample.OverloadY = (overUnderFlags & 0x0002) != 0;
            sample.OverloadZ = (overUnderFlags & 0x0004) != 0;
            extendedSampleObject.UnderrangeX = (overUnderFlags & 0x0008) != 0;
            extendedSampleObject.UnderrangeY = (overUnderFlags & 0x0010) != 0;
            extendedSampleObject.UnderrangeZ = (overUnderFlags & 0x0020) != 0;

            return extendedSampleObject;
        }

        /// <summary>
        /// Compares the row count with the count expected from the first and last times and the
        /// averaging interval; short data gets a MissingData annotation per gap, surplus data one
        /// RepeatedData annotation. Returns true whenever the counts differ.
        /// </summary>
        private bool CheckForMissingData(HvmRecord rec, JArray timeHistory)
        {
            bool foundMissingData = false;

            int ticks = rec.IntervalTime.GetHvmAverageTime();
            int count = timeHistory.Count;
            if (count > 0)
            {
                //Find the real amount from the expected
                DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, System.DateTimeKind.Utc);
                // Column 0 of each row is read as seconds after the UTC epoch built above.
                DateTime firstSampleTime = epoch.AddSeconds((double)timeHistory[0][0]);
                DateTime lastSampleTime = epoch.AddSeconds((double)timeHistory[timeHistory.Count - 1][0]);
                // Span over interval, plus one, plus one more for a remainder: rows 9 s apart with
                // a 2 s interval give 4.5 + 1 + 1 = 6.5, truncated to 6; rows 10 s apart give 5 +
                // 1 + 0 = 6.
                int expectedCount = (int)(((lastSampleTime - firstSampleTime).TotalSeconds / ticks) + 1 + ((lastSampleTime - firstSampleTime).TotalSeconds % ticks > 0 ? 1 : 0));

                if (count != expectedCount)
                {
                    if (count < expectedCount)
                    {
                        foundMissingData = true;
                        // Log Missing data
                        for (int i = 1; i < count; i++)
                        {
                            DateTime currentTime = epoch.AddSeconds((double)timeHistory[i - 1][0]);
                            DateTime nextTime = epoch.AddSeconds((double)timeHistory[i][0]);


                            // Any neighbouring pair not exactly one interval apart is reported;
                            // rows 5 s apart with a 1 s interval give 4 missing samples.
                            if (DateTime.Compare(currentTime.AddSeconds(ticks), nextTime) != 0)
                            {
                                int missingCount = (int)((nextTime - currentTime).TotalSeconds / ticks) - 1;
                                string reason = string.Format("There is/are {0} missing sample(s) from {1} to {2}", missingCount, currentTime.ToString("yyyy-MMM-dd  HH:mm:ss"), nextTime.ToString("yyyy-MMM-dd  HH:mm:ss"));
                                MeterAnnotation annotation = new MeterAnnotation(currentTime, AnnotationTypes.MissingData);
                                annotation.Append(reason);
                                rec.MeterNotesList.Add(annotation);
                            }
                        }
                    }
                    else
                    {
                        foundMissingData = true;
                        // Log duplicated data
                        string reason = string.Format("There appears to be duplicated samples");
                        // Duplicates are reported once at the first sample time, without locating
                        // which rows repeat.
                        MeterAnnotation annotation = new MeterAnnotation(firstSampleTime, AnnotationTypes.RepeatedData);
                        annotation.Append(reason);
                        rec.MeterNotesList.Add(annotation);
                    }
                }
            }

            return foundMissingData;
        }

        /// <summary>
        /// Reads bin binCount from six consecutive values at binStartIndex + 6 × binCount: RMS X,
        /// Y, Z then peak X, Y, Z, so bin 2 from start 40 uses indices 52 to 57. A row too short
        /// for the bin is caught and the bin is returned with only the fields read so far.
        /// </summary>
        private H2ObaBin InsertDataIntoObaBin(double[] TimeHistory, int binStartIndex, int binCount, HvmRecord rec)
        {
            H2ObaBin bin = new H2ObaBin();

            try
            {
                bin.RmsX = (float)TimeHistory[binStartIndex + (6 * binCount)];
                bin.RmsY = (float)TimeHistory[binStartIndex + (6 * binCount) + 1];
                bin.RmsZ = (float)TimeHistory[binStartIndex + (6 * binCount) + 2];

                bin.PeakX = (float)TimeHistory[binStartIndex + (6 * binCount) + 3];
                bin.PeakY = (float)TimeHistory[binStartIndex + (6 * binCount) + 4];
                bin.PeakZ = (float)TimeHistory[binStartIndex + (6 * binCount) + 5];

                // An RMS X of -1 zeroes both sums; otherwise each sum is the magnitude sqrt(x² +
                // y² + z²) of the stored values, so 3, 4, 0 gives 5 before FromMps2 converts it.
                if (bin.RmsX == -1)
                {
                    bin.RmsSum = 0;
                    bin.PeakSum = 0;
                }
                else
                {
                    bin.RmsSum = (float)Math.Sqrt(Math.Pow(bin.RmsX, 2) + Math.Pow(bin.RmsY, 2) + Math.Pow(bin.RmsZ, 2)).FromMps2(rec);
                    bin.PeakSum = (float)Math.Sqrt(Math.Pow(bin.PeakX, 2) + Math.Pow(bin.PeakY, 2) + Math.Pow(bin.PeakZ, 2)).FromMps2(rec);
                }

                // Components are converted only after the sums used their stored values, so this
                // order must be kept.
                bin.RmsX = bin.RmsX.FromMps2(rec);
                bin.RmsY = bin.RmsY.FromMps2(rec);
                bin.RmsZ = bin.RmsZ.FromMps2(rec);
                bin.PeakX = bin.PeakX.FromMps2(rec);
                bin.PeakY = bin.PeakY.FromMps2(rec);
                bin.PeakZ = bin.PeakZ.FromMps2(rec);
            }
            catch (Exception exception)
            {
                string message = exception.Message;
            }
            return bin;
        }
    }
}
