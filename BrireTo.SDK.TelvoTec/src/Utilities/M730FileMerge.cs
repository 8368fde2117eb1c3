/*
 * Merges two recordings, each parsed from a file, into one new output file. MergeFiles checks the
 * paths, parses both inputs with SpartanTranslator and runs VerifyMergeCompatibility, whose Check
 * methods compare the run times and the measurement settings. When the checks pass, it stores both
 * records, and which one starts earlier, in the class properties. The Merge methods read that
 * shared state to combine overall, band, exceedance, calibration and note data into MergeRecord.
 * The Write methods then append each section after a placeholder manifest, copying raw session
 * log, time history and sound record bytes from the inputs at offsets taken from each translator's
 * FileManifest, and MergeFiles finally rewrites the manifest with the offsets, lengths and CRC it
 * measured.
 */
using BrireTo.SDK.TelvoTec.Base;
using BrireTo.SDK.TelvoTec.Interface;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using BrireTo.SDK.LorvaDex.Interface;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.MetaData;
using BrireTo.SDK.LorvaDex.Services;
using BrireTo.SDK.LorvaDex.Extension;
using System.Runtime;

namespace BrireTo.SDK.TelvoTec.Utilities
{
    /// <summary>
    /// Per-merge state lives in public properties, and the Merge and Write methods read them
    /// instead of taking the records as arguments, so two MergeFiles calls running at once on one
    /// instance would overwrite each other's records, order flag and translators.
    /// </summary>
    public class M730FileMerge : FileMergeBase, IM730FileMerge
    {
        /// <summary>
        /// Set by MergeFiles before any Write method runs; the session log, notes, time history and
        /// sound record writers read FileManifest from these to find where each input's section
        /// starts and how long it is.
        /// </summary>
        public SpartanTranslator? Translate1 { get; set; } = null;
        public SpartanTranslator? Translate2 { get; set; } = null;
        /// <summary>
        /// The first parsed record of input 1; the Merge methods read its data and the raw-copy
        /// writers reopen its FilePath to read section bytes.
        /// </summary>
        public SpartanRecord InRecord1 { get; set; }
        public SpartanRecord InRecord2 { get; set; }
        /// <summary>
        /// Built by MergeFiles from the Merge results; WriteMergedOverallData and
        /// WriteMergedNoteData serialize from it, and its MetaRec is marked as merged only after
        /// the output file has been written.
        /// </summary>
        public SpartanRecord MergeRecord { get; set; }
        /// <summary>
        /// True only when InRecord1 starts strictly earlier than InRecord2; every Merge and Write
        /// method uses it to choose which input supplies start values and which supplies end
        /// values, and in what order concatenated data is written.
        /// </summary>
        public bool In1First { get; set; }

