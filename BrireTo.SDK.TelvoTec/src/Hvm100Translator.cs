/*
 * Translates a binary HVM data file into records holding settings, time-history samples and
 * overall metrics, and can join records that follow each other in time. TranslateFileComplete
 * first steps through the file in RecordLength strides to find each record's start byte. It then
 * parses every found record on the same stream in this order: setup block, run timer, register
 * byte, firmware trailer, sample bytes, summary block, sample decoding and A1/A2/A4/A8 exposure
 * figures. The summary is parsed before the samples are decoded, because the sample time stamps
 * and the read position in the ring buffer come from it. FileVersionOffset is set to 1 when a
 * record starts with byte 53, and from then on it shifts every seek that adds it. The result is
 * returned as a ServiceReply paired with the collected file info.
 */
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Services;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.MimeMex.Properties;
using BrireTo.SDK.TelvoTec.Interface;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace BrireTo.SDK.TelvoTec
{
    /// <summary>
    /// Reads the HVM100 byte layout. Every seek is placed with the size and offset members
    /// RecordLength, SetupSize, MaxDataSectionSize, RunTimeOffset, FileRegisterOffset and
    /// FileVersionOffset.
    /// </summary>
    public class Hvm100Translator : HvmTranslator
    {
        /// <summary>
        /// Works in two passes over one open stream. The first pass locates records. The second
        /// parses them and, when autoMerge is set, appends a record that starts exactly where the
        /// previous one ended onto the current merge target and queues it for removal. The reply
        /// starts as TranslationFail and becomes Success only if fileWriteSucceeded holds after the
        /// loop. The returned file info is null only when the file does not exist.
        /// </summary>
        public override Tuple<ServiceReply, IDataFileInfo> TranslateFileComplete(string fileName, bool autoMerge)
        {
            var reply = new ServiceReply(ServiceResponse.TranslationFail, "");
            IDataFileInfo dataFileInfo = null;
            var fileOk = true;
            var fileWriteSucceeded = false;
            // Holds the register number of the previously parsed record. When a merge run breaks,
            // it labels the closed target as a range such as "3 to 5". Before any record it is
            // "0".
            string prevRegNum = "0";

            // A missing file sets BadFileName and clears fileOk. No stream is opened and the
            // returned tuple carries a null file info.
            if (!File.Exists(fileName))
            {
                reply.Response = ServiceResponse.BadFileName;
                reply.Message = String.Format(
                    "Error: TranslateFile input file [{0}] does not exist", fileName);
                fileOk = false;
            }

            if (fileOk)
            {
                var mergeResultMessage = string.Empty;
                dataFileInfo = new DataFileInfo();

                try
                {
                    // Nearly every section read below first seeks to an absolute position computed
                    // from the record's StartPos. That way the order in which sections are read
                    // does not depend on where the previous read left the stream.
                    using (var fs = File.OpenRead(fileName))
                    {
                        // seek to end of file
                        fs.Seek(0, System.IO.SeekOrigin.End);
                        // the current position contains the length of the data
                        long lFileSize = fs.Position;
                        // reposition file pointer to start of data
                        fs.Seek(0, System.IO.SeekOrigin.Begin);

                        //Get the number of records and process each one
                        var numRecords = (int)Math.Round((double)lFileSize / RecordLength);
                        // numRecords is the file size divided by RecordLength, rounded to the
                        // nearest whole number (exact halves round to even). A file 2.6 record
                        // lengths long yields 3 searches; one 2.4 long yields 2.
                        for (var i = 0; i < numRecords; i++)
                        {
                            // Each nominal position i*RecordLength is searched in a window around
                            // it, so a record slightly off its nominal place is still found. The
                            // offset actually found, not the nominal one, becomes StartPos.
                            IDataRecordInfo dataRecordInfo = new DataRecordInfo(new HvmRecord())
                            {                                
                                StartPos = SearchForRecordBegin(fs, (i * RecordLength))
                            };
                            // If no start byte is found in the window, the slot counts as bad and
                            // no record is added. RecordList can therefore be shorter than
                            // numRecords.
                            if (dataRecordInfo.StartPos == -1)
                            {
                                dataFileInfo.BadRecordCount++;
                                continue;
                            }
                            // EndPos is inclusive. A record starting at 1000 with a RecordLength
                            // of 500 ends at 1499.
                            dataRecordInfo.EndPos = dataRecordInfo.StartPos + RecordLength - 1;

                            dataFileInfo.RecordList.Add(dataRecordInfo);
                        }
                        // Collects list positions of records absorbed into an earlier one. They
                        // are removed only after the loop, because changing RecordList while the
                        // foreach walks it would throw InvalidOperationException.
                        var indexesToRemove = new List<int>();
                        // Counts how often a merge run is broken by a record that does not
                        // continue the one before it. The result message is chosen from this
                        // count.
                        var numRecordsMerged = 0;
                        // Incremented at the end of each record that gets past setup parsing, and
                        // used as that record's index into RecordList.
                        var numFailedChunks = 0;
                        // Index of the record that currently receives merged data. It starts at 0,
                        // the first record.
                        var lastFailedChunkIndex = 0;
                        // Taken before any removal, so the result message can report how many
                        // records existed originally.
                        var numRecordsToMerge = dataFileInfo.RecordList.Count;

                        // The merge message is only started when merging is requested and there
                        // are at least two records. If it stays empty, no merge text is added to
                        // the reply.
                        if (autoMerge && dataFileInfo.RecordList.Count > 1)
                        {
                            mergeResultMessage = "MergeResult: ";
                        }

                        foreach (var currentRecord in dataFileInfo.RecordList)
                        {
                            // FwVersion is read from the file further down only when it is still
                            // empty or "Unknown" after this call.
                            ReadMetaData(currentRecord.Record, fileName);

                            // The setup block sits at the record start and must be parsed first.
                            // The StorePeak, IntervalTime and Integration values it sets drive
                            // every later size, offset and unit conversion.
                            fs.Seek(currentRecord.StartPos, SeekOrigin.Begin);
                            //Read and process setup data.
                            fileOk = ProcessSetupSection(fs, currentRecord.Record);
                            // A record whose setup fails is skipped before numFailedChunks,
                            // prevRecEndTime and prevRegNum are updated. It therefore takes no
                            // part in the merge bookkeeping.
                            if (!fileOk)
                            {
                                continue;
                            }
                            if (currentRecord.Record is HvmRecord hvmRecord)
                            {
                                // The averaging interval in seconds per time slot. It divides the
                                // run time into slots and spaces the sample time stamps.
                                var timeHistoryPeriod = hvmRecord.IntervalTime.GetHvmAverageTime();
                                //Read what will be the maximum possible number of time-history samples from the file based on the value of 
                                //the Run timer and what is available.
                                hvmRecord.NumberOfTimeSlots = ReadMaxLimitedTimeHistorySamplesFromFile(fs, currentRecord, timeHistoryPeriod);
                                //Get file register number.
                                fs.Seek(currentRecord.StartPos + FileRegisterOffset, SeekOrigin.Begin);
                                // The register number is a single byte at FileRegisterOffset, so
                                // it ranges from 0 to 255 and is stored as decimal text; byte 0x0C
                                // becomes "12".
                                byte[] fileRegData = new byte[1] { 0 };
                                fs.Read(fileRegData, 0, 1);
                                hvmRecord.FileRegNum = string.Format("{0}", fileRegData[0]);
                                // The record's name joins the serial number (N5 numeric format)
                                // and the register number.
                                var recordFileName = string.Format("HVM1_{0:N5}_R{1}", hvmRecord.SerialNumber, hvmRecord.FileRegNum);
                                hvmRecord.FileName = recordFileName;

                                // ReadFwVersionFromFile seeks relative to the end of the whole
                                // file, so every record in a multi-record file gets the same
                                // trailer version. The seek after this block restores the position
                                // for the sample read.
                                if (string.IsNullOrEmpty(hvmRecord.FwVersion) || hvmRecord.FwVersion == "Unknown")
                                {
                                    //Get fw version
                                    hvmRecord.FwVersion = ReadFwVersionFromFile(fs);
                                }
                                //Read samples
                                fs.Seek(currentRecord.StartPos + SetupSize + FileVersionOffset, SeekOrigin.Begin);
                                // Slots times values per slot (8 with peaks: RMS and peak for X,
                                // Y, Z and sum; 4 without) times BytesPerSample. With two bytes
                                // per value, as the Int16 decoding expects, 240 slots without
                                // peaks need 240*4*2 = 1920 bytes.
                                var sampleArraySize = (hvmRecord.NumberOfTimeSlots * (hvmRecord.StorePeak == StorePeakEn.Peak ? 8 : 4) * BytesPerSample);
                                var sampleArray = new byte[sampleArraySize];
                                // The sample bytes follow the setup block, shifted by
                                // FileVersionOffset. They are only decoded after the summary is
                                // parsed, because decoding needs the start time, ring index and
                                // wrap count.
                                fs.Read(sampleArray, 0, sampleArraySize);

                                //Read Other section
                                var otherData = new byte[LastSectionLength + FileVersionOffset];
                                // The summary block follows the fixed-size data area. Its position
                                // does not depend on how many slots were actually used.
                                fs.Seek(currentRecord.StartPos + SetupSize + MaxDataSectionSize + FileVersionOffset, SeekOrigin.Begin);
                                // Sets MeasStartTime, TimeHistoryIndex, NumberOfWraps and
                                // RunTimeSeconds. The summary's full run time replaces the capped
                                // value set by ReadMaxLimitedTimeHistorySamplesFromFile, while
                                // NumberOfTimeSlots keeps the capped count.
                                fileOk = ProcessLastSection(fs, hvmRecord);

                                // fileWriteSucceeded needs both the sample decoding and the
                                // summary parse to succeed. It is reassigned for every record that
                                // reaches this point.
                                fileWriteSucceeded = ProcessDataSection(fs, sampleArray, currentRecord) && fileOk;

                                if (fileWriteSucceeded)
                                {
                                    // The A-values are built from the overall Aeq values and run
                                    // time that the summary supplied.
                                    fileWriteSucceeded = GenerateHandArmA8Data(hvmRecord);
                                }

                                //autoMerge section
                                if (autoMerge && numFailedChunks > 0)
                                {
                                    // Merging starts from the second parsed record. dRec is the
                                    // merge target at lastFailedChunkIndex.
                                    if (dataFileInfo.RecordList[lastFailedChunkIndex].Record is HvmRecord dRec)
                                    {
                                        //check if new section match with merging, then do matching and update.
                                        if (DateTime.Compare(hvmRecord.MeasStartTime, prevRecEndTime) == 0)
                                        {
                                            // A record continues the previous one only when its
                                            // start time equals the previous start plus that
                                            // record's run time, to the tick. A record starting
                                            // 10:00:00 with 3600 s is continued by one starting
                                            // 11:00:00. Every slot is then copied onto the target.
                                            var mergedTimeStepCount = hvmRecord.NumberOfTimeSlots;
                                            for (int i = 0; i < mergedTimeStepCount; i++)
                                            {
                                                var timeStepRec = new H1IntervalData()
                                                {
                                                    RmsX = hvmRecord.HVMSampleData[i].RmsX,
                                                    RmsY = hvmRecord.HVMSampleData[i].RmsY,
                                                    RmsZ = hvmRecord.HVMSampleData[i].RmsZ,
                                                    RmsSum = hvmRecord.HVMSampleData[i].RmsSum
                                                };
                                                // Peak values are copied only when the target stores
                                                // peaks. Otherwise the new slot's peak fields are
                                                // left unset.
                                                if (dRec.StorePeak == StorePeakEn.Peak)
                                                {
                                                    timeStepRec.PeakX = hvmRecord.HVMSampleData[i].PeakX;
                                                    timeStepRec.PeakY = hvmRecord.HVMSampleData[i].PeakY;
                                                    timeStepRec.PeakZ = hvmRecord.HVMSampleData[i].PeakZ;
                                                    timeStepRec.PeakSum = hvmRecord.HVMSampleData[i].PeakSum;
                                                }
                                                timeStepRec.TimeStamp = hvmRecord.HVMSampleData[i].TimeStamp;
                                                // Each copied slot keeps its own time stamp. The
                                                // target's sample list and TimeStamp list grow
                                                // together and stay in time order.
                                                dRec.HVMSampleData.Add(timeStepRec);
                                                dRec.TimeStamp.Add(hvmRecord.TimeStamp[i]);
                                            }
                                            // Aeq is weighted by the two run times. This must run
                                            // before the next line adds the source run time to the
                                            // target, or the target's own share would be weighted
                                            // with the combined duration.
                                            MergeOverallMetrics(hvmRecord, dRec);
                                            dRec.RunTimeSeconds += hvmRecord.RunTimeSeconds;
                                            // The A-values and, in HandArm mode, WholeBodyA8 are
                                            // rebuilt from the merged Aeq and the total run time.
                                            GenerateHandArmA8Data(dRec);
                                            if (dRec.Mode == OperatingMode.HandArm)
                                            {
                                                dRec.WholeBodyA8 = GetA8ForWholeBody(dRec, dRec.RunTimeSeconds);
                                            }
                                            // Queues the current record's own index for removal,
                                            // since its samples and metrics now live in the
                                            // target.
                                            indexesToRemove.Add(numFailedChunks);
                                            dRec.NumberOfTimeSlots += hvmRecord.NumberOfTimeSlots;
                                        }
                                        else
                                        {
                                            // A break in continuity closes the target. Its
                                            // FileRegNum becomes a range ending at the previous
                                            // record's register, or stays single when the target
                                            // itself was the previous record. The current record
                                            // becomes the new target and the break is counted.
                                            dRec.FileRegNum = dRec.FileRegNum == prevRegNum ? dRec.FileRegNum = string.Format("{0}", dRec.FileRegNum) : dRec.FileRegNum = string.Format("{0} to {1}", dRec.FileRegNum, prevRegNum);
                                            lastFailedChunkIndex = numFailedChunks;
                                            numRecordsMerged++;
                                        }
                                    }

                                    // On the last parsed record the open target is closed the same
                                    // way, using this record's register. No later record will
                                    // trigger the break branch. If registers 3, 4 and 5 are all
                                    // continuous, target 3 becomes "3 to 5".
                                    if (numFailedChunks == dataFileInfo.RecordList.Count - 1)
                                    {
                                        //correct the last FileRegNum processed, which should be the same as the current last chunk
                                        if (dataFileInfo.RecordList[lastFailedChunkIndex].Record is HvmRecord lastRec)
                                        {
                                            lastRec.FileRegNum = lastRec.FileRegNum == hvmRecord.FileRegNum ? lastRec.FileRegNum = string.Format("{0}", lastRec.FileRegNum) : lastRec.FileRegNum = string.Format("{0} to {1}", lastRec.FileRegNum, hvmRecord.FileRegNum);
                                        }
                                    }
                                }
                                // These describe the current record for the next iteration and are
                                // set whether or not it was merged. Continuity is therefore always
                                // tested against the immediately preceding record, even inside a
                                // chain.
                                prevRecEndTime = hvmRecord.MeasStartTime.AddSeconds((double)hvmRecord.RunTimeSeconds);
                                prevRegNum = hvmRecord.FileRegNum;
                                numFailedChunks++;
                            }
                        }
                        // Removes indexes from highest to lowest. Removing index 1 before index 2
                        // would shift the later record down, and the wrong one would be deleted.
                        foreach (var index in indexesToRemove.AsEnumerable().Reverse())
                        {
                            dataFileInfo.RecordList.RemoveAt(index);
                        }

                        if (!string.IsNullOrEmpty(mergeResultMessage))
                        {
                            // With N records and B breaks: B = 0 reports all N merged into one. B
                            // = N-1 means every record broke the chain and none were merged.
                            // Otherwise N records became B+1; 5 records with 2 breaks are reported
                            // as merged into 3.
                            if (numRecordsMerged > 0)
                            {
                                if (numRecordsToMerge == numRecordsMerged + 1)
                                {
                                    mergeResultMessage += Resources.GIDS_recordsCannotBeMerged + Environment.NewLine
                                                        + Environment.NewLine
                                                        + Resources.GIDS_noRecordsMerged;
                                }
                                else
                                {
                                    mergeResultMessage += string.Format(Resources.GIDS_someRecordsCannotBeMerged
                                                                        + Environment.NewLine
                                                                        + Environment.NewLine
                                                                        + Resources.GIDS_mergedRecordsIntoNewRecords, numRecordsToMerge, numRecordsMerged + 1);
                                }
                            }
                            else
                            {
                                mergeResultMessage += string.Format(Resources.GIDS_successfullyMergedRecords, numRecordsToMerge);
                            }
                        }
                    }

                    // The merge text is appended only to a successful reply.
                    if (fileWriteSucceeded)
                    {
                        reply.Response = ServiceResponse.Success;
                        reply.Message = Resources.GIDS_TRANSLATION_SUCCESSFUL + ": [" + fileName + "].";
                        if (!string.IsNullOrEmpty(mergeResultMessage))
                        {
                            reply.Message += " " + mergeResultMessage;
                        }
                    }
                    else
                    {
                        reply.Response = ServiceResponse.TranslationFail;
                        reply.Message = Resources.GIDS_errorOccurredBeSureFileIsValid + Environment.NewLine
                                        + "    " + Resources.GIDS_fileName + ": " + fileName;
                        LogFileStd.WriteLog("Hvm100Translator.cs: TranslateFileComplete(): Service Response = 'TranslationFail'");
                    }
                }
                catch (OutOfMemoryException)
                {
                    // Allocations sized from file contents, such as the sample array, can raise
                    // this. It gets its own response code.
                    reply.Response = ServiceResponse.OutOfMemoryError;
                    reply.Message = Resources.GIDS_TRANSLATION_OUTOFMEMORY;
                    LogFileStd.WriteLog("Hvm100Translator.cs: TranslateFileComplete(): Service Response = 'OutOfMemoryError'");
                }
                catch (Exception e)
                {
                    // The comparison is exact, so an exception with any other wording falls
                    // through to the branches below.
                    if (e.Message == "Invalid file size (record length exceeds filesize)")
                    {
                        reply.Response = ServiceResponse.BadFileFormat;
                        reply.Message = Resources.GIDS_errorOccurredBeSureFileIsValid + Environment.NewLine
                                        + "    " + Resources.GIDS_fileName + ": " + fileName;
                        LogFileStd.WriteLog("Hvm100Translator.cs: TranslateFileComplete(): Service Response = 'BadFileFormat'");
                    }
                    else if (e.Message.Contains("OutOfMemoryException"))
                    {
                        reply.Response = ServiceResponse.OutOfMemoryError;
                        reply.Message = Resources.GIDS_TRANSLATION_OUTOFMEMORY;
                        LogFileStd.WriteLog("Hvm100Translator.cs: TranslateFileComplete(): Service Response = 'OutOfMemoryError'");
                    }
                    else
                    {
                        reply.Response = ServiceResponse.TranslationFail;
                        reply.Message = Resources.GIDS_errorOccurredBeSureFileIsValid + Environment.NewLine
                                        + "    " + Resources.GIDS_fileName + ": " + fileName;
                        LogFileStd.WriteLog("Hvm100Translator.cs: TranslateFileComplete(): Service Response = 'TranslationFail'");
                    }
                }
            }
            // A tuple is returned after errors too. Its file info then holds whatever records were
            // collected before the failure.
            return new Tuple<ServiceReply, IDataFileInfo>(reply, dataFileInfo);
        }

        /// <summary>
        /// Read setup section from the data file - 
        /// for this type of HVM, it comes before the data section.
        /// </summary>
        public bool ReadSetupSection(FileStream fs, ref Setup_t setup, int structSize)
        {
            // Reads structSize bytes at the stream's current position and maps them onto Setup_t
            // with TaldeFen.ByteArrayToStruct, so the caller must seek to the record start first.
            // Any exception yields false and leaves setup as it was passed in. A short read near
            // the end of the file leaves the unread tail of the buffer as zeros.
            var readSuccess = true;
            try
            {
                //Read the needed buffer
                var buffer = new byte[structSize];
                fs.Read(buffer, 0, structSize);
                setup = TaldeFen.ByteArrayToStruct<Setup_t>(buffer);
            }
            catch
            {
                readSuccess = false;
            }
            return readSuccess;
        }

        /// <summary>
        /// Reads record sample indexes data from summary struct -
        /// for this type of HVM, it comes after the data section.
        /// </summary>
        public bool ReadSummarySection(FileStream fs, ref Summary_t summary, int structSize)
        {
            // Same pattern as ReadSetupSection, but for Summary_t. The caller positions the stream
            // at the summary block before calling.
            var readSuccess = true;
            try
            {
                //Read the needed buffer
                var buffer = new byte[structSize];
                fs.Read(buffer, 0, structSize);
                summary = TaldeFen.ByteArrayToStruct<Summary_t>(buffer);
            }
            catch
            {
                readSuccess = false;
            }
            return readSuccess;
        }

        /// <summary>
        /// Record fields are copied only when startOfRecord is 52 or 53, the same bytes
        /// SearchForRecordBegin looks for. A record that is not an HvmRecord returns false.
        /// </summary>
        private bool ProcessSetupSection(FileStream fs, ILDRecord record)
        {
            var processSuccess = false;
            if (record is HvmRecord hvmRecord)
            {
                Setup_t setup = new Setup_t();
                // The unmanaged size of Setup_t fixes how many bytes ReadSetupSection consumes.
                var structSize = Marshal.SizeOf(setup);
                processSuccess = ReadSetupSection(fs, ref setup, structSize);

                //Record Start flag should be 52 for single-record, either 52 or 53 for multi-record
                if (setup.startOfRecord == 52 || setup.startOfRecord == 53)
                {
                    // Raw setup bytes are cast straight to enums. A value with no matching member
                    // is kept as an unnamed enum value, not rejected.
                    hvmRecord.Mode = (OperatingMode)setup.mode;
                    hvmRecord.IntervalTime = (IntervalTimeEnum)setup.averaging;
                    hvmRecord.Gain_X = (AxisGain)setup.gainX;
                    hvmRecord.Gain_Y = (AxisGain)setup.gainY;
                    hvmRecord.Gain_Z = (AxisGain)setup.gainZ;
                    // Duration is the stored time limit in seconds. storeTimeHour 2 and
                    // storeTimeMinute 30 give 2*3600 + 30*60 = 9000.
                    hvmRecord.Duration = (uint)(setup.storeTimeHour * SlmConstants.SecondsPerHour);
                    hvmRecord.Duration += (uint)(setup.storeTimeMinute * SlmConstants.SecondsPerMinute);
                    hvmRecord.Accelerometer = (SensorType)setup.sensor;
                    hvmRecord.Integration = (IntMethod)setup.integration;
                    hvmRecord.SelectedUnits = (HvmUnits)setup.selectedUnits;
                    // The units string depends on Integration, so it has to be set after
                    // Integration.
                    hvmRecord.SelectedUnitsString = hvmRecord.GetPreferredUnits(hvmRecord.Integration);
                    hvmRecord.dBReference = (ReferenceLevel)setup.dbReference;
                    // Sum factors are stored in hundredths, so sumX 140 gives 1.4. They later
                    // scale OvAeq into the Aeqk values.
                    hvmRecord.Sum_X = (float)(setup.sumX / 100.0);
                    hvmRecord.Sum_Y = (float)(setup.sumY / 100.0);
                    hvmRecord.Sum_Z = (float)(setup.sumZ / 100.0);
                    hvmRecord.Weight_X = (Weighting)setup.weightX;
                    hvmRecord.Weight_Y = (Weighting)setup.weightY;
                    hvmRecord.Weight_Z = (Weighting)setup.weightZ;
                    hvmRecord.AcDcOut_X = (AcDcOut)setup.acDcOutX;
                    hvmRecord.AcDcOut_Y = (AcDcOut)setup.acDcOutY;
                    hvmRecord.AcDcOut_Z = (AcDcOut)setup.acDcOutZ;
                    hvmRecord.AutoStoreData = (AutoStoreMode)setup.autostore;
                    hvmRecord.StorePeak = (StorePeakEn)setup.storepeak;
                    // Sensitivity is mantissa/1000 times ten to a signed exponent byte; the sbyte
                    // cast makes 0xFE mean -2. Mantissa 1000 with exponent -2 gives 0.01, which
                    // the next lines treat as g and convert to m/s².
                    hvmRecord.Sensitivity_X = (setup.sensitivityMantX / 1000.0) * Math.Pow(10.0, (sbyte)setup.sensitivityExpX);
                    hvmRecord.Sensitivity_Y = (setup.sensitivityMantY / 1000.0) * Math.Pow(10.0, (sbyte)setup.sensitivityExpY);
                    hvmRecord.Sensitivity_Z = (setup.sensitivityMantZ / 1000.0) * Math.Pow(10.0, (sbyte)setup.sensitivityExpZ);
                    hvmRecord.Sensitivity_X = hvmRecord.Sensitivity_X.FromSpecifiedUnitsToMpS2(HvmUnits.g, ReferenceLevel.R10e_5, IntMethod.None);
                    hvmRecord.Sensitivity_Y = hvmRecord.Sensitivity_Y.FromSpecifiedUnitsToMpS2(HvmUnits.g, ReferenceLevel.R10e_5, IntMethod.None);
                    hvmRecord.Sensitivity_Z = hvmRecord.Sensitivity_Z.FromSpecifiedUnitsToMpS2(HvmUnits.g, ReferenceLevel.R10e_5, IntMethod.None);
                    hvmRecord.ExposureReference = (ExposureRef)setup.exposureReference;
                    processSuccess = true;
                }
            }
            return processSuccess;
        }

        private bool ProcessDataSection(FileStream fs, byte[] data, IDataRecordInfo dataRec)
        {
            var processSuccess = false;
            var startTime = 0;
            if (dataRec.Record is HvmRecord record)
            {
                // Without peaks, a slot is 8 bytes: four Int16 RMS values at offsets 0, 2, 4 and 6
                // for X, Y, Z and sum. With peaks it is 16 bytes, each RMS followed by its peak (X
                // 0/2, Y 4/6, Z 8/10, sum 12/14), hence the step of 4 between RMS values.
                var sampleIncrement = record.StorePeak == StorePeakEn.Peak ? 16 : 8;
                var accelerationIncrement = record.StorePeak == StorePeakEn.Peak ? 4 : 2;
                // After the ring buffer has wrapped, the oldest slot is at TimeHistoryIndex, so
                // reading starts there. Without a wrap it starts at slot 0.
                if (record.NumberOfWraps > 0)
                {
                    startTime = record.TimeHistoryIndex;
                }
                //Process each sample
                try
                {
                    for (var i = 0; i < record.NumberOfTimeSlots; i++)
                    {
                        var timeStepRec = new H1IntervalData();
                        // Time stamps mark the end of each interval. With a 60 s period, slot 0
                        // gets MeasStartTime + 60 s and slot 2 gets + 180 s.
                        var currTimeOffset = record.IntervalTime.GetHvmAverageTime() * (i + 1);
                        var sampleTime = record.MeasStartTime.AddSeconds(currTimeOffset);
                        timeStepRec.TimeStamp = sampleTime;
                        // Each raw Int16 goes through GetLevelInMeters with the integration
                        // method, then into the record's selected units.
                        timeStepRec.RmsX = ConvertUnitsFromMps2(HvmConvert.GetLevelInMeters(BitConverter.ToInt16(data, (startTime * sampleIncrement)), record.Integration), record, timeStepRec.TimeStamp.Ticks);
                        timeStepRec.RmsY = ConvertUnitsFromMps2(HvmConvert.GetLevelInMeters(BitConverter.ToInt16(data, (startTime * sampleIncrement) + accelerationIncrement), record.Integration), record, timeStepRec.TimeStamp.Ticks);
                        timeStepRec.RmsZ = ConvertUnitsFromMps2(HvmConvert.GetLevelInMeters(BitConverter.ToInt16(data, (startTime * sampleIncrement) + (2 * accelerationIncrement)), record.Integration), record, timeStepRec.TimeStamp.Ticks);
                        timeStepRec.RmsSum = ConvertUnitsFromMps2(HvmConvert.GetLevelInMeters(BitConverter.ToInt16(data, (startTime * sampleIncrement) + (3 * accelerationIncrement)), record.Integration), record, timeStepRec.TimeStamp.Ticks);
                        if (record.StorePeak == StorePeakEn.Peak)
                        {
                            timeStepRec.PeakX = ConvertUnitsFromMps2(HvmConvert.GetLevelInMeters(BitConverter.ToInt16(data, (startTime * sampleIncrement) + 2), record.Integration), record, timeStepRec.TimeStamp.Ticks);
                            timeStepRec.PeakY = ConvertUnitsFromMps2(HvmConvert.GetLevelInMeters(BitConverter.ToInt16(data, (startTime * sampleIncrement) + 6), record.Integration), record, timeStepRec.TimeStamp.Ticks);
                            timeStepRec.PeakZ = ConvertUnitsFromMps2(HvmConvert.GetLevelInMeters(BitConverter.ToInt16(data, (startTime * sampleIncrement) + 10), record.Integration), record, timeStepRec.TimeStamp.Ticks);
                            timeStepRec.PeakSum = ConvertUnitsFromMps2(HvmConvert.GetLevelInMeters(BitConverter.ToInt16(data, (startTime * sampleIncrement) + 14), record.Integration), record, timeStepRec.TimeStamp.Ticks);
                        }
                        else
                        {
                            // Without stored peaks, every peak field gets the fixed value 0.1.
                            timeStepRec.PeakX = 0.1f;
                            timeStepRec.PeakY = 0.1f;
                            timeStepRec.PeakZ = 0.1f;
                            timeStepRec.PeakSum = 0.1f;
                        }
                        // LimitRmsAndPeak is applied to the slot before it is added to the record.
                        record.LimitRmsAndPeak(timeStepRec);
                        record.HVMSampleData.Add(timeStepRec);
                        record.TimeStamp.Add(sampleTime);
                        // If MaxDataSectionSize were 1920 with 8-byte slots, index 239 would be
                        // followed by 240, and 240*8 = 1920 wraps it to 0.
                        startTime++;
                        // The read index wraps to 0 once the next slot would pass the end
                        // of the data section, following the ring buffer layout.
                        startTime = startTime * sampleIncrement >= MaxDataSectionSize ? 0 : startTime;
                    }
                    processSuccess = true;
                }
                catch (Exception e)
                {
                    var message = "Exception occurred during processing of data section of the Hvm data file. Exc: {0}";
                    string.Format(message, e.Message);
                }
            }
            return processSuccess;
        }

        /// <summary>
        /// Parses the summary block. It relies on StorePeak, Integration, Mode and the sum factors
        /// set by ProcessSetupSection, and must run before ProcessDataSection, which uses the start
        /// time, ring index and wrap count set here.
        /// </summary>
        private bool ProcessLastSection(FileStream fs, HvmRecord rec)
        {
            var processSuccess = false;
            Summary_t summary = new Summary_t();
            var structSize = Marshal.SizeOf(summary);
            processSuccess = ReadSummarySection(fs, ref summary, structSize);
            try
            {
                // The ring index is reduced modulo the slot capacity, 120 with peaks or 240
                // without. Without peaks, 250 becomes slot 10.
                rec.TimeHistoryIndex = ((int)summary.TimeHistoryIndex) % ((rec.StorePeak == StorePeakEn.Peak ? 120 : 240));
                rec.NumberOfWraps = (int)summary.NumberofWraps;
                // Date and time fields are stored as BCD bytes. GetDecFromHexByte turns 0x23 into
                // 23.
                var dateInDec = GetDecFromHexByte(summary.Year);
                var monthInDec = GetDecFromHexByte(summary.Month);
                var dayInDec = GetDecFromHexByte(summary.Day);
                var hourInDec = GetDecFromHexByte(summary.Hour);
                var minuteInDec = GetDecFromHexByte(summary.Minute);
                var secondInDec = GetDecFromHexByte(summary.Second);
                // Two-digit years of 97 and above land in the 1900s (97 gives 1997). Lower values
                // land in the 2000s (05 gives 2005).
                dateInDec = (dateInDec >= 97) ? dateInDec + 1900 : dateInDec + 2000;
                // An impossible date, such as month 0, makes the DateTime constructor throw. The
                // catch below then logs the error and returns false.
                rec.MeasStartTime = new DateTime(dateInDec, monthInDec, dayInDec, hourInDec, minuteInDec, secondInDec);
                // Overall values are not tied to a sample time, so they are converted with tick 0.
                rec.OvAminX = ConvertUnitsFromMps2(HvmConvert.GetLevelInMeters(summary.AminXaxis, rec.Integration), rec, 0);
                rec.OvAmaxX = ConvertUnitsFromMps2(HvmConvert.GetLevelInMeters(summary.AmaxXaxis, rec.Integration), rec, 0);
                rec.OvAmpX = ConvertUnitsFromMps2(HvmConvert.GetLevelInMeters(summary.AmpXaxis, rec.Integration), rec, 0);
                rec.OvAeqX = ConvertUnitsFromMps2(HvmConvert.GetLevelInMeters(summary.AeqXaxis, rec.Integration), rec, 0);
                rec.OvAminY = ConvertUnitsFromMps2(HvmConvert.GetLevelInMeters(summary.AminYaxis, rec.Integration), rec, 0);
                rec.OvAmaxY = ConvertUnitsFromMps2(HvmConvert.GetLevelInMeters(summary.AmaxYaxis, rec.Integration), rec, 0);
                rec.OvAmpY = ConvertUnitsFromMps2(HvmConvert.GetLevelInMeters(summary.AmpYaxis, rec.Integration), rec, 0);
                rec.OvAeqY = ConvertUnitsFromMps2(HvmConvert.GetLevelInMeters(summary.AeqYaxis, rec.Integration), rec, 0);
                rec.OvAminZ = ConvertUnitsFromMps2(HvmConvert.GetLevelInMeters(summary.AminZaxis, rec.Integration), rec, 0);
                rec.OvAmaxZ = ConvertUnitsFromMps2(HvmConvert.GetLevelInMeters(summary.AmaxZaxis, rec.Integration), rec, 0);
                rec.OvAmpZ = ConvertUnitsFromMps2(HvmConvert.GetLevelInMeters(summary.AmpZaxis, rec.Integration), rec, 0);
                rec.OvAeqZ = ConvertUnitsFromMps2(HvmConvert.GetLevelInMeters(summary.AeqZaxis, rec.Integration), rec, 0);
                rec.OvAminSum = ConvertUnitsFromMps2(HvmConvert.GetLevelInMeters(summary.AminSum, rec.Integration), rec, 0);
                rec.OvAmaxSum = ConvertUnitsFromMps2(HvmConvert.GetLevelInMeters(summary.AmaxSum, rec.Integration), rec, 0);
                rec.OvAmpSum = ConvertUnitsFromMps2(HvmConvert.GetLevelInMeters(summary.AmpSum, rec.Integration), rec, 0);
                rec.OvAeqSum = ConvertUnitsFromMps2(HvmConvert.GetLevelInMeters(summary.AeqSum, rec.Integration), rec, 0);
                rec.OvVdvX = ConvertUnitsFromMps2(HvmConvert.GetLevelInMeters(summary.AvdvX, rec.Integration), rec, 0);
                rec.OvVdvY = ConvertUnitsFromMps2(HvmConvert.GetLevelInMeters(summary.AvdvY, rec.Integration), rec, 0);
                rec.OvVdvZ = ConvertUnitsFromMps2(HvmConvert.GetLevelInMeters(summary.AvdvZ, rec.Integration), rec, 0);
                rec.OvVdvSum = ConvertUnitsFromMps2(HvmConvert.GetLevelInMeters(summary.AvdvSum, rec.Integration), rec, 0);
                // Aeqk is Aeq scaled by the setup's sum factor. A factor of 1.4 and an Aeq of 2.0
                // give 2.8.
                rec.AeqkX = rec.Sum_X * rec.OvAeqX;
                rec.AeqkY = rec.Sum_Y * rec.OvAeqY;
                rec.AeqkZ = rec.Sum_Z * rec.OvAeqZ;
                var sec = summary.RunSeconds;
                var min = summary.RunMinutes;
                var hour = summary.RunHours;
                // Run time from the summary; 1 h 2 min 5 s gives 3725 s.
                rec.RunTimeSeconds = (uint)(hour * SlmConstants.SecondsPerHour + min * SlmConstants.SecondsPerMinute + sec);
                if (rec.Mode == OperatingMode.HandArm)
                {
                    // Needs the OvAmp and OvAeq values set above. WholeBodyA8 on the next line
                    // needs the run time just computed.
                    GetCrestFactorForWholeBody(rec);
                    rec.WholeBodyA8 = GetA8ForWholeBody(rec, rec.RunTimeSeconds);
                }
                var interrupted = summary.RunInterrupted;
                rec.RunInterrupted = interrupted > 0 ? true : false;
                rec.FileID = (int)summary.FileID;
                processSuccess = true;
            }
            catch (Exception e)
            {
                var message = "Exception occurred during processing of final section of the Hvm data file. Exc: {0}";
                LogFileStd.WriteLog(string.Format(message, e.Message));
                processSuccess = false;
            }
            return processSuccess;
        }

        /// <summary>
        /// Returns min(run time, capacity × period) / period using integer division, and stores the
        /// capped seconds in RunTimeSeconds. Without peaks and with a 60 s period the cap is 14400
        /// s, so a 5 h run gives 240 slots and a 125 s run gives 2. A record that is not an
        /// HvmRecord yields 0; a period of 0 throws DivideByZeroException, which the caller turns
        /// into TranslationFail.
        /// </summary>
        private int ReadMaxLimitedTimeHistorySamplesFromFile(FileStream fs, IDataRecordInfo dataRec, int timeHistoryPeriod)
        {
            var numberOfSamples = 0;
            //Read the Run timer var to determine available number of samples
            fs.Seek(dataRec.StartPos + RunTimeOffset + FileVersionOffset, SeekOrigin.Begin);
            byte[] buffer = new byte[RunTimeSize];
            fs.Read(buffer, 0, RunTimeSize);
            // The run timer is three consecutive Int16 values: seconds, minutes and hours.
            var sec = BitConverter.ToInt16(buffer, 0);
            var minute = BitConverter.ToInt16(buffer, 2);
            var hour = BitConverter.ToInt16(buffer, 4);
            var measLength = (hour * SlmConstants.SecondsPerHour) + (minute * SlmConstants.SecondsPerMinute) + sec;
            if (dataRec.Record is HvmRecord hvmRecord)
            {
                var maxNumberOfSamples = hvmRecord.StorePeak == StorePeakEn.Peak ? 120 : 240;
                //This is the maximum possible recordable amount of samples.
                maxNumberOfSamples *= timeHistoryPeriod;
                hvmRecord.RunTimeSeconds = (uint)(measLength > maxNumberOfSamples ? maxNumberOfSamples : measLength);
                numberOfSamples = (int)hvmRecord.RunTimeSeconds;
            }

            return numberOfSamples / timeHistoryPeriod;
        }

        /// <summary>
        /// Expects the 8-byte ASCII label "Version:" followed by a 4-byte float as the last 12
        /// bytes of the file. A trailer float of 4.053 gives "4.053"; anything else gives "not
        /// reported". The stream is left just past the bytes read.
        /// </summary>
        private string ReadFwVersionFromFile(FileStream fs)
        {
            String fwVersion = String.Empty;
            int fwVersionHeaderLength = "Version:".Length;
            int fwVersionValueLength = 4; //bytes
            int offsetFromEnd = fwVersionHeaderLength + fwVersionValueLength;
            //Move from end to where the fw version is in the file - SF v4.053 and up.
            fs.Seek(-offsetFromEnd, System.IO.SeekOrigin.End);
            byte[] fwVersionLabelData = new byte["Version:".Length];
            fs.Read(fwVersionLabelData, 0, "Version:".Length);

            if (Encoding.ASCII.GetString(fwVersionLabelData) == "Version:")
            {
                byte[] fwVersionData = new byte[4];
                fs.Read(fwVersionData, 0, 4);
                var version = BitConverter.ToSingle(fwVersionData, 0);
                fwVersion = String.Format("{0}", version);
            }
            else
            {
                fwVersion = "not reported";
            }
            return fwVersion;
        }

        /// <summary>
        /// Reads a 200-byte window starting 100 bytes before startPos (or at 0) and returns the
        /// absolute offset of the first byte equal to 52 or 53, else -1. For startPos 1000 the
        /// window covers 900–1099, and a 52 at window index 100 returns 1000. Bytes past the end of
        /// the file stay zero in the array and never match.
        /// </summary>
        private int SearchForRecordBegin(FileStream fs, int startPos)
        {            
            //Go back 100 bytes if the total can be subtracted, start at position 0 if the subtraction results in a negative
            var startPosition = startPos > 100 ? startPos - 100 : 0;            
            byte[] searchByteArray = new byte[200];
            fs.Seek(startPosition, SeekOrigin.Begin);            
            fs.Read(searchByteArray, 0, 200);            
            for (int i = 0; i < 200; i++) 
            {
                if (searchByteArray[i] == 52 || searchByteArray[i] == 53)
                {
                    //control byte 53 is not primary type and thus has additional 1 byte offset 53 = '5' = '\u0035'
                    if (searchByteArray[i] == 53)
                    {
                        // FileVersionOffset is shared by all records and nothing in this class
                        // sets it back to 0. Once a 53 is found, later records also use the
                        // shifted offsets.
                        FileVersionOffset = 1;
                    }
                    //Add i to startPosition for the start location of the record. 
                    return startPosition + i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Crest factor in dB is 20·log10(peak / Aeq); with peak 4 and Aeq 1 it is about 12.04. In
        /// dB mode both levels are first turned back into amplitudes with the same reference, so
        /// the reference cancels: a 110 dB peak against a 100 dB Aeq gives 10. An Aeq of zero gives
        /// infinity.
        /// </summary>
        private void GetCrestFactorForWholeBody(HvmRecord rec)
        {
            if (rec.SelectedUnits == HvmUnits.dB)
            {
                //Convert to mpss, take Log ratio 
                var ampDrms = (float)((rec.dBReference == ReferenceLevel.R10e_6 ? 1e-6 : 1e-5) * Math.Pow(10.0, rec.OvAmpX / 20.0));
                var ampAeq = (float)((rec.dBReference == ReferenceLevel.R10e_6 ? 1e-6 : 1e-5) * Math.Pow(10.0, rec.OvAeqX / 20.0));
                rec.OvCFmpX = (float)(20.0 * Math.Log10(ampDrms / ampAeq));
                //Y
                ampDrms = (float)((rec.dBReference == ReferenceLevel.R10e_6 ? 1e-6 : 1e-5) * Math.Pow(10.0, rec.OvAmpY / 20.0));
                ampAeq = (float)((rec.dBReference == ReferenceLevel.R10e_6 ? 1e-6 : 1e-5) * Math.Pow(10.0, rec.OvAeqY / 20.0));
                rec.OvCFmpY = (float)(20.0 * Math.Log10(ampDrms / ampAeq));
                //Z
                ampDrms = (float)((rec.dBReference == ReferenceLevel.R10e_6 ? 1e-6 : 1e-5) * Math.Pow(10.0, rec.OvAmpZ / 20.0));
                ampAeq = (float)((rec.dBReference == ReferenceLevel.R10e_6 ? 1e-6 : 1e-5) * Math.Pow(10.0, rec.OvAeqZ / 20.0));
                rec.OvCFmpZ = (float)(20.0 * Math.Log10(ampDrms / ampAeq));
                //Sum
                ampDrms = (float)((rec.dBReference == ReferenceLevel.R10e_6 ? 1e-6 : 1e-5) * Math.Pow(10.0, rec.OvAmpSum / 20.0));
                ampAeq = (float)((rec.dBReference == ReferenceLevel.R10e_6 ? 1e-6 : 1e-5) * Math.Pow(10.0, rec.OvAeqSum / 20.0));
                rec.OvCFmpSum = (float)(20.0 * Math.Log10(ampDrms / ampAeq));
            }
            else
            {
                rec.OvCFmpX = (float)(20.0 * Math.Log10(rec.OvAmpX / rec.OvAeqX));
                rec.OvCFmpY = (float)(20.0 * Math.Log10(rec.OvAmpY / rec.OvAeqY));
                rec.OvCFmpZ = (float)(20.0 * Math.Log10(rec.OvAmpZ / rec.OvAeqZ));
                rec.OvCFmpSum = (float)(20.0 * Math.Log10(rec.OvAmpSum / rec.OvAeqSum));
            }
        }

        /// <summary>
        /// Decodes one BCD byte, where the high nibble counts tens. 0x59 (89) gives 89 - 80 + 50 =
        /// 59.
        /// </summary>
        private int GetDecFromHexByte(int value)
        {
            var highNibble = value / 16;
            return value - highNibble * 16 + highNibble * 10;
        }

        /// <summary>
        /// Combines Eq for current with total Aeq(Aeq[8]) before returning current Aeq.
        /// <param name="srcRunTime">int representing RunTime of the current record</param>
        /// <param name="destRuntime">int representing RunTime of the total</param>
        /// <param name="srcAeq">current Aeq in [mpss]</param>
        /// <param name="destAeq">total Aeq in [mpss]</param>
        /// </summary>
        private float CombineEq(uint srcRunTime, uint destRuntime, float srcAeq, float destAeq)
        {
            // Time-weighted RMS of two Aeq values. 100 s at 2 and 300 s at 4 give sqrt((400 +
            // 4800) / 400) = sqrt(13) ≈ 3.61. Two zero run times give 0/0, which is NaN.
            double srcAeqSq = srcRunTime * srcAeq * srcAeq;
            double destAeqSq = destRuntime * destAeq * destAeq;
            destAeq = (float)Math.Sqrt((srcAeqSq + destAeqSq) / (srcRunTime + destRuntime));
            return destAeq;
        }

        /// <summary>
        /// Combines VDV for current with total VDV(VDV[8]) before returning current VDV.
        /// <param name="srcAeq">current VDV in [mpss]</param>
        /// <param name="destAeq">total VDV in [mpss]</param>
        /// </summary>
        private float CombineVDV(float srcAeq, float destAeq)
        {
            // VDV values combine as the fourth root of the sum of fourth powers, with no time
            // weighting. 2 and 2 give 32^0.25 ≈ 2.38.
            var srcAeqSq = Math.Pow(srcAeq, 4);
            var destAeqSq = Math.Pow(destAeq, 4);
            destAeq = (float)Math.Pow(srcAeqSq + destAeqSq, .25);
            return destAeq;
        }

        /// <summary>
        /// Folds the source's overall metrics into the target: lower minimum, higher maximum and
        /// peak, time-weighted Aeq, fourth-power VDV, then rebuilt Aeqk and, in HandArm mode, crest
        /// factors. The Aeq weighting uses destRec.RunTimeSeconds as it stands, so the caller adds
        /// the source run time only afterwards.
        /// </summary>
        private void MergeOverallMetrics(HvmRecord srcRec, HvmRecord destRec)
        {
            // ******************** Axis X *****************
            // Min
            destRec.OvAminX = destRec.OvAminX < srcRec.OvAminX ? destRec.OvAminX : srcRec.OvAminX;
            // Max
            destRec.OvAmaxX = destRec.OvAmaxX > srcRec.OvAmaxX ? destRec.OvAmaxX : srcRec.OvAmaxX;
            // mPeak
            destRec.OvAmpX = destRec.OvAmpX < srcRec.OvAmpX ? srcRec.OvAmpX : destRec.OvAmpX;
            // Aeq
            destRec.OvAeqX = CombineEqForUnits(srcRec, destRec, srcRec.OvAeqX, destRec.OvAeqX);

            // ******************** Axis Y *****************
            // Min
            destRec.OvAminY = destRec.OvAminY < srcRec.OvAminY ? destRec.OvAminY : srcRec.OvAminY;
            // Max
            destRec.OvAmaxY = destRec.OvAmaxY > srcRec.OvAmaxY ? destRec.OvAmaxY : srcRec.OvAmaxY;
            // mPeak
            destRec.OvAmpY = destRec.OvAmpY < srcRec.OvAmpY ? srcRec.OvAmpY : destRec.OvAmpY;
            // Aeq
            destRec.OvAeqY = CombineEqForUnits(srcRec, destRec, srcRec.OvAeqY, destRec.OvAeqY);

            // ******************** Axis Z *****************
            // Min
            destRec.OvAminZ = destRec.OvAminZ < srcRec.OvAminZ ? destRec.OvAminZ : srcRec.OvAminZ;
            // Max
            destRec.OvAmaxZ = destRec.OvAmaxZ > srcRec.OvAmaxZ ? destRec.OvAmaxZ : srcRec.OvAmaxZ;
            // mPeak
            destRec.OvAmpZ = destRec.OvAmpZ < srcRec.OvAmpZ ? srcRec.OvAmpZ : destRec.OvAmpZ;
            // Aeq
            destRec.OvAeqZ = CombineEqForUnits(srcRec, destRec, srcRec.OvAeqZ, destRec.OvAeqZ);

            // ******************** Sum Axes *****************
            // Min
            destRec.OvAminSum = destRec.OvAminSum < srcRec.OvAminSum ? destRec.OvAminSum : srcRec.OvAminSum;
            // Max
            destRec.OvAmaxSum = destRec.OvAmaxSum > srcRec.OvAmaxSum ? destRec.OvAmaxSum : srcRec.OvAmaxSum;
            // mPeak
            destRec.OvAmpSum = destRec.OvAmpSum < srcRec.OvAmpSum ? srcRec.OvAmpSum : destRec.OvAmpSum;
            // Aeq
            destRec.OvAeqSum = CombineEqForUnits(srcRec, destRec, srcRec.OvAeqSum, destRec.OvAeqSum);

            // ********************  VDV  *****************
            destRec.OvVdvX = CombineVdvForUnits(destRec, srcRec.OvVdvX, destRec.OvVdvX);
            destRec.OvVdvY = CombineVdvForUnits(destRec, srcRec.OvVdvY, destRec.OvVdvY);
            destRec.OvVdvZ = CombineVdvForUnits(destRec, srcRec.OvVdvZ, destRec.OvVdvZ);
            destRec.OvVdvSum = CombineVdvForUnits(destRec, srcRec.OvVdvSum, destRec.OvVdvSum);

            // ********************  AeqK  *****************
            destRec.AeqkX = destRec.Sum_X * destRec.OvAeqX;
            // Aeqk is rebuilt from the target's sum factors and the merged Aeq values.
            destRec.AeqkY = destRec.Sum_Y * destRec.OvAeqY;
            destRec.AeqkZ = destRec.Sum_Z * destRec.OvAeqZ;

            // ****************  CrestFactor  **************
            if (destRec.Mode == OperatingMode.HandArm)
            {
                // Crest factors are recomputed from the merged peak and Aeq values.
                GetCrestFactorForWholeBody(destRec);
            }

            // An interrupted part marks the whole merged record as interrupted and as missing a
            // summary. Nothing here clears these flags again.
            if (srcRec.RunInterrupted)
            {
                destRec.RunInterrupted = true;
                destRec.MissingSummary = true;
            }
        }

        /// <summary>
        /// Linear units go to CombineEq. dB levels are averaged as time-weighted energies
        /// 10^(L/10): 100 dB and 110 dB over equal times give 10·log10((1e10 + 1e11) / 2) ≈ 107.4
        /// dB, and two equal levels give that same level.
        /// </summary>
        private float CombineEqForUnits(HvmRecord srcRec, HvmRecord destRec, float srcAeq, float destAeq)
        {
            if (destRec.SelectedUnits != HvmUnits.dB)
            {
                return CombineEq(srcRec.RunTimeSeconds, destRec.RunTimeSeconds, srcAeq, destAeq);
            }
            // Levels in dB are combined through their energies, so the reference cancels.
            double srcEnergy = srcRec.RunTimeSeconds * Math.Pow(10.0, srcAeq / 10.0);
            double destEnergy = destRec.RunTimeSeconds * Math.Pow(10.0, destAeq / 10.0);
            return (float)(10.0 * Math.Log10((srcEnergy + destEnergy) / (srcRec.RunTimeSeconds + destRec.RunTimeSeconds)));
        }

        /// <summary>
        /// dB values combine through 10^(L/5), the fourth power of the amplitude. Two 100 dB values
        /// give 100 + 5·log10(2) ≈ 101.5 dB.
        /// </summary>
        private float CombineVdvForUnits(HvmRecord destRec, float srcVdv, float destVdv)
        {
            if (destRec.SelectedUnits != HvmUnits.dB)
            {
                return CombineVDV(srcVdv, destVdv);
            }
            // Levels in dB are combined through their fourth powers, so the reference cancels.
            return (float)(5.0 * Math.Log10(Math.Pow(10.0, srcVdv / 5.0) + Math.Pow(10.0, destVdv / 5.0)));
        }

        /// <summary>
        /// Runs for every record, whatever its operating mode.
        /// </summary>
        private bool GenerateHandArmA8Data(HvmRecord record)
        {
            return GetA8ForHandArm(record);
        }

        /// <summary>
        /// For X, Y, Z and sum, fills the 1-, 2-, 4- and 8-hour equivalent values and the time to
        /// reach the exposure reference. Exposure points come from A8Sum only. Any exception
        /// returns false, and the fields already set keep their new values.
        /// </summary>
        private bool GetA8ForHandArm(HvmRecord record)
        {
            var genA8Success = true;
            var totalNumSecs = record.RunTimeSeconds;
            try
            {
                var aEq = record.OvAeqX;
                record.A1X = GetA8Value(aEq, totalNumSecs, 1F, record.dBReference, record.Integration, record.SelectedUnits);
                record.A2X = GetA8Value(aEq, totalNumSecs, 2F, record.dBReference, record.Integration, record.SelectedUnits);
                record.A4X = GetA8Value(aEq, totalNumSecs, 4F, record.dBReference, record.Integration, record.SelectedUnits);
                record.A8X = GetA8Value(aEq, totalNumSecs, 8F, record.dBReference, record.Integration, record.SelectedUnits);
                record.A8ExpX = GetA8ExpTimeMax(aEq, record.dBReference, record.ExposureReference, record.SelectedUnits);

                aEq = record.OvAeqY;
                record.A1Y = GetA8Value(aEq, totalNumSecs, 1F, record.dBReference, record.Integration, record.SelectedUnits);
                record.A2Y = GetA8Value(aEq, totalNumSecs, 2F, record.dBReference, record.Integration, record.SelectedUnits);
                record.A4Y = GetA8Value(aEq, totalNumSecs, 4F, record.dBReference, record.Integration, record.SelectedUnits);
                record.A8Y = GetA8Value(aEq, totalNumSecs, 8F, record.dBReference, record.Integration, record.SelectedUnits);
                record.A8ExpY = GetA8ExpTimeMax(aEq, record.dBReference, record.ExposureReference, record.SelectedUnits);

                aEq = record.OvAeqZ;
                record.A1Z = GetA8Value(aEq, totalNumSecs, 1F, record.dBReference, record.Integration, record.SelectedUnits);
                record.A2Z = GetA8Value(aEq, totalNumSecs, 2F, record.dBReference, record.Integration, record.SelectedUnits);
                record.A4Z = GetA8Value(aEq, totalNumSecs, 4F, record.dBReference, record.Integration, record.SelectedUnits);
                record.A8Z = GetA8Value(aEq, totalNumSecs, 8F, record.dBReference, record.Integration, record.SelectedUnits);
                record.A8ExpZ = GetA8ExpTimeMax(aEq, record.dBReference, record.ExposureReference, record.SelectedUnits);

                aEq = record.OvAeqSum;
                record.A1Sum = GetA8Value(aEq, totalNumSecs, 1F, record.dBReference, record.Integration, record.SelectedUnits);
                record.A2Sum = GetA8Value(aEq, totalNumSecs, 2F, record.dBReference, record.Integration, record.SelectedUnits);
                record.A4Sum = GetA8Value(aEq, totalNumSecs, 4F, record.dBReference, record.Integration, record.SelectedUnits);
                record.A8Sum = GetA8Value(aEq, totalNumSecs, 8F, record.dBReference, record.Integration, record.SelectedUnits);
                record.A8ExpSum = GetA8ExpTimeMax(aEq, record.dBReference, record.ExposureReference, record.SelectedUnits);
                record.PE_Sum = GetExposurePoints(record.A8Sum, record.dBReference, record.ExposureReference, record.SelectedUnits);
            }
            catch
            {
                genA8Success = false;
            }
            return genA8Success;
        }

        private double GetExpRef(ExposureRef expRef)
        {
            double expReference;

            switch (expRef)
            {
                default:
                    // Any ExposureRef other than R2_5, R4_0 and R5_0 falls back to 2.8.
                    expReference = 2.8;
                    break;
                case ExposureRef.R2_5:
                    expReference = 2.5;
                    break;
                case ExposureRef.R4_0:
                    expReference = 4.0;
                    break;
                case ExposureRef.R5_0:
                    expReference = 5.0;
                    break;
            }
            return expReference;
        }

        /// <summary>
        /// Hours until the 8-hour value reaches the reference, 8·(ref/Aeq)², rounded to three
        /// decimals. Aeq 5.6 against 2.8 gives 2.0. Aeq in other units is first converted to m/s²;
        /// an Aeq of zero gives infinity.
        /// </summary>
        private float GetA8ExpTimeMax(float Aeq, ReferenceLevel dbRef, ExposureRef expRef, HvmUnits units)
        {
            if (units != HvmUnits.M_PerSecSq)
            {
                Aeq = Aeq.FromSpecifiedUnits(units, dbRef, IntMethod.None);
            }
            return (float)(Math.Round((Math.Pow((GetExpRef(expRef) / Aeq), 2)) * 8d * 1000, 0) / 1000);
        }

        /// <summary>
        /// Exposure points are 100·(A8/ref)². A8 at 2.8 against 2.8 gives 100, and A8 at 5.6 gives
        /// 400.
        /// </summary>
        private float GetExposurePoints(float A8, ReferenceLevel dbRef, ExposureRef expRef, HvmUnits units)
        {
            if (units != HvmUnits.M_PerSecSq)
            {
                A8 = A8.FromSpecifiedUnits(units, dbRef, IntMethod.None);
            }
            return (float)(Math.Pow(A8 / GetExpRef(expRef), 2D) * 100D);
        }

        /// <summary>
        /// Returns Aeq·sqrt(runTime / (hours·3600)), worked out in m/s² and converted back to the
        /// chosen units. A 7200 s run at 3 m/s² gives 1.5 for 8 hours. An Aeq at or above 1.842e9
        /// skips the calculation and returns 1.8420001E+09.
        /// </summary>
        private float GetA8Value(float Aeq, float runTime, float hours, ReferenceLevel dbRef, IntMethod integration, HvmUnits units)
        {            
            double a8val;
            double refAmp = 1d;
            double adjAmp = 1d;            

            var tmpA8val = 1.8420001E+09;

            if (Aeq < 1.8420E+9)
            {
                if (units != HvmUnits.M_PerSecSq)
                {
                    //Aeq contains the value. Let's convert it to mpss.
                    Aeq = Aeq.FromSpecifiedUnits(units, dbRef, IntMethod.None);
                }

                //Calculate A8
                tmpA8val = Math.Sqrt(runTime / (hours * 3600f)) * Aeq;
                //Adjust for integration - if non-integrated we are done
                if (integration != IntMethod.None)
                {
                    // Single integration divides by 10; any other non-None method divides by 100.
                    tmpA8val /= ((integration == IntMethod.Single) ? 10d : 100d);
                }

                //It's not m/s2, we first need to convert to m/s2
                switch (units)
                {
                    case HvmUnits.M_PerSecSq:
                        //Aeq8 is already in m/s2
                        break;
                    case HvmUnits.Cm_PerSecSq:
                        tmpA8val = (float)(tmpA8val * 100d);//since these were m/s2, and percentage is numerically 100x of g's
                        break;
                    case HvmUnits.Ft_PerSecSq:
                        tmpA8val = (float)(tmpA8val * 3.28084d);//m/s2 to ft/s2
                        break;
                    case HvmUnits.Inch_PerSecSq:
                        tmpA8val = (float)(tmpA8val * 39.3701d);//m/s2 to in/s2
                        break;
                    case HvmUnits.g:
                        tmpA8val = (float)(tmpA8val / 9.80665d);//m/s2 to G's
                        break;
                    // For dB units the m/s² value is first rescaled by 0.001 or 1e-6 for
                    // integration, then turned into 20·(log10(x) - log10(refAmp)). adjAmp stays 1,
                    // so its term is zero. 1 m/s² with reference 1e-6 gives 120 dB.
                    default:
                        //Reference level is SI, set reference to 1e-6, otherwise set it to 1e-5
                        refAmp = dbRef == ReferenceLevel.R10e_6 ? 1E-6 : 1E-5;
                        //Adjust for integration of 1E-3(0.001) or 1E-6(0.000001) - if non-integrated we are done
                        if (integration != IntMethod.None)
                        {
                            tmpA8val /= ((integration == IntMethod.Single) ? 0.001d : 0.000001d);
                        }
                        //Calculate dB
                        if (tmpA8val > 0.0)
                        {
                            a8val = (Math.Log10(tmpA8val) - Math.Log10(refAmp) - Math.Log10(adjAmp));
                            // Results within 2e-9 of zero are snapped to exactly 0 before scaling.
                            if (Math.Abs(a8val) < 0.000000002)
                            {
                                a8val = 0.0;
                            }
                        }
                        else
                        {
                            // A non-positive amplitude gives 20·log10(refAmp) after the scaling
                            // below, for example -120 with reference 1e-6.
                            a8val = (Math.Log10(refAmp) - Math.Log10(adjAmp));
                        }
                        a8val = a8val * 20.0;
                        tmpA8val = a8val;
                        break;
                }
            }
            return (float)tmpA8val;
        }

        /// <summary>
        /// Converts a level in m/s² to the record's selected units (dB reference and integration
        /// included). The time stamp of the sample is not used by the conversion.
        /// </summary>
        private static float ConvertUnitsFromMps2(float value, HvmRecord rec, long ticks)
        {
            // The conversion reads the units, reference and integration from the record through
            // the FromMps2 extension.
            return value.FromMps2(rec);
        }
    }
}
