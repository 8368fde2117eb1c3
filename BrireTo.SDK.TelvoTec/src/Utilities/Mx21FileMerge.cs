/*
 * Merges two Mx21 measurement files into one new output file. MergeFiles checks the paths and
 * translates both inputs. It keeps each file's first record in InRecord1 and InRecord2 and
 * compares their start times to set In1First, which the Merge methods here read to decide which
 * file's data counts as earlier. The merged sections are gathered into MergeRecord, and the Write
 * methods then serialize MergeRecord section by section, with every block framed by a header and a
 * CRC16 footer. The manifest is written first and written again once each section's start offset
 * and length are known from the stream position.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Services;
using BrireTo.SDK.MimeMex;
using BrireTo.SDK.TelvoTec.Base;
using BrireTo.SDK.TelvoTec.Interface;

namespace BrireTo.SDK.TelvoTec.Utilities
{
    /// <summary>
    /// Mx21 File Merge implementation.
    /// </summary>
    public partial class Mx21FileMerge : M730FileMerge, IMx21FileMerge
    {
        /// <summary>
        /// Merge the two provided files and write then to the specified output file.
        /// </summary>
        /// <param name="in1">Full path to file 1.</param>
        /// <param name="in2">Full path to file 2.</param>
        /// <param name="mergeFile">Full path to the new output file.</param>
        /// <returns>Returns true if successful, false if not and an error message.</returns>
        /// <exception cref="ArgumentException">Thrown if any of the file names do not exist.</exception>
        public override async Task<JObject> MergeFiles(string in1, string in2, string mergeFile)
        {
            // jResult carries the Result flag and Message text and is returned on every path that
            // does not throw.
            JObject jResult = new JObject();

            string message;
            // Missing inputs and an existing output file throw ArgumentException before the try
            // block is entered, so the caller receives the exception instead of jResult for these
            // three cases.
            if (!File.Exists(in1))
            {
                message = "Input file does not exist!";
                jResult["Result"] = false;
                jResult["Message"] = message + " [" + in1 + "]";
                throw new ArgumentException(message, nameof(in1));
            }

            if (!File.Exists(in2))
            {
                message = "Input file does not exist!";
                jResult["Result"] = false;
                jResult["Message"] = message + " [" + in2 + "]";
                throw new ArgumentException(message, nameof(in2));
            }
            
            // Refusing an existing output matches the FileMode.CreateNew used below, which also
            // fails when the file already exists.
            if (File.Exists(mergeFile))
            {
                message = "Output file already exists!";
                jResult["Result"] = false;
                jResult["Message"] = message + " [" + mergeFile + "]";
                throw new ArgumentException(message, nameof(mergeFile));
            }

            // Any exception thrown from here on is caught below and returned as Result false, with
            // the exception text as Message. This covers translation, merging, writing, and an
            // output file that appears between the check above and the open.
            try
            {
                // The translators are kept in fields rather than locals because
                // WriteMergedMeasHistRecords later reads their FileManifest to decide whether
                // there is any measurement history to write.
                Translate1 = new SpartanTranslator();
                Translate2 = new SpartanTranslator();

                // Both inputs are fully translated before anything is compared. Only the first
                // record of each translation is used below.
                var result1 = Translate1.TranslateFileComplete(in1, SpartanFileBlock.All, 0, 1);
                var result2 = Translate2.TranslateFileComplete(in2, SpartanFileBlock.All, 0, 1);

                // Check for certain values to insure the two files are not too different to merge.
                ILDRecord ilRecord1 = result1.Item2.RecordList[0].Record;
                ILDRecord ilRecord2 = result2.Item2.RecordList[0].Record;

                // The as casts give null for a record of any other type, which sends control to
                // the else branch with a fixed message instead of throwing.
                SpartanRecord record1 = ilRecord1 as SpartanRecord;
                SpartanRecord record2 = ilRecord2 as SpartanRecord;

                if (record1 != null && record2 != null)
                {
                    // InRecord1 and InRecord2 are shared state read by every Merge method in this
                    // class. They must be set before any of those methods runs.
                    InRecord1 = record1;
                    InRecord2 = record2;

                    // Path.GetFileName keeps only the last path part, so a path ending in "a.dat"
                    // stores "a.dat". MergeDeviceDesc falls back to this name when a record has no
                    // description.
                    InRecord1.LocalDataFileName = Path.GetFileName(in1);
                    InRecord2.LocalDataFileName = Path.GetFileName(in2);

                    (bool status, string msg) = VerifyMergeCompatibility(record1, record2);
                    // When a check fails, nothing is merged and no output file is created. The
                    // message from VerifyMergeCompatibility is returned instead.
                    if (status)
                    {
                        // The comparison is strict, so equal start times give false and file 2 is
                        // treated as the earlier one. For example, start times 400 and 500 give
                        // true, while 500 and 500 give false.
                        In1First = InRecord1.OverallData.startTime < InRecord2.OverallData.startTime;

                        // This allows a very large dat file to be created.
                        SpartanRecord mergeRecord = new SpartanRecord(100000)
                        {
                            FilePath = mergeFile,
                            DataFileName = Path.GetFileName(mergeFile),
                            MeasSettings = InRecord1.MeasSettings,
                            SysSettings = InRecord1.SysSettings,
                            DeviceInfo = InRecord1.DeviceInfo,
                        };

                        // Save off the translated values for faster access.
                        mergeRecord.OverallData = await MergeOverallData().ConfigureAwait(false);
                        // The section merges run one after another, and each reads In1First and
                        // InRecord1 or InRecord2. Measurement settings, system settings and device
                        // info in the initializer above always come from file 1, whichever file is
                        // earlier.
                        mergeRecord.ObaData = await MergeObaData().ConfigureAwait(false);
                        mergeRecord.ExcdData = await MergeExceedanceData().ConfigureAwait(false);
                        mergeRecord.LnData = await MergeLnData().ConfigureAwait(false);
                        mergeRecord.DailyNoise = await MergeDailyNoiseData().ConfigureAwait(false);
                        mergeRecord.ProfileData = await MergeProfileData().ConfigureAwait(false);
                        mergeRecord.RangeData = await MergeRangeData().ConfigureAwait(false);
                        mergeRecord.PreCal = await MergePreCalibrationData().ConfigureAwait(false);
                        mergeRecord.DeviceDesc = await MergeDeviceDesc().ConfigureAwait(false);
                        mergeRecord.PostCal = await MergePostCalibrationData().ConfigureAwait(false);
                        mergeRecord.Intervals = await MergeMeasHistRecords().ConfigureAwait(false);
                        // MergeRecord must be assigned before the write calls below, because those
                        // methods read every section from this field rather than from the local
                        // variable.
                        MergeRecord = mergeRecord;

                        // The manifest returned here has its entries filled in below as each
                        // section is written. Its block header length is then set to one entry
                        // size per Mx21 manifest section.
                        var manifest = await CreateManifest();
                        // Based on the sections used by the Mx21 manifest.
                        manifest.blockHeader.length = Marshal.SizeOf<ManifestEntrySpartan_t>() * SpartanConstants.Mx21ManifestSections.Length;

                        // Write the merged data to the output file.
                        using (var outStream = new FileStream(mergeFile, FileMode.CreateNew))
                        {
                            // Write the manifest now; it's rewritten at the end once the offsets are known.
                            await WriteManifest(outStream, manifest);

                            // Don't need to check since there will be Overall data.
                            manifest.overallManifestEntry.startOffset = (int)outStream.Position;
                            // Each entry's startOffset is the stream position before its section,
                            // and its length is the position after minus that start. For example,
                            // a section starting at 200 that leaves the position at 1400 gets
                            // length 1200. Positions are cast from long to int. Tags are fixed
                            // numbers per entry; this method never sets tag 4 or 5.
                            manifest.overallManifestEntry.tag = 0;
                            await WriteMergedOverallData(outStream).ConfigureAwait(false);
                            manifest.overallManifestEntry.length = (int)outStream.Position - manifest.overallManifestEntry.startOffset;

                            // Sections are written back to back in a fixed order, so each
                            // startOffset equals the previous entry's startOffset plus its length.
                            manifest.sessionLogManifestEntry.startOffset = (int)outStream.Position;
                            manifest.sessionLogManifestEntry.tag = 1;
                            await WriteMergedSessionLogData(outStream).ConfigureAwait(false);
                            manifest.sessionLogManifestEntry.length = (int)outStream.Position - manifest.sessionLogManifestEntry.startOffset;

                            // Same offset and length bookkeeping as for the sections above, this
                            // time for the notes section.
                            manifest.notesManifestEntry.startOffset = (int)outStream.Position;
                            manifest.notesManifestEntry.tag = 2;
                            await WriteMergedNoteData(outStream).ConfigureAwait(false);
                            manifest.notesManifestEntry.length = (int)outStream.Position - manifest.notesManifestEntry.startOffset;

                            // Time history comes after notes. Its entry is measured the same way
                            // from the stream position before and after the write.
                            manifest.timeHistManifestEntry.startOffset = (int)outStream.Position;
                            manifest.timeHistManifestEntry.tag = 3;
                            await WriteMergedTimeHistoryData(outStream).ConfigureAwait(false);
                            manifest.timeHistManifestEntry.length = (int)outStream.Position - manifest.timeHistManifestEntry.startOffset;

                            // If neither input had measurement history, WriteMergedMeasHistRecords
                            // writes nothing. This entry then gets length 0, with a startOffset
                            // equal to the end of the file.
                            manifest.measHistManifestEntry.startOffset = (int)outStream.Position;
                            manifest.measHistManifestEntry.tag = 6;
                            await WriteMergedMeasHistRecords(outStream).ConfigureAwait(false);
                            manifest.measHistManifestEntry.length = (int)outStream.Position - manifest.measHistManifestEntry.startOffset;

                            // Now update the manifest again.
                            var manifestBytes = TaldeFen.StructToByteArray(manifest);
                            // The CRC16, seeded with 0, covers only the manifest entries. It
                            // starts past the file header and block header and spans the same byte
                            // count set in blockHeader.length. manifestBytes is serialized after
                            // all offsets, tags and lengths are final.
                            manifest.blockFooter.crc = Crc.Crc16(0, manifestBytes, SpartanFileHeaderSize + SpartanBlockHeaderSize, Marshal.SizeOf<ManifestEntrySpartan_t>() * SpartanConstants.Mx21ManifestSections.Length);
                            // This second write stores the manifest with its final offsets,
                            // lengths and CRC.
                            await WriteManifest(outStream, manifest).ConfigureAwait(false);

                            outStream.Close();
                            // Result becomes true only after every section and the final manifest
                            // have been written.
                            jResult["Result"] = true;
                            jResult["Message"] = "Files merged successfully";
                        }
                    }
                    else
                    {
                        // This message lists the failed Mx21 checks, one per line. It is empty
                        // when the base compatibility check failed, because that message is not
                        // passed on.
                        jResult["Result"] = false;
                        jResult["Message"] = msg ?? "";
                    }
                }
                else
                {
                    jResult["Result"] = false;
                    jResult["Message"] = "One or both input files were not of type SpartanRecord";
                }
            }
            catch (Exception e)
            {
                // The exception text becomes Message. The ?? keeps Message a string even if the
                // extension returns null.
                string exMsg = e.ToFullExceptionString();
                jResult["Result"] = false;
                jResult["Message"] = exMsg ?? "";
            }

            return jResult;
        }

        /// <summary>
        /// Compare two files to insure they are compatible for merging.
        /// </summary>
        /// <param name="record1">Record for intput file 1.</param>
        /// <param name="record2">Record for input file 2.</param>
        /// <returns>Tuple[bool, string] that returns a true response and empty string of compatible.</returns>
        public override (bool, string) VerifyMergeCompatibility(ILDRecord record1, ILDRecord record2)
        {
            // ret starts false, so a non-Spartan input or a failed base check returns (false, "")
            // with no message.
            bool ret = false;
            string msg = string.Empty;
            string crlf = Environment.NewLine;

            SpartanRecord record1Sp = record1 as SpartanRecord;
            SpartanRecord record2Sp = record2 as SpartanRecord;

            if (record1Sp != null && record2Sp != null)
            {
                MeasSettingsSpartan_t meas1 = record1Sp.MeasSettings;
                MeasSettingsSpartan_t meas2 = record2Sp.MeasSettings;

                // The base compatibility checks run first. The Mx21-specific checks below run only
                // when the base checks pass.
                var status = base.VerifyMergeCompatibility(record1Sp, record2Sp);
                if (status.Item1)
                {
                    // Every check runs even after an earlier one fails, so msg ends up listing
                    // each mismatch, each followed by Environment.NewLine.
                    bool lnGood = CheckLnData(meas1, meas2);
                    if (!lnGood)
                    {
                        msg += "LN data mismatch." + crlf;
                    }

                    bool dailyNoiseGood = CheckDailyData(meas1, meas2);
                    if (!dailyNoiseGood)
                    {
                        msg += "Daily Noise data mismatch." + crlf;
                    }

                    bool profileDataGood = CheckProfileData(meas1, meas2);
                    if (!profileDataGood)
                    {
                        msg += "Profile data mismatch." + crlf;
                    }

                    bool rangeDataGood = CheckRangeData(meas1, meas2);
                    if (!rangeDataGood)
                    {
                        msg += "Range data mismatch." + crlf;
                    }

                    bool deviceDescGood = CheckDeviceDescription(meas1, meas2);
                    if (!deviceDescGood)
                    {
                        msg += "Device description mismatch." + crlf;
                    }

                    // The five checks above return true for any input as written here, so with
                    // these bodies only the measurement history check can make the result false.
                    bool measHistGood = CheckMeasurementHistorySettings(meas1, meas2);
                    if (!measHistGood)
                    {
                        msg += "Measurement History settings mismatch." + crlf;
                    }

                    // ret is true only when all six checks pass, and msg is then empty.
                    ret = lnGood && dailyNoiseGood && profileDataGood && rangeDataGood && deviceDescGood && measHistGood;
                }
            }

            return (ret, msg);
        }

        /// <summary>
        /// Check if the Sound Recording settings are the same.
        /// Mx21 has NO sound recording so always return true.
        /// </summary>
        /// <param name="meas1"></param>
        /// <param name="meas2"></param>
        /// <returns>Always true since no sound recording and Mx21.</returns>
        public override bool CheckSoundRecordingSettings(MeasSettingsSpartan_t meas1, MeasSettingsSpartan_t meas2)
        {
            // Any pair of settings is accepted, so sound recording settings never block an Mx21
            // merge.
            return true;
        }

        /// <summary>
        /// Check if the LN settings are the same.
        /// </summary>
        /// <param name="meas1"></param>
        /// <param name="meas2"></param>
        /// <returns>Always true.</returns>
        public bool CheckLnData(MeasSettingsSpartan_t meas1, MeasSettingsSpartan_t meas2)
        {
            // Both arguments are ignored, so Ln settings never cause a mismatch.
            return true;
        }

        /// <summary>
        /// Check if the Daily settings are the same.
        /// </summary>
        /// <param name="meas1"></param>
        /// <param name="meas2"></param>
        /// <returns>Always true.</returns>
        public bool CheckDailyData(MeasSettingsSpartan_t meas1, MeasSettingsSpartan_t meas2)
        {
            // Both arguments are ignored, so daily noise settings never cause a mismatch.
            return true;
        }

        /// <summary>
        /// Check if the Profile data is the same.
        /// </summary>
        /// <param name="meas1"></param>
        /// <param name="meas2"></param>
        /// <returns>Always true.</returns>
        public bool CheckProfileData(MeasSettingsSpartan_t meas1, MeasSettingsSpartan_t meas2)
        {
            // Both arguments are ignored, so profile settings never cause a mismatch.
            return true;
        }

        /// <summary>
        /// Check if the range data is the same.
        /// </summary>
        /// <param name="meas1"></param>
        /// <param name="meas2"></param>
        /// <returns>Always true.</returns>
        public bool CheckRangeData(MeasSettingsSpartan_t meas1, MeasSettingsSpartan_t meas2)
        {
            // Both arguments are ignored, so range settings never cause a mismatch.
            return true;
        }

        /// <summary>
        /// Check if the device descriptions are the same.
        /// </summary>
        /// <param name="meas1"></param>
        /// <param name="meas2"></param>
        /// <returns>Always true.</returns>
        public bool CheckDeviceDescription(MeasSettingsSpartan_t meas1, MeasSettingsSpartan_t meas2)
        {
            // Both arguments are ignored, so device descriptions never cause a mismatch. The
            // merged description is built by MergeDeviceDesc instead.
            return true;
        }

        /// <summary>
        /// Check if the NSS measurement history settings are the same.
        /// </summary>
        /// <param name="meas1"></param>
        /// <param name="meas2"></param>
        /// <returns>True if both are disabled or both have the same enable and interval settings.</returns>
        public virtual bool CheckMeasurementHistorySettings(MeasSettingsSpartan_t meas1, MeasSettingsSpartan_t meas2)
        {
            // && binds tighter than ||, so this reads as "both disabled" or "same enable value and
            // same interval". Enable 0/0 with intervals 60/30 gives true, and 1/1 with 60/60 gives
            // true. 1/1 with 60/30 gives false, and 0/1 gives false because the enables differ.
            // Subclasses can override this rule.
            return meas1.MeasHistEnable == 0 && meas2.MeasHistEnable == 0 ||
                   meas1.MeasHistEnable == meas2.MeasHistEnable &&
                   meas1.MeasHistInterval == meas2.MeasHistInterval;
        }

        /// <summary>
        /// Merge the LN data from both records.
        /// </summary>
        /// <returns>The LN data of the earlier record.</returns>
        public Task<LnDataSpartan_t> MergeLnData()
        {
            // The data is not combined: the earlier record's Ln data is taken whole and the later
            // one's is dropped. Task.FromResult returns an already completed task.
            var ret = In1First ? InRecord1.LnData : InRecord2.LnData;
            return Task.FromResult(ret);
        }

        /// <summary>
        /// Merge the daily noise data from both records.
        /// </summary>
        /// <returns>The daily noise data of the earlier record.</returns>
        public Task<DailyNoise_t> MergeDailyNoiseData()
        {
            // Uses the same earlier-record rule as MergeLnData: the later file's daily noise data
            // is not used.
            var ret = In1First ? InRecord1.DailyNoise : InRecord2.DailyNoise;
            return Task.FromResult(ret);
        }

        /// <summary>
        /// Merge the Profile data from both records.
        /// </summary>
        /// <returns>The Profile data of the earlier record.</returns>
        public Task<float[]> MergeProfileData()
        {
            // The earlier record's array is returned as it is. Its Length later sets the profile
            // block size at four bytes per float, so 10 floats give 40 bytes.
            var ret = In1First ? InRecord1.ProfileData : InRecord2.ProfileData;
            return Task.FromResult(ret);
        }
        
        /// <summary>
        /// Merge the Range data from both records.
        /// </summary>
        /// <returns>The Range data of the earlier record.</returns>
        public Task<byte[]> MergeRangeData()
        {
            // Range data stays as raw bytes here. Its byte count becomes the range block length
            // when the data is written.
            var ret = In1First ? InRecord1.RangeData : InRecord2.RangeData;
            return Task.FromResult(ret);
        }

        /// <summary>
        /// Merge the Device Desc data from both records.
        /// </summary>
        /// <returns>The combined device description.</returns>
        public Task<string> MergeDeviceDesc()
        {
            // Use the Local Data File Name when the description is empty.
            var rec1 = (In1First ? InRecord1 : InRecord2);
            // rec1 is the earlier record and rec2 the later one, so the earlier file's description
            // comes first in the result.
            var rec2 = (In1First ? InRecord2 : InRecord1);

            // A null or empty DeviceDesc falls back to the bare file name set in MergeFiles. For
            // example, an empty earlier description from "a.dat" and a later "North" give "a.dat
            // merged with North".
            string desc1 = string.IsNullOrEmpty(rec1.DeviceDesc) ? rec1.LocalDataFileName : rec1.DeviceDesc;
            string desc2 = string.IsNullOrEmpty(rec2.DeviceDesc) ? rec2.LocalDataFileName : rec2.DeviceDesc;
            string ret = desc1 + " merged with " + desc2;

            return Task.FromResult(ret);
        }

        /// <summary>
        /// Merge the Measurement History Records to the single merged record.
        /// The records of the earlier file come first, followed by those of the later file.
        /// </summary>
        /// <returns>The combined Measurement History Records.</returns>
        public Task<IList<SpartanInterval>> MergeMeasHistRecords()
        {
            // The earlier file's intervals come first, followed by the later file's, with no
            // sorting or removal of duplicates, so lists of 3 and 5 give 8 intervals. Concat
            // throws if either list is null.
            var rec1 = In1First ? InRecord1.Intervals : InRecord2.Intervals;
            var rec2 = In1First ? InRecord2.Intervals : InRecord1.Intervals;

            List<SpartanInterval> ret = rec1.Concat(rec2).ToList();

            // ToList builds a new list, so adding to or removing from the merged list leaves both
            // inputs' Intervals lists unchanged.
            return Task.FromResult((IList<SpartanInterval>)ret);
        }

        /// <summary>
        /// Write the merged data back out by Overall data file sections for Mx21 files.
        /// </summary>
        /// <param name="outStream">File stream to write to, it's open before and after.</param>
        /// <returns>No return.</returns>
        public override async Task WriteMergedOverallData(FileStream outStream)
        {
            // Exceptions are rethrown below, so MergeFiles' catch reports any write failure as
            // Result false.
            try
            {
                // The mirror struct lays out everything from the file header through the pre-cal
                // footer so it can be serialized in one write. The device description and post-cal
                // blocks follow separately, because the description's length depends on its text.
                // The fileHeader length is the size of OverallDataFileSpartan_t minus the file
                // header size.
                OverallDataFileSpartanMirror_t overallFile = new OverallDataFileSpartanMirror_t
                {
                    fileHeader = await CreateFileInfoHeader(BlockTagSpartan.Overall, SpartanConstants.Mx21OverallFileVersion, MergeRecord.DataFileName, 
                        Marshal.SizeOf<OverallDataFileSpartan_t>() - FileMergeBase.SpartanFileHeaderSize).ConfigureAwait(false),
                    deviceInfoHeader = await CreateBlockHeader(BlockTagSpartan.DeviceInfo, 
                        SpartanConstants.DeviceInfoVersion, Marshal.SizeOf<DeviceInfoSpartan_t>()).ConfigureAwait(false),
                    deviceInfoFooter = await CreateBlockFooter(BlockTagSpartan.DeviceInfo).ConfigureAwait(false),
                    systemSettingsHeader = await CreateBlockHeader(BlockTagSpartan.SystemSettings, 
                        SpartanConstants.SystemSettingsVersion, Marshal.SizeOf<SysSettingsSpartan_t>()).ConfigureAwait(false),
                    systemSettingsFooter = await CreateBlockFooter(BlockTagSpartan.SystemSettings).ConfigureAwait(false),
                    measurementSettingsHeader = await CreateBlockHeader(BlockTagSpartan.MeasSettings, 
                        SpartanConstants.MeasSettingsVersion, Marshal.SizeOf<MeasSettingsSpartan_t>()).ConfigureAwait(false),
                    measurementSettingsFooter = await CreateBlockFooter(BlockTagSpartan.MeasSettings).ConfigureAwait(false),
                    overallDataHeader = await CreateBlockHeader(BlockTagSpartan.Overall, 
                        SpartanConstants.OverallDataVersion, Marshal.SizeOf<OverallDataSpartan_t>()).ConfigureAwait(false),
                    overallDataFooter = await CreateBlockFooter(BlockTagSpartan.Overall).ConfigureAwait(false),
                    obaDataHeader = await CreateBlockHeader(BlockTagSpartan.OBA, 
                        SpartanConstants.ObaDataVersion, Marshal.SizeOf<ObaData48Bins_t>()).ConfigureAwait(false),
                    obaDataFooter = await CreateBlockFooter(BlockTagSpartan.OBA).ConfigureAwait(false),
                    excdDataHeader = await CreateBlockHeader(BlockTagSpartan.Excd, 
                        SpartanConstants.ExcdDataVersion, Marshal.SizeOf<ExcdDataSpartan_t>()).ConfigureAwait(false),
                    excdDataFooter = await CreateBlockFooter(BlockTagSpartan.Excd).ConfigureAwait(false),
                    lnDataHeader = await CreateBlockHeader(BlockTagSpartan.Ln, 
                        SpartanConstants.LnDataVersion, Marshal.SizeOf<LnDataSpartan_t>()).ConfigureAwait(false),
                    lnDataFooter = await CreateBlockFooter(BlockTagSpartan.Ln).ConfigureAwait(false),
                    dailyDataHeader = await CreateBlockHeader(BlockTagSpartan.Daily, 
                        SpartanConstants.DailyDataVersion, Marshal.SizeOf<DailyNoise_t>()).ConfigureAwait(false),
                    dailyDataFooter = await CreateBlockFooter(BlockTagSpartan.Daily).ConfigureAwait(false),
                    profileDataHeader = await CreateBlockHeader(BlockTagSpartan.ProfileData, 
                        SpartanConstants.ProfileDataVersion, MergeRecord.ProfileData.Length * sizeof(float)).ConfigureAwait(false),
                    profileDataFooter = await CreateBlockFooter(BlockTagSpartan.ProfileData).ConfigureAwait(false),
                    rangeDataHeader = await CreateBlockHeader(BlockTagSpartan.RangeData, 
                        SpartanConstants.RangeDataVersion, MergeRecord.RangeData.Length).ConfigureAwait(false),
                    rangeDataFooter = await CreateBlockFooter(BlockTagSpartan.RangeData).ConfigureAwait(false),
                    preCalDataHeader = await CreateBlockHeader(BlockTagSpartan.PreCal, 
                        SpartanConstants.PrePostCalVersion, Marshal.SizeOf<PrePostCalSpartan_v2_t>()).ConfigureAwait(false),
                    preCalDataFooter = await CreateBlockFooter(BlockTagSpartan.PreCal).ConfigureAwait(false),
                };

                // Fill in the device information and its checksum.
                overallFile.deviceInfo = MergeRecord.DeviceInfo;
                // Each footer CRC is a CRC16, seeded with 0, over the serialized payload alone.
                // The block's header and footer are not included in it.
                overallFile.deviceInfoFooter.crc = Crc.Crc16(0, TaldeFen.StructToByteArray(overallFile.deviceInfo), 0, Marshal.SizeOf(overallFile.deviceInfo));

                // Fill in the system settings and its checksum.
                overallFile.systemSettings = MergeRecord.SysSettings;
                overallFile.systemSettingsFooter.crc = Crc.Crc16(0, TaldeFen.StructToByteArray(overallFile.systemSettings), 0, Marshal.SizeOf(overallFile.systemSettings));

                // Revert the exchange rate adjustment before storing the measurement settings.
                await RevertExchangeRateAdjustment(MergeRecord);

                // The exchange rate revert above must run before MeasSettings is read here, so
                // that both the stored block and its CRC carry the reverted values.
                overallFile.measurementSettings = MergeRecord.MeasSettings;
                overallFile.measurementSettingsFooter.crc = Crc.Crc16(0, TaldeFen.StructToByteArray(overallFile.measurementSettings), 0, Marshal.SizeOf(overallFile.measurementSettings));

                // Fill in the overall data and its checksum.
                overallFile.overallData = MergeRecord.OverallData;
                overallFile.overallDataFooter.crc = Crc.Crc16(0, TaldeFen.StructToByteArray(overallFile.overallData), 0, Marshal.SizeOf(overallFile.overallData));

                // Fill in the OBA data and its checksum.
                overallFile.obaData = MergeRecord.ObaData;
                overallFile.obaDataFooter.crc = Crc.Crc16(0, TaldeFen.StructToByteArray(overallFile.obaData), 0, Marshal.SizeOf(overallFile.obaData));

                // Fill in the Exceedance data and its checksum.
                overallFile.excdData = MergeRecord.ExcdData;
                overallFile.excdDataFooter.crc = Crc.Crc16(0, TaldeFen.StructToByteArray(overallFile.excdData), 0, Marshal.SizeOf(overallFile.excdData));

                // Fill in the Ln data and its checksum.
                overallFile.lnData = MergeRecord.LnData;
                overallFile.lnDataFooter.crc = Crc.Crc16(0, TaldeFen.StructToByteArray(overallFile.lnData), 0, Marshal.SizeOf(overallFile.lnData));

                // Fill in the daily data and its checksum.
                overallFile.dailyData = MergeRecord.DailyNoise;
                overallFile.dailyDataFooter.crc = Crc.Crc16(0, TaldeFen.StructToByteArray(overallFile.dailyData), 0, Marshal.SizeOf(overallFile.dailyData));

                // Fill in the profile data and its checksum.
                overallFile.profileData = MergeRecord.ProfileData;
                // The profile floats are copied into a byte buffer for the CRC. For example, 10
                // floats give 40 bytes, which matches the length given in the profile header.
                byte[] data = new byte[MergeRecord.ProfileData.Length * sizeof(float)];
                Buffer.BlockCopy(overallFile.profileData, 0, data, 0, data.Length);
                overallFile.profileDataFooter.crc = Crc.Crc16(0, data, 0, data.Length);

                // Fill in the range data and its checksum.
                data = MergeRecord.RangeData.ToArray();
                // The range bytes are copied into a float array of length/4 elements, so 48 bytes
                // give 12 floats. The CRC is taken over the original bytes.
                overallFile.rangeData = new float[data.Length / sizeof(float)];
                Buffer.BlockCopy(data, 0, overallFile.rangeData, 0, data.Length);
                overallFile.rangeDataFooter.crc = Crc.Crc16(0, data, 0, data.Length);

                // Fill in the pre cal data and its checksum.
                overallFile.preCalData = MergeRecord.PreCal;
                overallFile.preCalDataFooter.crc = Crc.Crc16(0, TaldeFen.StructToByteArray(overallFile.preCalData), 0, Marshal.SizeOf(overallFile.preCalData));

                // Write the complete overall file.
                byte[] fileBytes = TaldeFen.StructToByteArray(overallFile);
                // This single write emits every block from the file header to the pre-cal footer,
                // in the struct's field order.
                await outStream.WriteAsync(fileBytes, 0, fileBytes.Length).ConfigureAwait(false);

                //
                // Write the device description.
                BlockHeaderSpartan_t deviceDescHeader = await CreateBlockHeader(BlockTagSpartan.DeviceDesc, SpartanConstants.DeviceDescVersion, 0).ConfigureAwait(false);
                // The description header is created with length 0 and corrected below once the
                // encoded size is known.
                BlockFooterSpartan_t deviceDescFooter = await CreateBlockFooter(BlockTagSpartan.DeviceDesc).ConfigureAwait(false);

                // The length is counted in UTF-8 bytes, not characters. "a.dat merged with North"
                // is 23 bytes, while non-ASCII characters take two to four bytes each. A null
                // description is encoded as empty.
                byte[] deviceDescDataDev = Encoding.UTF8.GetBytes(MergeRecord.DeviceDesc ?? string.Empty);
                deviceDescHeader.length = deviceDescDataDev.Length;

                byte[] deviceDescHeaderBytes = TaldeFen.StructToByteArray(deviceDescHeader);
                // Only the first SpartanBlockHeaderSize bytes of the serialized header are
                // written, as for every header written in this file.
                await outStream.WriteAsync(deviceDescHeaderBytes, 0, FileMergeBase.SpartanBlockHeaderSize).ConfigureAwait(false);

                // With an empty description, no payload is written and the footer keeps whatever
                // crc CreateBlockFooter gave it.
                if (deviceDescDataDev.Length > 0)
                {
                    var deviceDescDataBytes = deviceDescDataDev;
                    await outStream.WriteAsync(deviceDescDataBytes, 0, deviceDescDataBytes.Length).ConfigureAwait(false);

                    deviceDescFooter.crc = Crc.Crc16(0, deviceDescDataBytes, 0, deviceDescDataBytes.Length);
                }

                var deviceDescFooterBytes = TaldeFen.StructToByteArray(deviceDescFooter);
                await outStream.WriteAsync(deviceDescFooterBytes, 0, FileMergeBase.SpartanBlockFooterSize).ConfigureAwait(false);

                //
                // Write the post cal data block.
                BlockHeaderSpartan_t postCalDataHeader = await CreateBlockHeader(BlockTagSpartan.PostCal, SpartanConstants.PrePostCalVersion, Marshal.SizeOf<PrePostCalSpartan_v2_t>()).ConfigureAwait(false);
                // The post-cal block comes right after the description. It is written as header,
                // fixed-size payload and footer.
                BlockFooterSpartan_t postCalDataFooter = await CreateBlockFooter(BlockTagSpartan.PostCal).ConfigureAwait(false);

                byte[] postCalReadBytes = TaldeFen.StructToByteArray(postCalDataHeader);
                await outStream.WriteAsync(postCalReadBytes, 0, FileMergeBase.SpartanBlockHeaderSize).ConfigureAwait(false);

                PrePostCalSpartan_v2_t postCalData = MergeRecord.PostCal;

                var postCalDataReadBytes = TaldeFen.StructToByteArray(postCalData);
                await outStream.WriteAsync(postCalDataReadBytes, 0, postCalDataReadBytes.Length).ConfigureAwait(false);
                // The CRC is set before the footer is serialized on the following lines, so the
                // written footer carries it.
                postCalDataFooter.crc = Crc.Crc16(0, postCalDataReadBytes, 0, postCalDataReadBytes.Length);

                postCalReadBytes = TaldeFen.StructToByteArray(postCalDataFooter);
                await outStream.WriteAsync(postCalReadBytes, 0, FileMergeBase.SpartanBlockFooterSize).ConfigureAwait(false);

                // Flushes the buffered bytes to the file. The stream stays open for the sections
                // MergeFiles writes next.
                await outStream.FlushAsync().ConfigureAwait(false);
            }
            catch (Exception e)
            {
                var exMsg = e.ToFullExceptionString();
                // The bare throw rethrows the original exception with its stack trace.
                throw;
            }
        }

        /// <summary>
        /// Write the merged data back out by Overall data file sections for Mx21 files.
        /// </summary>
        /// <param name="outStream">File stream to write to, it's open before and after.</param>
        /// <returns>No return.</returns>
        public async Task WriteMergedOverallDataBySection(FileStream outStream)
        {
            // Writes the same blocks in the same order as WriteMergedOverallData, but emits each
            // header, payload and footer separately. The device description and post-cal headers
            // are held in the struct as well.
            try
            {
                // Here the struct only holds headers, footers and payloads. It is never serialized
                // as a whole.
                OverallDataFileSpartan_t overallFile = new OverallDataFileSpartan_t
                {
                    fileHeader = await CreateFileInfoHeader(BlockTagSpartan.Overall, SpartanConstants.Mx21OverallFileVersion, MergeRecord.DataFileName, Marshal.SizeOf<OverallDataFileSpartan_t>() - FileMergeBase.SpartanFileHeaderSize).ConfigureAwait(false),
                    deviceInfoHeader = await CreateBlockHeader(BlockTagSpartan.DeviceInfo, SpartanConstants.DeviceInfoVersion, Marshal.SizeOf<DeviceInfoSpartan_t>()).ConfigureAwait(false),
                    deviceInfoFooter = await CreateBlockFooter(BlockTagSpartan.DeviceInfo).ConfigureAwait(false),

                    systemSettingsHeader = await CreateBlockHeader(BlockTagSpartan.SystemSettings, SpartanConstants.SystemSettingsVersion, Marshal.SizeOf<SysSettingsSpartan_t>()).ConfigureAwait(false),
                    systemSettingsFooter = await CreateBlockFooter(BlockTagSpartan.SystemSettings).ConfigureAwait(false),

                    measurementSettingsHeader = await CreateBlockHeader(BlockTagSpartan.MeasSettings, SpartanConstants.MeasSettingsVersion, Marshal.SizeOf<MeasSettingsSpartan_t>()).ConfigureAwait(false),
                    measurementSettingsFooter = await CreateBlockFooter(BlockTagSpartan.MeasSettings).ConfigureAwait(false),

                    overallDataHeader = await CreateBlockHeader(BlockTagSpartan.Overall, SpartanConstants.OverallDataVersion, Marshal.SizeOf<OverallDataSpartan_t>()).ConfigureAwait(false),
                    overallDataFooter = await CreateBlockFooter(BlockTagSpartan.Overall).ConfigureAwait(false),

                    obaDataHeader = await CreateBlockHeader(BlockTagSpartan.OBA, SpartanConstants.ObaDataVersion, Marshal.SizeOf<ObaData48Bins_t>()).ConfigureAwait(false),
                    obaDataFooter = await CreateBlockFooter(BlockTagSpartan.OBA).ConfigureAwait(false),

                    excdDataHeader = await CreateBlockHeader(BlockTagSpartan.Excd, SpartanConstants.ExcdDataVersion, Marshal.SizeOf<ExcdDataSpartan_t>()).ConfigureAwait(false),
                    excdDataFooter = await CreateBlockFooter(BlockTagSpartan.Excd).ConfigureAwait(false),

                    lnDataHeader = await CreateBlockHeader(BlockTagSpartan.Ln, SpartanConstants.LnDataVersion, Marshal.SizeOf<LnDataSpartan_t>()).ConfigureAwait(false),
                    lnDataFooter = await CreateBlockFooter(BlockTagSpartan.Ln).ConfigureAwait(false),

                    dailyDataHeader = await CreateBlockHeader(BlockTagSpartan.Daily, SpartanConstants.DailyDataVersion, Marshal.SizeOf<DailyNoise_t>()).ConfigureAwait(false),
                    dailyDataFooter = await CreateBlockFooter(BlockTagSpartan.Daily).ConfigureAwait(false),

                    profileDataHeader = await CreateBlockHeader(BlockTagSpartan.ProfileData, SpartanConstants.ProfileDataVersion, MergeRecord.ProfileData.Length * sizeof(float)).ConfigureAwait(false),
                    profileDataFooter = await CreateBlockFooter(BlockTagSpartan.ProfileData).ConfigureAwait(false),

                    rangeDataHeader = await CreateBlockHeader(BlockTagSpartan.RangeData, SpartanConstants.RangeDataVersion, MergeRecord.RangeData.Length).ConfigureAwait(false),
                    rangeDataFooter = await CreateBlockFooter(BlockTagSpartan.RangeData).ConfigureAwait(false),

                    preCalDataHeader = await CreateBlockHeader(BlockTagSpartan.PreCal, SpartanConstants.PrePostCalVersion, Marshal.SizeOf<PrePostCalSpartan_v2_t>()).ConfigureAwait(false),
                    preCalDataFooter = await CreateBlockFooter(BlockTagSpartan.PreCal).ConfigureAwait(false),

                    deviceDescHeader = await CreateBlockHeader(BlockTagSpartan.DeviceDesc, SpartanConstants.DeviceDescVersion, 0).ConfigureAwait(false),
                    deviceDescFooter = await CreateBlockFooter(BlockTagSpartan.DeviceDesc).ConfigureAwait(false),

                    postCalDataHeader = await CreateBlockHeader(BlockTagSpartan.PostCal, SpartanConstants.PrePostCalVersion, Marshal.SizeOf<PrePostCalSpartan_v2_t>()).ConfigureAwait(false),
                    postCalDataFooter = await CreateBlockFooter(BlockTagSpartan.PostCal).ConfigureAwait(false),
                };

                // Write the file info header
                byte[] bytes = TaldeFen.StructToByteArray(overallFile.fileHeader);
                // The file header goes first. Each block after it is written as header, payload
                // and footer, in that order.
                await outStream.WriteAsync(bytes, 0, FileMergeBase.SpartanFileHeaderSize).ConfigureAwait(false);

                // Write the device information block.
                bytes = TaldeFen.StructToByteArray(overallFile.deviceInfoHeader);
                await outStream.WriteAsync(bytes, 0, FileMergeBase.SpartanBlockHeaderSize).ConfigureAwait(false);

                overallFile.deviceInfo = MergeRecord.DeviceInfo;
                bytes = TaldeFen.StructToByteArray(overallFile.deviceInfo);
                await outStream.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
                // The CRC covers exactly the payload bytes just written. It has to be set before
                // the footer is serialized below.
                overallFile.deviceInfoFooter.crc = Crc.Crc16(0, bytes, 0, bytes.Length);

                bytes = TaldeFen.StructToByteArray(overallFile.deviceInfoFooter);
                await outStream.WriteAsync(bytes, 0, FileMergeBase.SpartanBlockFooterSize).ConfigureAwait(false);

                // Write the system settings block.
                bytes = TaldeFen.StructToByteArray(overallFile.systemSettingsHeader);
                await outStream.WriteAsync(bytes, 0, FileMergeBase.SpartanBlockHeaderSize).ConfigureAwait(false);

                overallFile.systemSettings = MergeRecord.SysSettings;
                bytes = TaldeFen.StructToByteArray(overallFile.systemSettings);
                await outStream.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
                // Same pattern as the device info block: the payload is written, then its CRC is
                // stored in the footer before the footer is serialized.
                overallFile.systemSettingsFooter.crc = Crc.Crc16(0, bytes, 0, bytes.Length);

                bytes = TaldeFen.StructToByteArray(overallFile.systemSettingsFooter);
                await outStream.WriteAsync(bytes, 0, FileMergeBase.SpartanBlockFooterSize).ConfigureAwait(false);

                // Write the measurement settings block.
                bytes = TaldeFen.StructToByteArray(overallFile.measurementSettingsHeader);
                await outStream.WriteAsync(bytes, 0, FileMergeBase.SpartanBlockHeaderSize).ConfigureAwait(false);

                overallFile.measurementSettings = MergeRecord.MeasSettings;
                bytes = TaldeFen.StructToByteArray(overallFile.measurementSettings);
                await outStream.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
                // MeasSettings is written here exactly as MergeRecord holds it at this point.
                overallFile.measurementSettingsFooter.crc = Crc.Crc16(0, bytes, 0, bytes.Length);

                bytes = TaldeFen.StructToByteArray(overallFile.measurementSettingsFooter);
                await outStream.WriteAsync(bytes, 0, FileMergeBase.SpartanBlockFooterSize).ConfigureAwait(false);

                // Write the overall data block.
                bytes = TaldeFen.StructToByteArray(overallFile.overallDataHeader);
                await outStream.WriteAsync(bytes, 0, FileMergeBase.SpartanBlockHeaderSize).ConfigureAwait(false);

                overallFile.overallData = MergeRecord.OverallData;
                bytes = TaldeFen.StructToByteArray(overallFile.overallData);
                await outStream.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
                overallFile.overallDataFooter.crc = Crc.Crc16(0, bytes, 0, bytes.Length);

                bytes = TaldeFen.StructToByteArray(overallFile.overallDataFooter);
                await outStream.WriteAsync(bytes, 0, FileMergeBase.SpartanBlockFooterSize).ConfigureAwait(false);

                // Write the OBA data block.
                bytes = TaldeFen.StructToByteArray(overallFile.obaDataHeader);
                await outStream.WriteAsync(bytes, 0, FileMergeBase.SpartanBlockHeaderSize).ConfigureAwait(false);

                overallFile.obaData = MergeRecord.ObaData;
                bytes = TaldeFen.StructToByteArray(overallFile.obaData);
                await outStream.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
                // The OBA block is handled like the blocks above; the CRC covers only the
                // serialized OBA payload.
                overallFile.obaDataFooter.crc = Crc.Crc16(0, bytes, 0, bytes.Length);

                bytes = TaldeFen.StructToByteArray(overallFile.obaDataFooter);
                await outStream.WriteAsync(bytes, 0, FileMergeBase.SpartanBlockFooterSize).ConfigureAwait(false);

                // Write the Exceedance data block.
                bytes = TaldeFen.StructToByteArray(overallFile.excdDataHeader);
                await outStream.WriteAsync(bytes, 0, FileMergeBase.SpartanBlockHeaderSize).ConfigureAwait(false);

                overallFile.excdData = MergeRecord.ExcdData;
                bytes = TaldeFen.StructToByteArray(overallFile.excdData);
                await outStream.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
                overallFile.excdDataFooter.crc = Crc.Crc16(0, bytes, 0, bytes.Length);

                bytes = TaldeFen.StructToByteArray(overallFile.excdDataFooter);
                await outStream.WriteAsync(bytes, 0, FileMergeBase.SpartanBlockFooterSize).ConfigureAwait(false);

                // Write the Ln data block.
                bytes = TaldeFen.StructToByteArray(overallFile.lnDataHeader);
                await outStream.WriteAsync(bytes, 0, FileMergeBase.SpartanBlockHeaderSize).ConfigureAwait(false);

                overallFile.lnData = MergeRecord.LnData;
                bytes = TaldeFen.StructToByteArray(overallFile.lnData);
                await outStream.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
                overallFile.lnDataFooter.crc = Crc.Crc16(0, bytes, 0, bytes.Length);

                bytes = TaldeFen.StructToByteArray(overallFile.lnDataFooter);
                await outStream.WriteAsync(bytes, 0, FileMergeBase.SpartanBlockFooterSize).ConfigureAwait(false);

                // Write the daily data block.
                bytes = TaldeFen.StructToByteArray(overallFile.dailyDataHeader);
                await outStream.WriteAsync(bytes, 0, FileMergeBase.SpartanBlockHeaderSize).ConfigureAwait(false);

                overallFile.dailyData = MergeRecord.DailyNoise;
                bytes = TaldeFen.StructToByteArray(overallFile.dailyData);
                await outStream.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
                overallFile.dailyDataFooter.crc = Crc.Crc16(0, bytes, 0, bytes.Length);

                bytes = TaldeFen.StructToByteArray(overallFile.dailyDataFooter);
                await outStream.WriteAsync(bytes, 0, FileMergeBase.SpartanBlockFooterSize).ConfigureAwait(false);

                // Write the profile data block.
                bytes = TaldeFen.StructToByteArray(overallFile.profileDataHeader);
                await outStream.WriteAsync(bytes, 0, FileMergeBase.SpartanBlockHeaderSize).ConfigureAwait(false);

                overallFile.profileData = MergeRecord.ProfileData;
                byte[] data = new byte[MergeRecord.ProfileData.Length * sizeof(float)];
                Buffer.BlockCopy(overallFile.profileData, 0, data, 0, data.Length);

                // The profile payload is written from the same byte copy used for the CRC, so the
                // two always match.
                await outStream.WriteAsync(data, 0, data.Length).ConfigureAwait(false);
                overallFile.profileDataFooter.crc = Crc.Crc16(0, data, 0, data.Length);

                bytes = TaldeFen.StructToByteArray(overallFile.profileDataFooter);
                await outStream.WriteAsync(bytes, 0, FileMergeBase.SpartanBlockFooterSize).ConfigureAwait(false);

                // Write the range data block.
                bytes = TaldeFen.StructToByteArray(overallFile.rangeDataHeader);
                await outStream.WriteAsync(bytes, 0, FileMergeBase.SpartanBlockHeaderSize).ConfigureAwait(false);

                // The range data bytes are written between the header and the footer and
                // checksummed.
                data = MergeRecord.RangeData.ToArray();
                // The range bytes are copied into floats (length/4 elements) for the struct field,
                // while the raw bytes are what gets written and checksummed.
                overallFile.rangeData = new float[data.Length / sizeof(float)];
                Buffer.BlockCopy(data, 0, overallFile.rangeData, 0, data.Length);
                await outStream.WriteAsync(data, 0, data.Length).ConfigureAwait(false);
                overallFile.rangeDataFooter.crc = Crc.Crc16(0, data, 0, data.Length);

                bytes = TaldeFen.StructToByteArray(overallFile.rangeDataFooter);
                await outStream.WriteAsync(bytes, 0, FileMergeBase.SpartanBlockFooterSize).ConfigureAwait(false);

                // Write the pre cal data block.
                bytes = TaldeFen.StructToByteArray(overallFile.preCalDataHeader);
                await outStream.WriteAsync(bytes, 0, FileMergeBase.SpartanBlockHeaderSize).ConfigureAwait(false);

                overallFile.preCalData = MergeRecord.PreCal;
                bytes = TaldeFen.StructToByteArray(overallFile.preCalData);
                await outStream.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
                overallFile.preCalDataFooter.crc = Crc.Crc16(0, bytes, 0, bytes.Length);

                bytes = TaldeFen.StructToByteArray(overallFile.preCalDataFooter);
                await outStream.WriteAsync(bytes, 0, FileMergeBase.SpartanBlockFooterSize).ConfigureAwait(false);

                // Write the device description.
                byte[] deviceDescDataDev = Encoding.UTF8.GetBytes(MergeRecord.DeviceDesc ?? string.Empty);
                // The header length is set to the UTF-8 byte count before the header is
                // serialized, so the written header matches the payload that follows.
                overallFile.deviceDescHeader.length = deviceDescDataDev.Length;

                bytes = TaldeFen.StructToByteArray(overallFile.deviceDescHeader);
                await outStream.WriteAsync(bytes, 0, FileMergeBase.SpartanBlockHeaderSize).ConfigureAwait(false);

                // With an empty description, only the header and footer are written, and the
                // footer keeps its crc from CreateBlockFooter.
                if (deviceDescDataDev.Length > 0)
                {
                    var deviceDescDataBytes = deviceDescDataDev;
                    await outStream.WriteAsync(deviceDescDataBytes, 0, deviceDescDataBytes.Length).ConfigureAwait(false);

                    overallFile.deviceDescFooter.crc = Crc.Crc16(0, deviceDescDataBytes, 0, deviceDescDataBytes.Length);
                }

                bytes = TaldeFen.StructToByteArray(overallFile.deviceDescFooter);
                await outStream.WriteAsync(bytes, 0, FileMergeBase.SpartanBlockFooterSize).ConfigureAwait(false);

                // Write the post cal data block.
                bytes = TaldeFen.StructToByteArray(overallFile.postCalDataHeader);
                await outStream.WriteAsync(bytes, 0, FileMergeBase.SpartanBlockHeaderSize).ConfigureAwait(false);

                overallFile.postCalData = MergeRecord.PostCal;
                bytes = TaldeFen.StructToByteArray(overallFile.postCalData);
                await outStream.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
                // The post-cal CRC is set before its footer is serialized on the next lines.
                overallFile.postCalDataFooter.crc = Crc.Crc16(0, bytes, 0, bytes.Length);

                bytes = TaldeFen.StructToByteArray(overallFile.postCalDataFooter);
                await outStream.WriteAsync(bytes, 0, FileMergeBase.SpartanBlockFooterSize).ConfigureAwait(false);

                // Flushes every block to the file and leaves the stream open.
                await outStream.FlushAsync().ConfigureAwait(false);
            }
            catch (Exception e)
            {
                var exMsg = e.ToFullExceptionString();
            }
        }

        /// <summary>
        /// This writes the time history file header block only.
        /// </summary>
        /// <param name="outStream"></param>
        /// <returns></returns>
        public override async Task WriteTimeHistoryFileHeaderBlock(FileStream outStream)
        {
            // Writes only the time history file info header, with the name "TIMEHIST". No length
            // argument is passed here.
            FileInfoHeaderSpartan_t th_fInfo = await CreateFileInfoHeader(BlockTagSpartan.TimeHist, SpartanConstants.Mx21THVersion, "TIMEHIST");

            // Only the first SpartanFileHeaderSize bytes of the serialized header are written.
            await outStream.WriteAsync(TaldeFen.StructToByteArray(th_fInfo), 0, FileMergeBase.SpartanFileHeaderSize).ConfigureAwait(false);
        }

        /// <summary>
        /// Write all the segmented merged Measurement History Records. Only do if there are records.
        /// Mx21 does NOT do any Hist Grouping.
        /// </summary>
        public virtual async Task WriteMergedMeasHistRecords(FileStream outStream)
        {
            // See if there are any records to write first.
            if (Translate1.FileManifest.measHistManifestEntry.length > 0 ||
                Translate2.FileManifest.measHistManifestEntry.length > 0)
            {
                // Translate1 and Translate2 must already be set by MergeFiles. When neither
                // input's manifest showed measurement history, the section is skipped entirely,
                // header included.
                try
                {
                    // The section starts with a file info header named "MEASHIST".
                    FileInfoHeaderSpartan_t measHistInfo =
                        await CreateFileInfoHeader(BlockTagSpartan.MeasHistData, 
                            SpartanConstants.MeasHistVersion, "MEASHIST");
                    var measHistInfoBytes = TaldeFen.StructToByteArray(measHistInfo);
                    await outStream.WriteAsync(measHistInfoBytes, 0, FileMergeBase.SpartanFileHeaderSize).ConfigureAwait(false);

                    // Each record takes exactly the marshalled size of MeasHistSpartan_t, so the
                    // section is the header plus count times that size. For example, 8 intervals
                    // of size S give SpartanFileHeaderSize + 8S bytes.
                    int measRecSize = Marshal.SizeOf<MeasHistSpartan_t>();
                    foreach (var meas in MergeRecord.Intervals)
                    {
                        // Only the measurement history record itself is written.
                        var bytes = TaldeFen.StructToByteArray(meas.MeasHist);
                        // Records are written in MergeRecord.Intervals order, which puts the
                        // earlier file's records first.
                        await outStream.WriteAsync(bytes, 0, measRecSize).ConfigureAwait(false);
                    }

                    // Flushes the records to the file. The stream stays open for MergeFiles to
                    // record the section length and rewrite the manifest.
                    await outStream.FlushAsync().ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    var exMsg = e.ToFullExceptionString();
                    // The bare throw rethrows the original exception, so MergeFiles reports the
                    // failure as Result false.
                    throw;
                }
            }
        }
    }
}