        /// <summary>
        /// Missing inputs and an existing output throw ArgumentException before the try block, so
        /// those reach the caller. Every later failure is reported through the returned JObject,
        /// whose Result is true only on the path that wrote and closed the merged file.
        /// </summary>
        public override async Task<JObject> MergeFiles(string in1, string in2, string mergeFile)
        {
            JObject returnResult = new JObject();

            if (!File.Exists(in1))
            {
                string msg = "Input file does not exist!";
                returnResult["Result"] = false;
                returnResult["Message"] = $"{msg} [{in1}]";

                throw new ArgumentException(msg, nameof(in1));
            }

            if (!File.Exists(in2))
            {
                string msg = "Input file does not exist!";
                returnResult["Result"] = false;
                returnResult["Message"] = $"{msg} [{in2}]";

                throw new ArgumentException(msg, nameof(in2));
            }

            // Together with FileMode.CreateNew below, an existing file is never overwritten; if
            // one appears between this check and the open, CreateNew throws and the catch reports
            // it without deleting it, since outputCreated is still false.
            if (File.Exists(mergeFile))
            {
                string msg = "Output file already exists!";
                returnResult["Result"] = false;
                returnResult["Message"] = $"{msg} [{mergeFile}]";

                throw new ArgumentException(msg, nameof(mergeFile));
            }

            // Marks that this call created the output, so the catch deletes only a partial file
            // made here and never a file that already existed.
            bool outputCreated = false;

            try
            {
                // Try parsing input files
                Translate1 = new SpartanTranslator();
                Translate2 = new SpartanTranslator();

                // Only the first entry of each RecordList is merged; the ?. after the index guards
                // a null element, not an empty list.
                var result1Tup = Translate1.TranslateFileComplete(in1);
                var result2Tup = Translate2.TranslateFileComplete(in2);

                ILDRecord? inRec1 = result1Tup.Item2.RecordList[0]?.Record;
                ILDRecord? inRec2 = result2Tup.Item2.RecordList[0]?.Record;

                // A null or non-SpartanRecord first record on either side skips all merging and
                // writes no file, returning "Unable to parse input files".
                if (inRec1 is SpartanRecord r1 && inRec2 is SpartanRecord r2)
                {
                    InRecord1 = r1;
                    InRecord2 = r2;

                    // Check for compatibility
                    var (result, message) = VerifyMergeCompatibility(r1, r2);

                    // On failure, message is the text built by VerifyMergeCompatibility, one line
                    // per failed check.
                    if (result)
                    {
                        // Verification rejects overlapping runs, and two runs that pass cannot
                        // share a start time, so the strict comparison always separates them here.
                        if (InRecord1.OverallData.startTime < InRecord2.OverallData.startTime)
                        {
                            In1First = true;
                        }
                        else
                        {
                            In1First = false;
                        }

                        // Start building new record
                        MergeRecord = new SpartanRecord(100000)
                        {
                            FilePath = mergeFile,
                            DataFileName = Path.GetFileName(mergeFile),
                            // Copy InRecord1's Settings for now
                            MeasSettings = InRecord1.MeasSettings,
                            SysSettings = InRecord1.SysSettings,
                            DeviceInfo = InRecord1.DeviceInfo,
                            // Update Merged Data
                            OverallData = await MergeOverallData().ConfigureAwait(false),
                            ObaData = await MergeObaData().ConfigureAwait(false),
                            ExcdData = await MergeExceedanceData().ConfigureAwait(false),
                            PreCal = await MergePreCalibrationData().ConfigureAwait(false),
                            PostCal = await MergePostCalibrationData().ConfigureAwait(false),
                            Notes = await MergeNotesData().ConfigureAwait(false)
                        };

                        // Manually update manifest so merged record can be saved
                        var manifest = await CreateManifest().ConfigureAwait(false);
                        // The manifest block length is the size of one entry times the entry
                        // count; for example, 12-byte entries and 5 entries would give 60.
                        manifest.blockHeader.length = Marshal.SizeOf<ManifestEntrySpartan_t>() * SpartanConstants.NumManifestEntries;

                        using (var outStream = new FileStream(mergeFile, FileMode.CreateNew))
                        {
                            // Set right after the file exists, so a failure in any later write
                            // sends the catch to delete the partial output.
                            outputCreated = true;
                            // Write manifest section
                            await WriteManifest(outStream, manifest).ConfigureAwait(false);

                            // Write Data sections & manifest entries
                            manifest.overallManifestEntry.startOffset = (int)outStream.Position;
                            // The first WriteManifest leaves the stream just past the manifest, so
                            // sections start there. Each section records its start position,
                            // writes, then stores length as new position minus start; a writer
                            // that writes nothing yields length 0 with the same startOffset as the
                            // next section. Tags 0 to 4 follow write order, and positions are kept
                            // as int.
                            manifest.overallManifestEntry.tag = 0;
                            // This writer rethrows, so a failure here reaches the catch and
                            // removes the file; the session log, notes, time history and sound
                            // record writers catch and log most of their own exceptions, leaving a
                            // shorter section while the merge still reports success.
                            await WriteMergedOverallData(outStream).ConfigureAwait(false);
                            manifest.overallManifestEntry.length = (int)outStream.Position - manifest.overallManifestEntry.startOffset;

                            manifest.sessionLogManifestEntry.startOffset = (int)outStream.Position;
                            manifest.sessionLogManifestEntry.tag = 1;
                            await WriteMergedSessionLogData(outStream).ConfigureAwait(false);
                            manifest.sessionLogManifestEntry.length = (int)outStream.Position - manifest.sessionLogManifestEntry.startOffset;

                            manifest.notesManifestEntry.startOffset = (int)outStream.Position;
                            manifest.notesManifestEntry.tag = 2;
                            await WriteMergedNoteData(outStream).ConfigureAwait(false);
                            manifest.notesManifestEntry.length = (int)outStream.Position - manifest.notesManifestEntry.startOffset;

                            manifest.timeHistManifestEntry.startOffset = (int)outStream.Position;
                            manifest.timeHistManifestEntry.tag = 3;
                            await WriteMergedTimeHistoryData(outStream).ConfigureAwait(false);
                            manifest.timeHistManifestEntry.length = (int)outStream.Position - manifest.timeHistManifestEntry.startOffset;

                            manifest.soundRecordsManifestEntry.startOffset = (int)outStream.Position;
                            manifest.soundRecordsManifestEntry.tag = 4;
                            await WriteMergedSoundRecords(outStream).ConfigureAwait(false);
                            manifest.soundRecordsManifestEntry.length = (int)outStream.Position - manifest.soundRecordsManifestEntry.startOffset;

                            // Rewrite manifest with updated entries
                            byte[] data = manifest.StructToByteArray(0);
                            // The CRC covers only the entry bytes: it starts after the file header
                            // and block header in the serialized manifest and spans one entry size
                            // per entry. For example, with a 40-byte file header, a 12-byte block
                            // header and five 12-byte entries, it covers bytes 52 to 111. It must
                            // run after all five entries are filled.
                            var size = Marshal.SizeOf(manifest.overallManifestEntry) * SpartanConstants.NumManifestEntries;
                            manifest.blockFooter.crc = Crc.Crc16(0, data,
                                SpartanFileHeaderSize + SpartanBlockHeaderSize, size);
                            // WriteManifest seeks back to offset 0, so this overwrites the
                            // placeholder in place; the struct has the same size, so the sections
                            // written after it keep their offsets.
                            await WriteManifest(outStream, manifest).ConfigureAwait(false);

                            outStream.Close();

                            returnResult["Result"] = true;
                            returnResult["Message"] = $"Files merged successfully";
                        }

                        // Update meta record
                        MergeRecord.MetaRec.IsMerged = true;
                        // These updates change only the in-memory MergeRecord after the file is
                        // closed; they are not written into the merged file.
                        MergeRecord.MetaRec.MergeSources.Add(in1);
                        MergeRecord.MetaRec.MergeSources.Add(in2);
                    }
                    else
                    {
                        returnResult["Result"] = false;
                        returnResult["Message"] = $"{message}";
                    }
                }
                else
                {
                    returnResult["Result"] = false;
                    returnResult["Message"] = $"Unable to parse input files";
                }
            }
            catch (Exception ex)
            {
                // Exceptions end here without rethrowing. The returned object reports the failure,
                // and an output file created by this call is removed.
                ex.ToFullExceptionString();
                // The exception message replaces any earlier Message, so the caller sees the
                // failure text rather than a partial success note.
                returnResult["Result"] = false;
                returnResult["Message"] = ex.Message;

                if (outputCreated)
                {
                    try
                    {
                        // A failed delete is only logged; the result still carries the original
                        // exception message.
                        File.Delete(mergeFile);
                    }
                    catch (Exception deleteEx)
                    {
                        deleteEx.ToFullExceptionString();
                    }
                }
            }

            return returnResult;
        }

        /// <summary>
        /// All seven checks run even after one fails, so the returned text lists every mismatch,
        /// each line ending in Environment.NewLine. If either record is not a SpartanRecord, it
        /// returns false with an empty message. Each check is virtual, so a subclass can loosen or
        /// tighten a single rule without rewriting this method.
        /// </summary>
        public override (bool, string) VerifyMergeCompatibility(ILDRecord record1, ILDRecord record2)
        {
            bool isCompatible = false;
            string errors = string.Empty;
            string NL = Environment.NewLine;

            if (record1 is SpartanRecord rec1 && record2 is SpartanRecord rec2)
            {
                MeasSettingsSpartan_t meas1 = rec1.MeasSettings;
                MeasSettingsSpartan_t meas2 = rec2.MeasSettings;

                // Check for Run Time Overlap
                bool timesAreOk = CheckForOverlap(rec1, rec2);
                if (!timesAreOk)
                {
                    errors += "File run times overlap." + NL;
                }

                // Weighting
                bool weightingIsOk = CheckWeightSettings(meas1, meas2);
                if (!weightingIsOk)
                {
                    errors += "Weight settings mismatch." + NL;
                }

                // OBA Settings
                bool obaSettingsAreOk = CheckObaSettings(meas1, meas2);
                if (!obaSettingsAreOk)
                {
                    errors += "Oba settings mismatch." + NL;
                }

                // Time History Settings
                bool timeHistorySettingsAreOk = CheckTimeHistorySettings(meas1, meas2);
                if (!timeHistorySettingsAreOk)
                {
                    errors += "Time History settings mismatch." + NL;
                }

                // Exceedance Settings
                bool exceedanceSettingsAreOk = CheckExceedanceSettings(meas1, meas2);
                if (!exceedanceSettingsAreOk)
                {
                    errors += "Exceedance settings mismatch." + NL;
                }

                // Sound Recording Settings
                bool soundREcSettingsAreOk = CheckSoundRecordingSettings(meas1, meas2);
                if (!soundREcSettingsAreOk)
                {
                    errors += "Sound Recording settings mismatch." + NL;
                }

                // Virtual Dosimeters
                bool virtDosAreOk = CheckVirtualDosimeterSettings(meas1, meas2);
                if (!virtDosAreOk)
                {
                    errors += "Virtual Dosimeter settings mismatch." + NL;
                }

                isCompatible = timesAreOk && weightingIsOk && obaSettingsAreOk
                    && timeHistorySettingsAreOk && exceedanceSettingsAreOk && soundREcSettingsAreOk && virtDosAreOk;
            }

            return (isCompatible, errors);
        }

        /// <summary>
        /// Returns true when the runs do not overlap: rec1 must start after rec2 stops or stop
        /// before rec2 starts. Touching runs count as overlapping; with rec1 stopping at 100 and
        /// rec2 starting at 100, both comparisons are false, so the merge is rejected.
        /// </summary>
        public virtual bool CheckForOverlap(SpartanRecord rec1, SpartanRecord rec2)
        {
            bool result = rec1.OverallData.startTime > rec2.OverallData.stopTime ||
                   rec1.OverallData.stopTime < rec2.OverallData.startTime;
            return result;
        }

        public virtual bool CheckWeightSettings(MeasSettingsSpartan_t meas1, MeasSettingsSpartan_t meas2)
        {
            // Frequency, time and peak weighting must all be equal; there is no off state that
            // excuses a difference.
            bool result = meas1.FrequencyWeighting == meas2.FrequencyWeighting &&
                          meas1.TimeWeighting == meas2.TimeWeighting &&
                          meas1.PeakWeighting == meas2.PeakWeighting;
            return result;
        }

        public virtual bool CheckObaSettings(MeasSettingsSpartan_t meas1, MeasSettingsSpartan_t meas2)
        {
            // && binds tighter than ||, so this reads as (both off) OR (same enable AND same band
            // weighting); when both have band data off, the weighting may differ.
            bool result = meas1.OBAEnable == PropObaSetting_t.PROP_OFF && meas2.OBAEnable == PropObaSetting_t.PROP_OFF ||
                          (meas1.OBAEnable == meas2.OBAEnable) &&
                          (meas1.OBAFreqWeight == meas2.OBAFreqWeight);
            return result;
        }

        public virtual bool CheckTimeHistorySettings(MeasSettingsSpartan_t meas1, MeasSettingsSpartan_t meas2)
        {
            // Same pattern as the band check: both off passes, otherwise enable, flags and period
            // must all match.
            bool result = meas1.TimeHistoryEnable == PropOnOff_t.PROP_OFF && meas2.TimeHistoryEnable == PropOnOff_t.PROP_OFF ||
                          (meas1.TimeHistoryEnable == meas2.TimeHistoryEnable) &&
                          (meas1.TimeHistoryFlags == meas2.TimeHistoryFlags) &&
                          (meas1.TimeHistoryPeriod == meas2.TimeHistoryPeriod);
            return result;
        }

        public virtual bool CheckExceedanceSettings(MeasSettingsSpartan_t meas1, MeasSettingsSpartan_t meas2)
        {
            // All five exceedance thresholds must match exactly, with no enable switch that lets a
            // difference pass.
            bool result = meas1.SPL1 == meas2.SPL1 &&
                          meas1.SPL2 == meas2.SPL2 &&
                          meas1.Peak1 == meas2.Peak1 &&
                          meas1.Peak2 == meas2.Peak2 &&
                          meas1.Peak3 == meas2.Peak3;
            return result;
        }

        public virtual bool CheckSoundRecordingSettings(MeasSettingsSpartan_t meas1, MeasSettingsSpartan_t meas2)
        {
            // Both off passes; otherwise every recording parameter, including trigger level and
            // trigger source, must be equal.
            bool result = meas1.EventSoundRecEnable == PropOnOff_t.PROP_OFF && meas2.EventSoundRecEnable == PropOnOff_t.PROP_OFF ||
                          (meas1.EventSoundRecEnable == meas2.EventSoundRecEnable) &&
                          (meas1.SoundRecEventPeriod == meas2.SoundRecEventPeriod) &&
                          (meas1.SoundRecPreEventPeriod == meas2.SoundRecPreEventPeriod) &&
                          (meas1.SoundRecMinInterval == meas2.SoundRecMinInterval) &&
                          (meas1.SoundRecTrigLvl == meas2.SoundRecTrigLvl) &&
                          (meas1.SoundRecTrigSrc == meas2.SoundRecTrigSrc);
            return result;
        }

        public virtual bool CheckVirtualDosimeterSettings(MeasSettingsSpartan_t meas1, MeasSettingsSpartan_t meas2)
        {
            // Starts true and is ANDed with each dosimeter's result; the loop condition stops at
            // the first mismatch, so later dosimeters are not read.
            bool result = true;

            for (int i = 0; i < SpartanConstants.NumVirtDos && result; i++)
            {
                int selectionFlag1 = 0;
                int selectionFlag2 = 0;
                ExchangeRateId_t exchRate1 = 0;
                ExchangeRateId_t exchRate2 = 0;
                float thresh1 = 0.0f;
                float thresh2 = 0.0f;
                float criterion1 = 0.0f;
                float criterion2 = 0.0f;

                // Indexes 0, 1 and 2 map to Dos1 to Dos3, and any index of 3 or more reads the
                // Dos4 fields.
                switch (i)
                {
                    case 0:
                        selectionFlag1 = meas1.Dos1ConfigSelect;
                        selectionFlag2 = meas2.Dos1ConfigSelect;
                        exchRate1 = meas1.Dos1ExchangeRate;
                        exchRate2 = meas2.Dos1ExchangeRate;
                        thresh1 = meas1.Dos1ThresholdLevel;
                        thresh2 = meas2.Dos1ThresholdLevel;
                        criterion1 = meas1.Dos1CriterionLevel;
                        criterion2 = meas2.Dos1CriterionLevel;
                        break;
                    case 1:
                        selectionFlag1 = meas1.Dos2ConfigSelect;
                        selectionFlag2 = meas2.Dos2ConfigSelect;
                        exchRate1 = meas1.Dos2ExchangeRate;
                        exchRate2 = meas2.Dos2ExchangeRate;
                        thresh1 = meas1.Dos2ThresholdLevel;
                        thresh2 = meas2.Dos2ThresholdLevel;
                        criterion1 = meas1.Dos2CriterionLevel;
                        criterion2 = meas2.Dos2CriterionLevel;
                        break;
                    case 2:
                        selectionFlag1 = meas1.Dos3ConfigSelect;
                        selectionFlag2 = meas2.Dos3ConfigSelect;
                        exchRate1 = meas1.Dos3ExchangeRate;
                        exchRate2 = meas2.Dos3ExchangeRate;
                        thresh1 = meas1.Dos3ThresholdLevel;
                        thresh2 = meas2.Dos3ThresholdLevel;
                        criterion1 = meas1.Dos3CriterionLevel;
                        criterion2 = meas2.Dos3CriterionLevel;
                        break;
                    default:
                        selectionFlag1 = meas1.Dos4ConfigSelect;
                        selectionFlag2 = meas2.Dos4ConfigSelect;
                        exchRate1 = meas1.Dos4ExchangeRate;
                        exchRate2 = meas2.Dos4ExchangeRate;
                        thresh1 = meas1.Dos4ThresholdLevel;
                        thresh2 = meas2.Dos4ThresholdLevel;
                        criterion1 = meas1.Dos4CriterionLevel;
                        criterion2 = meas2.Dos4CriterionLevel;
                        break;
                }

                // Threshold and criterion are floats compared with ==, so they must be exactly
                // equal, and a NaN level never matches.
                result &= selectionFlag1 == selectionFlag2 &&
                          exchRate1 == exchRate2 &&
                          thresh1 == thresh2 &&
                          criterion1 == criterion2;
            }
            return result;
        }

        public virtual async Task<OverallDataSpartan_t> MergeOverallData()
        {
            // Only the detector and TWA arrays are allocated, sized by NumWeightings and
            // NumVirtDos; the loops below index both inputs with the same bounds, so each input
            // array must hold at least that many entries.
            OverallDataSpartan_t result = new OverallDataSpartan_t()
            {   // Initialize only the OverallDataSpartanv1_t portion
                detectors = new DetectorTs_t[SpartanConstants.NumWeightings],
                twa = new Twa_t[SpartanConstants.NumVirtDos]
            };

            // The earlier record supplies start time and start battery estimate; the later record
            // supplies stop time and stop battery estimate, so the merged span covers both runs
            // and the gap between them.
            if (In1First)
            {
                result.startTime = InRecord1.OverallData.startTime;
                result.startBattRunTimeEst = InRecord1.OverallData.startBattRunTimeEst;
                result.stopTime = InRecord2.OverallData.stopTime;
                result.stopBattRunTimeEst = InRecord2.OverallData.stopBattRunTimeEst;
            }
            else
            {
                result.startTime = InRecord2.OverallData.startTime;
                result.startBattRunTimeEst = InRecord2.OverallData.startBattRunTimeEst;
                result.stopTime = InRecord1.OverallData.stopTime;
                result.stopBattRunTimeEst = InRecord1.OverallData.stopBattRunTimeEst;
            }

            // These can just be their sums
            result.overallBumpCount = InRecord1.OverallData.overallBumpCount + InRecord2.OverallData.overallBumpCount;
            result.overallMotionCount = InRecord1.OverallData.overallMotionCount + InRecord2.OverallData.overallMotionCount;
            result.overallCount = InRecord1.OverallData.overallCount + InRecord2.OverallData.overallCount;
            // Flags are combined with bitwise OR, so a flag set in either input is set in the
            // result.
            result.overallFlags = InRecord1.OverallData.overallFlags | InRecord2.OverallData.overallFlags;
            result.overloadCount = InRecord1.OverallData.overloadCount + InRecord2.OverallData.overloadCount;
            result.overloadDuration = InRecord1.OverallData.overloadDuration + InRecord2.OverallData.overloadDuration;

            // Detectors

            for (int i = 0; i < SpartanConstants.NumWeightings; i++)
            {
                // Each weighting's detector is merged by MergeDetectors, which keeps the larger
                // maximum and smaller minimum with their timestamps.
                result.detectors[i] = await MergeDetectors(InRecord1.OverallData.detectors[i], InRecord2.OverallData.detectors[i]).ConfigureAwait(false);
            }

            // Dose and TWA
            for (int i = 0; i < SpartanConstants.NumVirtDos; i++)
            {
                // The fractional and whole dose parts are added separately; the check below
                // supplies the carry that the wrapped fractional sum loses.
                result.twa[i].dosefract = InRecord1.OverallData.twa[i].dosefract + InRecord2.OverallData.twa[i].dosefract;

                result.twa[i].dose = InRecord1.OverallData.twa[i].dose + InRecord2.OverallData.twa[i].dose;

                // Carry into dose when the dosefract sum overflows
                if (ulong.MaxValue - InRecord1.OverallData.twa[i].dosefract < InRecord2.OverallData.twa[i].dosefract)
                {
                    // The condition holds exactly when the two fractions add past ulong.MaxValue.
                    // For example, with dosefract values of MaxValue minus 1 and 3, MaxValue minus
                    // the first is 1, which is less than 3, so dose gains 1 while the fractional
                    // part keeps the wrapped remainder.
                    result.twa[i].dose++;
                }

                // TWA
                result.twa[i].count = InRecord1.OverallData.twa[i].count + InRecord2.OverallData.twa[i].count;
                // Level is a count-weighted mean: with level 80 over count 100 and level 90 over
                // count 300, the sum is 8000 plus 27000 = 35000, and dividing by 400 gives 87.5.
                var twaTemp = (double)InRecord1.OverallData.twa[i].level * InRecord1.OverallData.twa[i].count; // Cast floats to double to increase precision
                twaTemp += (double)InRecord2.OverallData.twa[i].level * InRecord2.OverallData.twa[i].count;

                result.twa[i].time = InRecord1.OverallData.twa[i].time + InRecord2.OverallData.twa[i].time;
                // If both counts are zero, 0.0 divided by 0 yields NaN, which is stored as the
                // merged level.
                result.twa[i].level = (float)(twaTemp / result.twa[i].count);

                // Replaces the summed time from above, so the stored time always equals the merged
                // count times OverallUpdateTime.
                result.twa[i].time = result.twa[i].count * SpartanConstants.OverallUpdateTime;
            }

            return result;
        }

        /// <summary>
        /// Each of NumObaAllBins bands is merged on its own through MergeDetectors; both inputs'
        /// arrays must hold at least that many bins.
        /// </summary>
        public virtual async Task<ObaData48Bins_t> MergeObaData()
        {
            ObaData48Bins_t result = new ObaData48Bins_t()
            {
                oba = new DetectorTs_t[SpartanConstants.NumObaAllBins]
            };

            // Detectors (should only have one active detector: nominalOctaveFrequency)
            for (int i = 0; i < SpartanConstants.NumObaAllBins; i++)
            {
                result.oba[i] = await MergeDetectors(InRecord1.ObaData.oba[i], InRecord2.ObaData.oba[i]);
            }

            return result;
        }

        public virtual Task<ExcdDataSpartan_t> MergeExceedanceData()
        {
            ExcdDataSpartan_t result = new ExcdDataSpartan_t()
            {
                excd = new ExceedanceDataRecordSpartan_t[SpartanConstants.NumExcd]
            };

            // Exceedances (only first 3 are setup)
            if (InRecord1.ExcdData.excd != null && InRecord2.ExcdData.excd != null)
            {
                // Runs only when both source arrays exist; otherwise the new array is returned as
                // allocated. Counts and durations are plain sums across NumExcd slots.
                for (int i = 0; i < SpartanConstants.NumExcd; i++)
                {
                    result.excd[i].count = InRecord1.ExcdData.excd[i].count + InRecord2.ExcdData.excd[i].count;
                    result.excd[i].duration = InRecord1.ExcdData.excd[i].duration + InRecord2.ExcdData.excd[i].duration;
                }
            }

            return Task.FromResult(result);
        }

        /// <summary>
        /// Pre-calibration comes from whichever record started earlier.
        /// </summary>
        public virtual Task<PrePostCalSpartan_v2_t> MergePreCalibrationData()
        {
            // Awaitable syntax employed here so that this can later be changed to create a merged precal timestamp / battery level
            // if desired. If file1 was known to begin first, then the precal stimestamp and battery level would default to that record.

            return Task.FromResult(In1First ? InRecord1.PreCal : InRecord2.PreCal);
        }

        /// <summary>
        /// Post-calibration comes from whichever record started later, mirroring the
        /// pre-calibration choice.
        /// </summary>
        public virtual Task<PrePostCalSpartan_v2_t> MergePostCalibrationData()
        {
            return Task.FromResult(In1First ? InRecord2.PostCal : InRecord1.PostCal);
        }

        /// <summary>
        /// For each of the fast, slow, impulse and peak detectors, it keeps the larger max and the
        /// smaller min, each with its own timestamp; ties go to det1. The linear level is the sum
        /// of both inputs.
        /// </summary>
        public virtual Task<DetectorTs_t> MergeDetectors(DetectorTs_t det1, DetectorTs_t det2)
        {
            DetectorTs_t mergedDetector = new DetectorTs_t();

            // FAST Max
            if (det1.fast.max >= det2.fast.max)
            {
                mergedDetector.fast.max = det1.fast.max;
                mergedDetector.fast.tmax = det1.fast.tmax;
            }
            else
            {
                mergedDetector.fast.max = det2.fast.max;
                mergedDetector.fast.tmax = det2.fast.tmax;
            }

            // FAST Min
            if (det1.fast.min <= det2.fast.min)
            {
                mergedDetector.fast.min = det1.fast.min;
                mergedDetector.fast.tmin = det1.fast.tmin;
            }
            else
            {
                mergedDetector.fast.min = det2.fast.min;
                mergedDetector.fast.tmin = det2.fast.tmin;
            }

            // SLOW Max
            if (det1.slow.max >= det2.slow.max)
            {
                mergedDetector.slow.max = det1.slow.max;
                mergedDetector.slow.tmax = det1.slow.tmax;
            }
            else
            {
                mergedDetector.slow.max = det2.slow.max;
                mergedDetector.slow.tmax = det2.slow.tmax;
            }

            // SLOW Min
            if (det1.slow.min <= det2.slow.min)
            {
                mergedDetector.slow.min = det1.slow.min;
                mergedDetector.slow.tmin = det1.slow.tmin;
            }
            else
            {
                mergedDetector.slow.min = det2.slow.min;
                mergedDetector.slow.tmin = det2.slow.tmin;
            }

            // IMPULSE Max
            if (det1.impulse.max >= det2.impulse.max)
            {
                mergedDetector.impulse.max = det1.impulse.max;
                mergedDetector.impulse.tmax = det1.impulse.tmax;
            }
            else
            {
                mergedDetector.impulse.max = det2.impulse.max;
                mergedDetector.impulse.tmax = det2.impulse.tmax;
            }

            // IMPULSE Min
            if (det1.impulse.min <= det2.impulse.min)
            {
                mergedDetector.impulse.min = det1.impulse.min;
                mergedDetector.impulse.tmin = det1.impulse.tmin;
            }
            else
            {
                mergedDetector.impulse.min = det2.impulse.min;
                mergedDetector.impulse.tmin = det2.impulse.tmin;
            }

            // PEAK Max
            if (det1.peak.max >= det2.peak.max)
            {
                mergedDetector.peak.max = det1.peak.max;
                mergedDetector.peak.tmax = det1.peak.tmax;
            }
            else
            {
                mergedDetector.peak.max = det2.peak.max;
                mergedDetector.peak.tmax = det2.peak.tmax;
            }

            // PEAK Min
            if (det1.peak.min <= det2.peak.min)
            {
                mergedDetector.peak.min = det1.peak.min;
                mergedDetector.peak.tmin = det1.peak.tmin;
            }
            else
            {
                mergedDetector.peak.min = det2.peak.min;
                mergedDetector.peak.tmin = det2.peak.tmin;
            }

            // LINEAR Avg
            mergedDetector.linear.level = det1.linear.level + det2.linear.level;

            return Task.FromResult(mergedDetector);
        }

        /// <summary>
        /// Notes of the earlier record come first and the later record's follow unchanged; a null
        /// notes list makes Concat throw, which MergeFiles catches.
        /// </summary>
        public virtual Task<IList<string>> MergeNotesData()
        {
            var orderedNotes1 = In1First ? InRecord1.Notes : InRecord2.Notes;
            var orderedNotes2 = In1First ? InRecord2.Notes : InRecord1.Notes;

            IList<string> result = orderedNotes1.Concat(orderedNotes2).ToList();

            return Task.FromResult(result);
        }

        /// <summary>
        /// Builds only the header, block header and footer; the five manifest entries stay at their
        /// defaults until MergeFiles fills in offsets, lengths and tags while writing.
        /// </summary>
        public virtual async Task<ManifestBlockSpartan_t> CreateManifest()
        {
            ManifestBlockSpartan_t manifestBlock = new ManifestBlockSpartan_t();

            FileInfoHeaderSpartan_t header = await CreateFileInfoHeader(BlockTagSpartan.Manifest,
                                                                        SpartanConstants.ManifestVersion,
                                                                        SpartanConstants.ManifestString).ConfigureAwait(false);
            manifestBlock.manifestHeader = header;

            BlockHeaderSpartan_t blockHeader = await CreateBlockHeader(BlockTagSpartan.Manifest,
                                                                       SpartanConstants.ManifestVersion,
                                                                       Marshal.SizeOf<ManifestEntrySpartan_t>() * SpartanConstants.NumManifestEntries).ConfigureAwait(false);
            manifestBlock.blockHeader = blockHeader;

            BlockFooterSpartan_t footer = await CreateBlockFooter(BlockTagSpartan.Manifest).ConfigureAwait(false);
            manifestBlock.blockFooter = footer;

            return manifestBlock;
        }

        /// <summary>
        /// The stored tag is the block tag's integer value plus 730000000; for example, a tag value
        /// of 5 becomes 730000005. Size defaults to 0 and crc is always 0 here.
        /// </summary>
        public virtual Task<FileInfoHeaderSpartan_t> CreateFileInfoHeader(BlockTagSpartan blockTag, int version, string name, int size = 0)
        {
            FileInfoHeaderSpartan_t header = new FileInfoHeaderSpartan_t()
            {
                name = name,
                tag = (int)blockTag + 730000000,
                ver = version,
                size = size,
                crc = 0
            };

            return Task.FromResult(header);
        }

        /// <summary>
        /// The start tag uses the same offset as CreateFileInfoHeader; length defaults to 0 and is
        /// set later by callers that know the payload size.
        /// </summary>
        public virtual Task<BlockHeaderSpartan_t> CreateBlockHeader(BlockTagSpartan blockTag, int version, int length = 0)
        {
            BlockHeaderSpartan_t header = new BlockHeaderSpartan_t()
            {
                starttag = (int)blockTag + 730000000,
                ver = version,
                length = length
            };

            return Task.FromResult(header);
        }

        /// <summary>
        /// Computes a CRC16 seeded with 0 over the first size bytes of data, then builds the footer
        /// through the overload below.
        /// </summary>
        public virtual Task<BlockFooterSpartan_t> CreateBlockFooter(BlockTagSpartan blockTag, byte[] data, int size)
        {
            var crc = Crc.Crc16(0, data, 0, size);
            return CreateBlockFooter(blockTag, crc);
        }

        public virtual Task<BlockFooterSpartan_t> CreateBlockFooter(BlockTagSpartan blockTag, int crc = 0)
        {
            // The end tag subtracts the offset that the header tags add, so a tag value of 3 gives
            // an end tag of -729999997.
            BlockFooterSpartan_t footer = new BlockFooterSpartan_t() { crc = crc, endtag = (int)blockTag - 730000000 };

            return Task.FromResult(footer);
        }

        /// <summary>
        /// Always writes at offset 0, which is what lets MergeFiles write a placeholder first and
        /// overwrite it later. Exceptions are logged and not rethrown, so MergeFiles continues even
        /// when this write fails.
        /// </summary>
        public virtual async Task WriteManifest(FileStream outStream, ManifestBlockSpartan_t manifest)
        {
            byte[] manifestBlock = manifest.StructToByteArray(0);

            try
            {
                outStream.Seek(0, SeekOrigin.Begin);
                await outStream.WriteAsync(manifestBlock, 0, manifestBlock.Length).ConfigureAwait(false);
                await outStream.FlushAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                ex.ToFullExceptionString();
            }
        }

        // 202406.19: Changed final file structure from EnAvg-only to include OverallV7 records
        public virtual async Task WriteMergedOverallData(FileStream outStream)
        {
            try
            {
                // The whole overall section is one struct holding the file header and a header,
                // payload and footer for each block, serialized in a single write. Each block
                // header's length is its payload struct's size, and the file header's size is the
                // whole struct minus the file header itself.
                OverallDataFileSpartanV7_t overallFile = new OverallDataFileSpartanV7_t();

                overallFile.fileHeader = await CreateFileInfoHeader(BlockTagSpartan.Overall, SpartanConstants.M730OverallFileVersion,
                    MergeRecord.DataFileName, Marshal.SizeOf<OverallDataFileSpartanV7_t>() - SpartanFileHeaderSize).ConfigureAwait(false);

                overallFile.deviceInfoHeader = await CreateBlockHeader(BlockTagSpartan.DeviceInfo,
                    SpartanConstants.DeviceInfoVersion1, Marshal.SizeOf<DeviceInfoSpartanV1_t>()).ConfigureAwait(false);

                // Footers start with crc 0; each is filled in below after its payload is assigned.
                overallFile.deviceInfoFooter = await CreateBlockFooter(BlockTagSpartan.DeviceInfo, 0).ConfigureAwait(false);

                overallFile.systemSettingsHeader = await CreateBlockHeader(BlockTagSpartan.SystemSettings,
                    SpartanConstants.SystemSettingsVersion3, Marshal.SizeOf<SysSettingsSpartanV3_t>()).ConfigureAwait(false);

                overallFile.systemSettingsFooter = await CreateBlockFooter(BlockTagSpartan.SystemSettings, 0).ConfigureAwait(false);

                overallFile.measurementSettingsHeader = await CreateBlockHeader(BlockTagSpartan.MeasSettings,
                    SpartanConstants.MeasSettingsVersion2, Marshal.SizeOf<MeasSettingsSpartanV2_t>()).ConfigureAwait(false);

                overallFile.measurementSettingsFooter = await CreateBlockFooter(BlockTagSpartan.MeasSettings, 0).ConfigureAwait(false);

                overallFile.overallDataHeader = await CreateBlockHeader(BlockTagSpartan.Overall,
                    SpartanConstants.OverallDataVersionV1, Marshal.SizeOf<OverallDataSpartanv1_t>()).ConfigureAwait(false);

                overallFile.overallDataFooter = await CreateBlockFooter(BlockTagSpartan.Overall, 0).ConfigureAwait(false);

                overallFile.obaDataHeader = await CreateBlockHeader(BlockTagSpartan.OBA,
                    SpartanConstants.ObaDataVersion1, Marshal.SizeOf<ObaDataSpartan_t>()).ConfigureAwait(false);

                overallFile.obaDataFooter = await CreateBlockFooter(BlockTagSpartan.OBA, 0).ConfigureAwait(false);

                overallFile.excdDataHeader = await CreateBlockHeader(BlockTagSpartan.Excd,
                    SpartanConstants.ExcdDataVersion, Marshal.SizeOf<ExcdDataSpartan_t>()).ConfigureAwait(false);

                overallFile.excdDataFooter = await CreateBlockFooter(BlockTagSpartan.Excd, 0).ConfigureAwait(false);

                overallFile.preCalDataHeader = await CreateBlockHeader(BlockTagSpartan.PreCal,
                    SpartanConstants.PrePostCalVersion, Marshal.SizeOf<PrePostCalSpartan_v2_t>()).ConfigureAwait(false);

                overallFile.preCalDataFooter = await CreateBlockFooter(BlockTagSpartan.PreCal, 0).ConfigureAwait(false);

                overallFile.postCalDataHeader = await CreateBlockHeader(BlockTagSpartan.PostCal,
                    SpartanConstants.PrePostCalVersion, Marshal.SizeOf<PrePostCalSpartan_v2_t>()).ConfigureAwait(false);

                overallFile.postCalDataFooter = await CreateBlockFooter(BlockTagSpartan.PostCal, 0).ConfigureAwait(false);

                // The record's settings are cast to the fixed versions stored in this layout; the
                // ! only suppresses the nullable warning and adds no runtime check.
                overallFile.deviceInfo = (DeviceInfoSpartanV1_t)MergeRecord.DeviceInfo!;
                overallFile.deviceInfoFooter.crc = Crc.Crc16(0, overallFile.deviceInfo.StructToByteArray(0), 0, Marshal.SizeOf(overallFile.deviceInfo));

                overallFile.systemSettings = (SysSettingsSpartanV3_t)MergeRecord.SysSettings!;
                overallFile.systemSettingsFooter.crc = Crc.Crc16(0, overallFile.systemSettings.StructToByteArray(0), 0, Marshal.SizeOf(overallFile.systemSettings));

                // Back out the exchange rate adjustment that may have been done in the M730 firmware to work around a bug that existed
                // prior to app version 6.0.2. For newer files the EnAvgLog data should be unaffected by this operation.

                // NOTE: This is a fall-back procedure utilized in the event that the deferred prefix update could not be utilized.
                await RevertExchangeRateAdjustment(MergeRecord);

                // Read after RevertExchangeRateAdjustment so that the measurement block and its
                // CRC reflect any change it made to MergeRecord.
                overallFile.measurementSettings = (MeasSettingsSpartanV2_t)MergeRecord.MeasSettings;
                overallFile.measurementSettingsFooter.crc = Crc.Crc16(0, overallFile.measurementSettings.StructToByteArray(0), 0, Marshal.SizeOf(overallFile.measurementSettings));

                overallFile.overallData = (OverallDataSpartanv1_t)MergeRecord.OverallData;
                // Each CRC covers exactly the serialized payload struct, using its marshaled size,
                // starting from seed 0.
                overallFile.overallDataFooter.crc = Crc.Crc16(0, overallFile.overallData.StructToByteArray(0), 0, Marshal.SizeOf(overallFile.overallData));

                overallFile.obaData = (ObaDataSpartan_t)MergeRecord.ObaData;
                overallFile.obaDataFooter.crc = Crc.Crc16(0, overallFile.obaData.StructToByteArray(0), 0, Marshal.SizeOf(overallFile.obaData));

                overallFile.excdData = MergeRecord.ExcdData;
                overallFile.excdDataFooter.crc = Crc.Crc16(0, overallFile.excdData.StructToByteArray(0), 0, Marshal.SizeOf(overallFile.excdData));

                overallFile.preCalData = MergeRecord.PreCal;
                overallFile.preCalDataFooter.crc = Crc.Crc16(0, overallFile.preCalData.StructToByteArray(0), 0, Marshal.SizeOf(overallFile.preCalData));

                overallFile.postCalData = MergeRecord.PostCal;
                overallFile.postCalDataFooter.crc = Crc.Crc16(0, overallFile.postCalData.StructToByteArray(0), 0, Marshal.SizeOf(overallFile.postCalData));

                // The serialized bytes follow the struct's field order, so headers, payloads and
                // footers land in the file as laid out in OverallDataFileSpartanV7_t.
                byte[] data = overallFile.StructToByteArray(0);

                await outStream.WriteAsync(data, 0, data.Length).ConfigureAwait(false);
                await outStream.FlushAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                ex.ToFullExceptionString();
                // Rethrows after logging, which sends MergeFiles to its catch, where the partial
                // output is deleted.
                throw;
            }
        }

        public virtual async Task WriteMergedSessionLogData(FileStream outStream)
        {

            // The section is written only when at least one input has a non-empty session log
            // entry; otherwise nothing is written and the manifest records length 0.
            if (Translate1.FileManifest.sessionLogManifestEntry.length > 0 || Translate2.FileManifest.sessionLogManifestEntry.length > 0)
            {
                // Use header & fill in sizes
                FileInfoHeaderSpartan_t header = await CreateFileInfoHeader(BlockTagSpartan.SessionLog,
                                                                        SpartanConstants.SLogVersion, "SLOG").ConfigureAwait(false);
                BlockHeaderSpartan_t blockHeader = await CreateBlockHeader(BlockTagSpartan.SessionLog,
                                                                           SpartanConstants.SLogVersion, 0).ConfigureAwait(false);
                BlockFooterSpartan_t footer = await CreateBlockFooter(BlockTagSpartan.SessionLog).ConfigureAwait(false);
                // Payload size is the manifest length minus file header, block header and footer,
                // clamped at 0. For example, if those three sizes summed to 60, an entry length of
                // 1000 leaves 940 payload bytes.
                int size1 = Math.Max(0, Translate1.FileManifest.sessionLogManifestEntry.length - SpartanFileHeaderSize - SpartanBlockHeaderSize - SpartanBlockFooterSize);
                int size2 = Math.Max(0, Translate2.FileManifest.sessionLogManifestEntry.length - SpartanFileHeaderSize - SpartanBlockHeaderSize - SpartanBlockFooterSize);
                blockHeader.length = size1 + size2; // Blocklength does not include SpartanFileHeaderSize


                byte[] data1 = new byte[size1];
                byte[] data2 = new byte[size2];

                try
                {
                    using (FileStream fs1 = File.OpenRead(InRecord1.FilePath))
                    {
                        // Seeks past the input's file header and block header to the first payload
                        // byte, so only the raw log data is copied, without its old framing.
                        fs1.Seek(Translate1.FileManifest.sessionLogManifestEntry.startOffset + SpartanFileHeaderSize + SpartanBlockHeaderSize, SeekOrigin.Begin);
                        await fs1.ReadAsync(data1, 0, size1).ConfigureAwait(false);
                        fs1.Close();
                    }
                    using (FileStream fs2 = File.OpenRead(InRecord2.FilePath))
                    {
                        fs2.Seek(Translate2.FileManifest.sessionLogManifestEntry.startOffset + SpartanFileHeaderSize + SpartanBlockHeaderSize, SeekOrigin.Begin);
                        await fs2.ReadAsync(data2, 0, size2).ConfigureAwait(false);
                        fs2.Close();
                    }

                    // A new file header and a block header with the combined length are written
                    // before the payload, replacing the two inputs' own headers.
                    await outStream.WriteAsync(header.StructToByteArray(0), 0, SpartanFileHeaderSize).ConfigureAwait(false);

                    await outStream.WriteAsync(blockHeader.StructToByteArray(0), 0, SpartanBlockHeaderSize).ConfigureAwait(false);

                    // Each Crc16 call is seeded with the previous result, so the footer CRC covers
                    // both payloads in written order; swapping the order would give a different
                    // value.
                    ushort crc = 0;

                    if (In1First == true)
                    {
                        await outStream.WriteAsync(data1, 0, size1).ConfigureAwait(false);
                        crc = Crc.Crc16(crc, data1, 0, size1);

                        await outStream.WriteAsync(data2, 0, size2).ConfigureAwait(false);
                        crc = Crc.Crc16(crc, data2, 0, size2);
                    }
                    else
                    {
                        await outStream.WriteAsync(data2, 0, size2).ConfigureAwait(false);
                        crc = Crc.Crc16(crc, data2, 0, size2);

                        await outStream.WriteAsync(data1, 0, size1).ConfigureAwait(false);
                        crc = Crc.Crc16(crc, data1, 0, size1);
                    }

                    // The footer closes the block with the CRC of the combined payload and is
                    // written last.
                    footer.crc = crc;

                    await outStream.WriteAsync(footer.StructToByteArray(0), 0, SpartanBlockFooterSize).ConfigureAwait(false);
                    await outStream.FlushAsync().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    ex.ToFullExceptionString();
                }
            }
        }

        public virtual async Task WriteMergedNoteData(FileStream outStream)
        {

            // As with the session log, the section is written only when either input had notes,
            // but the content comes from MergeRecord.Notes, not from the input bytes.
            if (Translate1.FileManifest.notesManifestEntry.length > 0 || Translate2.FileManifest.notesManifestEntry.length > 0)
            {
                try
                {
                    FileInfoHeaderSpartan_t header = await CreateFileInfoHeader(BlockTagSpartan.Notes,
                                                                            SpartanConstants.NotesVersion, "NOTE");
                    await outStream.WriteAsync(header.StructToByteArray(0), 0, SpartanFileHeaderSize).ConfigureAwait(false);

                    // Every note gets its own block, each with a header, the payload and a footer,
                    // all following a single file header.
                    foreach (var note in MergeRecord.Notes)
                    {
                        BlockHeaderSpartan_t blockHeader = await CreateBlockHeader(BlockTagSpartan.Notes,
                                                                                   SpartanConstants.NotesVersion).ConfigureAwait(false);
                        BlockFooterSpartan_t footer = await CreateBlockFooter(BlockTagSpartan.Notes).ConfigureAwait(false);

                        // Length is the UTF-8 byte count, not the character count; for example,
                        // "café" has 4 characters but takes 5 bytes.
                        byte[] data = Encoding.UTF8.GetBytes(note);
                        var size = data.Length;
                        var crc = Crc.Crc16(0, data, 0, size);

                        blockHeader.length = size;
                        footer.crc = crc;

                        await outStream.WriteAsync(blockHeader.StructToByteArray(0), 0, SpartanBlockHeaderSize).ConfigureAwait(false);
                        await outStream.WriteAsync(data, 0, size).ConfigureAwait(false);
                        await outStream.WriteAsync(footer.StructToByteArray(0), 0, SpartanBlockFooterSize).ConfigureAwait(false);
                    }

                    await outStream.FlushAsync().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    ex.ToFullExceptionString();
                }
            }
        }

        /// <summary>
        /// Each input's time history bytes after its own file header are copied unchanged, in
        /// start-time order, under one new file header.
        /// </summary>
        public virtual async Task WriteMergedTimeHistoryData(FileStream outStream)
        {
            if (Translate1.FileManifest.timeHistManifestEntry.length > 0 || Translate2.FileManifest.timeHistManifestEntry.length > 0)
            {
                // File Header
                await WriteTimeHistoryFileHeaderBlock(outStream).ConfigureAwait(false);

                // Excludes only the file header, clamped at 0; everything after it in each input
                // is copied as one block.
                int size1 = Math.Max(0, Translate1.FileManifest.timeHistManifestEntry.length - SpartanFileHeaderSize);
                int size2 = Math.Max(0, Translate2.FileManifest.timeHistManifestEntry.length - SpartanFileHeaderSize);
                // Records are preceded with own 16 byte header & terminator, so can simply combine wholesale
                byte[] data1 = new byte[size1];
                byte[] data2 = new byte[size2];

                try
                {
                    using (FileStream fs1 = File.OpenRead(InRecord1.FilePath))
                    {
                        fs1.Seek(Translate1.FileManifest.timeHistManifestEntry.startOffset + SpartanFileHeaderSize, SeekOrigin.Begin);
                        await fs1.ReadAsync(data1, 0, size1).ConfigureAwait(false);
                        fs1.Close();
                    }
                    using (FileStream fs2 = File.OpenRead(InRecord2.FilePath))
                    {
                        fs2.Seek(Translate2.FileManifest.timeHistManifestEntry.startOffset + SpartanFileHeaderSize, SeekOrigin.Begin);
                        await fs2.ReadAsync(data2, 0, size2).ConfigureAwait(false);
                        fs2.Close();
                    }

                    // Earlier run first, so the merged records stay in time order.
                    if (In1First == true)
                    {
                        await outStream.WriteAsync(data1, 0, size1).ConfigureAwait(false);
                        await outStream.WriteAsync(data2, 0, size2).ConfigureAwait(false);
                    }
                    else
                    {
                        await outStream.WriteAsync(data2, 0, size2).ConfigureAwait(false);
                        await outStream.WriteAsync(data1, 0, size1).ConfigureAwait(false);
                    }

                    await outStream.FlushAsync().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    ex.ToFullExceptionString();
                }
            }
        }

        /// <summary>
        /// Called before the try block in WriteMergedTimeHistoryData, so an exception here is not
        /// caught there and reaches MergeFiles, which deletes the output.
        /// </summary>
        public virtual async Task WriteTimeHistoryFileHeaderBlock(FileStream outStream)
        {
            FileInfoHeaderSpartan_t header = await CreateFileInfoHeader(BlockTagSpartan.TimeHist, SpartanConstants.THVersion, "TIMEHIST");

            await outStream.WriteAsync(header.StructToByteArray(0), 0, SpartanFileHeaderSize).ConfigureAwait(false);
        }

        /// <summary>
        /// Unlike the other raw sections, no new header is written: each input's whole entry, from
        /// startOffset for its full length, is copied as-is, and the sizes are not clamped.
        /// </summary>
        public virtual async Task WriteMergedSoundRecords(FileStream outStream)
        {

            if (Translate1.FileManifest.soundRecordsManifestEntry.length > 0 || Translate2.FileManifest.soundRecordsManifestEntry.length > 0)
            {
                // Records are preceded with own 16 byte header & terminator, so can simply combine wholesale
                int size1 = Translate1.FileManifest.soundRecordsManifestEntry.length;
                int size2 = Translate2.FileManifest.soundRecordsManifestEntry.length;
                byte[] data1 = new byte[size1];
                byte[] data2 = new byte[size2];

                try
                {
                    using (FileStream fs1 = File.OpenRead(InRecord1.FilePath))
                    {
                        // Seeks to the entry's own start, so any framing at the beginning of the
                        // input section is copied along with the records.
                        fs1.Seek(Translate1.FileManifest.soundRecordsManifestEntry.startOffset, SeekOrigin.Begin);
                        await fs1.ReadAsync(data1, 0, size1).ConfigureAwait(false);
                        fs1.Close();
                    }
                    using (FileStream fs2 = File.OpenRead(InRecord2.FilePath))
                    {
                        fs2.Seek(Translate2.FileManifest.soundRecordsManifestEntry.startOffset, SeekOrigin.Begin);
                        await fs2.ReadAsync(data2, 0, size2).ConfigureAwait(false);
                        fs2.Close();
                    }

                    // Earlier run's sound records are written first so the combined records stay
                    // in time order.
                    if (In1First == true)
                    {
                        await outStream.WriteAsync(data1, 0, size1).ConfigureAwait(false);
                        await outStream.WriteAsync(data2, 0, size2).ConfigureAwait(false);
                    }
                    else
                    {
                        await outStream.WriteAsync(data2, 0, size2).ConfigureAwait(false);
                        await outStream.WriteAsync(data1, 0, size1).ConfigureAwait(false);
                    }

                    await outStream.FlushAsync().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    ex.ToFullExceptionString();
                }
            }
        }
    }
}
