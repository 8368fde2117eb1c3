/*
 * Converts legacy calibration data into new result records for the frequency modulation,
 * narrowband, broadband, speech and ambient tests, and stages each record on the matching set of
 * the database context. Each per-test entry method walks the legacy transducer indexes, keeps only
 * results the legacy test/transducer matrix allows and that carry a reportable outcome, and calls
 * a builder overload that returns a populated entity or null. The builders derive hearing levels
 * from measured SPL through ConvertMeasuredSplToHearingLevel and GetLegacyRetSpl, and drop any
 * record whose arrays hold no value above zero. Along the way the entry methods fold pass/fail
 * outcomes into the caller's testResults bytes and set per-transducer bits in testSelected through
 * SetTestSelected.
 */
using BrireTo.SDK.LorvaDex.Core;
using System;
using System.Linq;
using System.Runtime.Versioning;
using System.Windows;

using BrireTo.Modules.VelbeLix.DataAccess;

namespace BrireTo.Modules.VelbeLix
{
    public partial class AuditImport : IDisposable
    {
        #region TestData Processing

        /// <summary>
        /// Builds left and right frequency modulation records for each legacy transducer, attaches
        /// them to the suite result, and updates the status and selection arrays the caller passes
        /// in. The records are only added to the context; nothing here saves it.
        /// </summary>
        private void AddFreqModulationResults(AudCalContext db, TestSuiteResult tsr, CalData calData,
            ref int[,] testResults, ref int[] testSelected)
        {
            FreqModulationResult item = null;
            int trans = 0;
            int tStd = (int)StdTestTypes.FreqModulation;
            int test = (int)TestType.FrequencyModulation;
            int trans2 = 0;
            // Read once, so every record created in this call carries the same CreatedOn and
            // LastModified value.
            long ct = GetUnixTimestamp();
            int tResultNdx = 0;

            // Loops over legacy transducer indexes; the legacy index is used for the source arrays
            // and the mapped index trans2 for the new records and the status arrays.
            for (trans = 0; trans < (int)LegacyTransducerType.Count; ++trans)
            {
                // Freq Modulation Test References & Results
                tResultNdx = tStd * LastLegacyTrans + trans;
                // TestResults is a flattened table indexed as tStd * LastLegacyTrans + trans; for
                // example tStd = 2, LastLegacyTrans = 5 and trans = 3 give 13. A transducer is
                // processed only when the matrix enables it for this test and its result is
                // neither 0 nor the unreported marker.
                if (LegacyTestTransducerMatrix[tStd, trans] && 0 != calData.TestResults[tResultNdx] &&
                    LegacyUnreportedResult != calData.TestResults[tResultNdx])
                {
                    // Maps the legacy transducer index onto the index used by TransducerType,
                    // testResults and testSelected.
                    trans2 = _transTypeMap[trans];
                    // The flag is true only when this legacy transducer has an entry in the map;
                    // in that case the entry's transducer and receiver set ids are copied onto
                    // every record built below.
                    bool binaural = _transReceiverSetMap.TryGetValue((LegacyTransducerType)trans, out TransducerReceiverSetIdPair transRecvRow);

                    // Guards the index into the left-side array, and the status update below sits
                    // inside this guard, so a short array leaves both the record and the left
                    // status byte untouched.
                    if (trans < calData.FreqMod.Length)
                    {
                        var freqModData = calData.FreqMod[trans];
                        // Returns null when none of the four value arrays holds a value above
                        // zero, and then no record is added and no selection bit is set.
                        item = AddFreqModulationResults(freqModData);
                        if (null != item)
                        {
                            // Both the navigation property and the foreign key id are filled so
                            // the record links to the suite result either way.
                            item.TestSuiteResult = tsr;
                            item.TestSuiteResultId = tsr.Id;
                            item.TransducerType = trans2;
                            item.SideTested = (int)TestSide.Left;
                            item.CreatedOn = ct;
                            item.LastModified = ct;

                            if (binaural)
                            {
                                item.TransducerId = transRecvRow.transducerId;
                                item.ReceiverSetId = transRecvRow.receiverSetId;
                            }

                            // Only stages the insert; saving the context is left to the caller.
                            db.FreqModulationResults.Add(item);

                            // Marks this test as present for the mapped transducer; the bit is set
                            // only when a record was actually built.
                            SetTestSelected(trans2, test, ref testSelected);
                        }

                        // The left outcome lives in bits 0 to 7: a pass ORs in 6, a fail ORs in 5,
                        // and any other value clears the byte. Starting from 0, a pass leaves 6.
                        // Because pass and fail only OR bits in, earlier bits in the byte stay
                        // set.
                        testResults[test, trans2] = calData.TestResults[tResultNdx] == LegacyPassResult ? testResults[test, trans2] | 6 :
                            (calData.TestResults[tResultNdx] == LegacyFailResult ? testResults[test, trans2] | 5 : testResults[test, trans2] & ~255);
                    }

                    // Same flow for the right side against FreqModR, writing the side as Right.
                    if (trans < calData.FreqModR.Length)
                    {
                        var freqModData = calData.FreqModR[trans];
                        item = AddFreqModulationResults(freqModData);
                        if (null != item)
                        {
                            item.TestSuiteResult = tsr;
                            item.TestSuiteResultId = tsr.Id;
                            item.TransducerType = trans2;
                            item.SideTested = (int)TestSide.Right;
                            item.CreatedOn = ct;
                            item.LastModified = ct;

                            if (binaural)
                            {
                                item.TransducerId = transRecvRow.transducerId;
                                item.ReceiverSetId = transRecvRow.receiverSetId;
                            }

                            db.FreqModulationResults.Add(item);

                            SetTestSelected(trans2, test, ref testSelected);
                        }

                        // The right outcome uses bits 8 to 15 with the same values, so a right
                        // pass from 0 gives 6 << 8 = 1536 and leaves the left byte as it was.
                        testResults[test, trans2] = calData.TestResults[tResultNdx] == LegacyPassResult ? testResults[test, trans2] | (6 << 8) :
                            (calData.TestResults[tResultNdx] == LegacyFailResult ? testResults[test, trans2] | (5 << 8) : testResults[test, trans2] & ~(255 << 8));
                    }
                }
            }
        }

        /// <summary>
        /// Builds an unattached frequency modulation record from one legacy entry, or returns null
        /// when validation fails; the caller fills in the links, side and timestamps.
        /// </summary>
        private FreqModulationResult AddFreqModulationResults(FreqModulationData item)
        {
            FreqModulationResult ret = null;

            // The flag arrays are rebuilt at a fixed length of 39, so shorter sources are padded
            // with zeros and longer ones are cut.
            int[] flag0 = new int[39];
            int[] flag1 = new int[39];

            // The copy is bounded by Flag0's length alone, and Flag1 is read at the same indexes.
            for (int i = 0; i < 39 && i < item.Flag0.Length; ++i)
            {
                flag0[i] = item.Flag0[i];
                flag1[i] = item.Flag1[i];
            }

            // Only the four value arrays are checked; the flag arrays play no part in deciding
            // whether a record is built.
            if (ValidateFreqModulationResults(item))
            {
                // Every array drops its first two elements before serialization, so a 39-entry
                // flag array is stored as 37 values.
                ret = new FreqModulationResult()
                {
                    Id = GetNewId(KeyToken),
                    Frequency = TaldeFen.ToByteArray(item.Frequency.Skip(2).ToArray()),
                    ModulationRate = TaldeFen.ToByteArray(item.ModulationRate.Skip(2).ToArray()),
                    MinFrequency = TaldeFen.ToByteArray(item.MinFrequency.Skip(2).ToArray()),
                    MaxFrequency = TaldeFen.ToByteArray(item.MaxFrequency.Skip(2).ToArray()),
                    Flag0 = TaldeFen.ToByteArray(flag0.Skip(2).ToArray()),
                    Flag1 = TaldeFen.ToByteArray(flag1.Skip(2).ToArray()),
                    IncidenceAngle = (int)IncidenceAngle.Zero
                };
            }

            return ret;
        }

        /// <summary>
        /// OR-combines the checks, so a single array with any value above zero is enough; when all
        /// four arrays are empty or hold only zero or negative values, the result is false.
        /// </summary>
        private bool ValidateFreqModulationResults(FreqModulationData item)
        {
            var ret = false;

            ret = ret || ValidateFloatValues(item.Frequency);
            ret = ret || ValidateFloatValues(item.ModulationRate);
            ret = ret || ValidateFloatValues(item.MinFrequency);
            ret = ret || ValidateFloatValues(item.MaxFrequency);

            return ret;
        }


        /// <summary>
        /// Works like the frequency modulation entry method for the left and right narrowband
        /// arrays, then adds a separate binaural pass for the speaker transducer whose outcome is
        /// kept in its own status byte.
        /// </summary>
        private void AddNarrowBandResults(AudCalContext db, TestSuiteResult tsr, CalData calData,
            ref int[,] testResults, ref int[] testSelected)
        {
            NarrowBandResult item = null;
            int trans = 0;
            // Narrowband Level
            int tStd = (int)StdTestTypes.NarrowBand;
            int test = (int)TestType.NarrowBandLevel;
            int trans2 = 0;
            long ct = GetUnixTimestamp();
            int tResultNdx = 0;

            for (trans = 0; trans < (int)LegacyTransducerType.Count; ++trans)
            {
                // Narrowband Level Test References & Results
                tResultNdx = tStd * LastLegacyTrans + trans;
                if (LegacyTestTransducerMatrix[tStd, trans] && 0 != calData.TestResults[tResultNdx] &&
                    LegacyUnreportedResult != calData.TestResults[tResultNdx])
                {
                    trans2 = _transTypeMap[trans];
                    bool binaural = _transReceiverSetMap.TryGetValue((LegacyTransducerType)trans, out TransducerReceiverSetIdPair transRecvRow);

                    if (trans < calData.NarrowBand.Length)
                    {
                        // The builder picks the source array from the side, so the guard above
                        // must match the array the side selects.
                        item = AddNarrowBandResults(calData, trans, TestSide.Left);
                        if (null != item)
                        {
                            item.TestSuiteResult = tsr;
                            item.TestSuiteResultId = tsr.Id;
                            item.TransducerType = trans2;
                            item.SideTested = (int)TestSide.Left;
                            item.CreatedOn = ct;
                            item.LastModified = ct;

                            if (binaural)
                            {
                                item.TransducerId = transRecvRow.transducerId;
                                item.ReceiverSetId = transRecvRow.receiverSetId;
                            }

                            db.NarrowBandResults.Add(item);

                            SetTestSelected(trans2, test, ref testSelected);
                        }

                        // Left outcome in bits 0 to 7, using the same pass/fail/clear rule as the
                        // other tests.
                        testResults[test, trans2] = calData.TestResults[tResultNdx] == LegacyPassResult ? testResults[test, trans2] | 6 :
                            (calData.TestResults[tResultNdx] == LegacyFailResult ? testResults[test, trans2] | 5 : testResults[test, trans2] & ~255);
                    }

                    if (trans < calData.NarrowBandR.Length)
                    {
                        item = AddNarrowBandResults(calData, trans, TestSide.Right);
                        if (null != item)
                        {
                            item.TestSuiteResult = tsr;
                            item.TestSuiteResultId = tsr.Id;
                            item.TransducerType = trans2;
                            item.SideTested = (int)TestSide.Right;
                            item.CreatedOn = ct;
                            item.LastModified = ct;

                            if (binaural)
                            {
                                item.TransducerId = transRecvRow.transducerId;
                                item.ReceiverSetId = transRecvRow.receiverSetId;
                            }

                            db.NarrowBandResults.Add(item);

                            SetTestSelected(trans2, test, ref testSelected);
                        }

                        testResults[test, trans2] = calData.TestResults[tResultNdx] == LegacyPassResult ? testResults[test, trans2] | (6 << 8) :
                            (calData.TestResults[tResultNdx] == LegacyFailResult ? testResults[test, trans2] | (5 << 8) : testResults[test, trans2] & ~(255 << 8));
                    }
                }
            }

            // After the loop, the speaker index is checked once more against the same matrix and
            // result rules for the binaural measurement, which reads NarrowBandB rather than an
            // indexed array.
            trans = (int)LegacyTransducerType.Speaker;
            tResultNdx = tStd * LastLegacyTrans + trans;
            if (LegacyTestTransducerMatrix[tStd, trans] && 0 != calData.TestResults[tResultNdx] &&
                LegacyUnreportedResult != calData.TestResults[tResultNdx])
            {
                bool binaural = _transReceiverSetMap.TryGetValue((LegacyTransducerType)trans, out TransducerReceiverSetIdPair transRecvRow);

                // Passing Binaural makes the builder read NarrowBandB and compute the hearing
                // level with the speaker's binaural reference when that entry's Binaural flag is
                // set.
                item = AddNarrowBandResults(calData, trans, TestSide.Binaural);
                if (null != item)
                {
                    item.TestSuiteResult = tsr;
                    item.TestSuiteResultId = tsr.Id;
                    // The binaural record is not tied to a mapped transducer type, so it is stored
                    // as NA.
                    item.TransducerType = (int)TransducerType.NA;
                    item.SideTested = (int)TestSide.Binaural;
                    item.CreatedOn = ct;
                    item.LastModified = ct;

                    if (binaural)
                    {
                        item.TransducerId = transRecvRow.transducerId;
                        item.ReceiverSetId = transRecvRow.receiverSetId;
                    }

                    db.NarrowBandResults.Add(item);

                    SetTestSelected(trans2, test, ref testSelected);
                }

                // The binaural outcome goes into bits 16 to 23, so a pass from 0 gives 6 << 16 =
                // 393216 and leaves the left and right bytes unchanged.
                testResults[test, trans2] = calData.TestResults[tResultNdx] == LegacyPassResult ? testResults[test, trans2] | (6 << 16) :
                    (calData.TestResults[tResultNdx] == LegacyFailResult ? testResults[test, trans2] | (5 << 16) : testResults[test, trans2] & ~(255 << 16));
            }
        }


        /// <summary>
        /// Builds one narrowband record for the given side, converting measured SPL to hearing
        /// level before validation.
        /// </summary>
        private NarrowBandResult AddNarrowBandResults(CalData calData, int trans, TestSide side)
        {
            NarrowBandResult ret = null;

            // A side whose integer value is 0 selects the left array, Right selects NarrowBandR,
            // and any other side selects the single NarrowBandB entry, where trans is not used for
            // the lookup.
            NarrowBandData item = ((int)side == 0 ? calData.NarrowBand[trans] : 
                TestSide.Right == side ? calData.NarrowBandR[trans] : calData.NarrowBandB);
            // Each hearing level entry is the measured SPL at that index minus the reference at
            // the same index, and the narrowband correction is included in that reference.
            float[] hearingLevel = ConvertMeasuredSplToHearingLevel(calData, trans, LegacyTestType.NarrowBandLevel, side, item.MeasuredSpl);

            // Padded or cut to 39 entries in the same way as the flag arrays in the frequency
            // modulation builder.
            int[] selectedHL = new int[39];
            for (int i = 0; i < 39 && i < item.SelectedHL.Length; ++i)
            {
                selectedHL[i] = item.SelectedHL[i];
            }

            // The record is kept if the measured SPL or the hearing level has any value above
            // zero, or if ValidateIntValues accepts the selected levels.
            if (ValidateNarrowBandResults(item.MeasuredSpl, hearingLevel, selectedHL))
            {
                // All three arrays drop their first two entries before they are stored; the
                // incidence angle is translated from its legacy form.
                ret = new NarrowBandResult()
                {
                    Id = GetNewId(KeyToken),
                    MeasuredSPL = TaldeFen.ToByteArray(item.MeasuredSpl.Skip(2).ToArray()),
                    HearingLevel = TaldeFen.ToByteArray(hearingLevel.Skip(2).ToArray()),
                    SelectedHL = TaldeFen.ToByteArray(selectedHL.Skip(2).ToArray()),
                    IsForehead = item.Forehead,
                    IncidenceAngle = (int)ConvertLegacyIncidenceAngle((LegacyIncidenceAngle)item.IncidenceAngle)
                };
            }
            return ret;
        }

        private bool ValidateNarrowBandResults(float[] measuredSpl, float[] hearingLevel, int[] selectedHL)
        {
            var ret = false;

            ret = ret || ValidateFloatValues(measuredSpl);
            ret = ret || ValidateFloatValues(hearingLevel);
            ret = ret || ValidateIntValues(selectedHL);

            return ret;
        }


        /// <summary>
        /// Same left/right loop as the other tests, but there is no binaural speaker pass, so only
        /// bits 0 to 15 of the status are touched.
        /// </summary>
        void AddBroadBandResults(AudCalContext db, TestSuiteResult tsr, CalData calData,
            ref int[,] testResults, ref int[] testSelected)
        {
            BroadBandResult item = null;
            int trans = 0;
            int tStd = (int)StdTestTypes.BroadBand;
            int test = (int)TestType.BroadBandNoise;
            int trans2 = 0;
            long ct = GetUnixTimestamp();
            int tResultNdx = 0;

            for (trans = 0; trans < (int)LegacyTransducerType.Count; ++trans)
            {
                // Broadband Level Test References & Results
                tResultNdx = tStd * LastLegacyTrans + trans;
                if (LegacyTestTransducerMatrix[tStd, trans] && 0 != calData.TestResults[tResultNdx] &&
                    LegacyUnreportedResult != calData.TestResults[tResultNdx])
                {
                    trans2 = _transTypeMap[trans];
                    bool binaural = _transReceiverSetMap.TryGetValue((LegacyTransducerType)trans, out TransducerReceiverSetIdPair transRecvRow);

                    if (trans < calData.BroadBand.Length)
                    {
                        item = AddBroadBandResults(calData, trans, TestSide.Left);
                        if (null != item)
                        {
                            item.TestSuiteResult = tsr;
                            item.TestSuiteResultId = tsr.Id;
                            item.TransducerType = trans2;
                            item.SideTested = (int)TestSide.Left;
                            item.CreatedOn = ct;
                            item.LastModified = ct;

                            if (binaural)
                            {
                                item.TransducerId = transRecvRow.transducerId;
                                item.ReceiverSetId = transRecvRow.receiverSetId;
                            }

                            db.BroadBandResults.Add(item);

                            SetTestSelected(trans2, test, ref testSelected);
                        }

                        testResults[test, trans2] = calData.TestResults[tResultNdx] == LegacyPassResult ? testResults[test, trans2] | 6 :
                            (calData.TestResults[tResultNdx] == LegacyFailResult ? testResults[test, trans2] | 5 : testResults[test, trans2] & ~255);
                    }

                    if (trans < calData.BroadBandR.Length)
                    {
                        item = AddBroadBandResults(calData, trans, TestSide.Right);
                        if (null != item)
                        {
                            item.TestSuiteResult = tsr;
                            item.TestSuiteResultId = tsr.Id;
                            item.TransducerType = trans2;
                            item.SideTested = (int)TestSide.Right;
                            item.CreatedOn = ct;
                            item.LastModified = ct;

                            if (binaural)
                            {
                                item.TransducerId = transRecvRow.transducerId;
                                item.ReceiverSetId = transRecvRow.receiverSetId;
                            }

                            db.BroadBandResults.Add(item);

                            SetTestSelected(trans2, test, ref testSelected);
                        }

                        testResults[test, trans2] = calData.TestResults[tResultNdx] == LegacyPassResult ? testResults[test, trans2] | (6 << 8) :
                            (calData.TestResults[tResultNdx] == LegacyFailResult ? testResults[test, trans2] | (5 << 8) : testResults[test, trans2] & ~(255 << 8));
                    }
                }
            }
        }


        /// <summary>
        /// Builds one broadband record; unlike the narrowband and speech builders it has no
        /// binaural branch.
        /// </summary>
        private BroadBandResult AddBroadBandResults(CalData calData, int trans, TestSide side)
        {
            BroadBandResult ret = null;

            // Any side other than 0 reads BroadBandR, so Binaural would also read the right array.
            BroadBandData item = ((int)side == 0 ? calData.BroadBand[trans] : calData.BroadBandR[trans]);
            // Reshapes the legacy FFT data into a 3 by LegacyFftSamples float grid, which is later
            // packed back with the same dimensions for storage.
            float[,] fftData = this.ConvertLegacyFftData(item.FFTData, 3, LegacyFftSamples);
            // Hearing level is derived from SplAt1000Hz using the broadband rule: entries at or
            // below 10 stay 0, and the others subtract the index-12 reference plus 12.5.
            float[] hearingLevel = ConvertMeasuredSplToHearingLevel(calData, trans, LegacyTestType.BroadBandNoise, side, item.SplAt1000Hz);
            

            // Passes if SplAt1000Hz, the derived hearing level, or the raw FFT data has any value
            // above zero.
            if (ValidateBroadBandResults(item, hearingLevel))
            {
                // Unlike the frequency modulation and narrowband records, these arrays are stored
                // without dropping their first two entries.
                ret = new BroadBandResult()
                {
                    Id = GetNewId(KeyToken),
                    SplAt1000Hz = TaldeFen.ToByteArray(item.SplAt1000Hz),
                    HearingLevel = TaldeFen.ToByteArray(hearingLevel),
                    SelectedHL = item.SelectedHL,
                    DataType = (int)item.Is1000Hz,
                    FftData = this.PrepareMultiDimArray(fftData, 3, LegacyFftSamples),
                    IncidenceAngle = (int)IncidenceAngle.Zero
                };
            }
            return ret;
        }

        private bool ValidateBroadBandResults(BroadBandData item, float[] hearingLevel)
        {
            var ret = false;

            ret = ret || ValidateFloatValues(item.SplAt1000Hz);
            ret = ret || ValidateFloatValues(hearingLevel);
            ret = ret || ValidateFloatValues(item.FFTData);

            return ret;
        }


        /// <summary>
        /// Same structure as the narrowband entry method, including the trailing binaural speaker
        /// pass into bits 16 to 23, but it writes speech records.
        /// </summary>
        void AddSpeechResults(AudCalContext db, TestSuiteResult tsr, CalData calData,
            ref int[,] testResults, ref int[] testSelected)
        {
            SpeechResult item = null;
            int trans = 0;
            int tStd = (int)StdTestTypes.Speech;
            int test = (int)TestType.Speech;
            int trans2 = 0;
            long ct = GetUnixTimestamp();
            int tResultNdx = 0;

            for (trans = 0; trans < (int)LegacyTransducerType.Count; ++trans)
            {
                // Speech Level Test References & Results
                tResultNdx = tStd * LastLegacyTrans + trans;
                if (LegacyTestTransducerMatrix[tStd, trans] && 0 != calData.TestResults[tResultNdx] &&
                    LegacyUnreportedResult != calData.TestResults[tResultNdx])
                {
                    trans2 = _transTypeMap[trans];
                    bool binaural = _transReceiverSetMap.TryGetValue((LegacyTransducerType)trans, out TransducerReceiverSetIdPair transRecvRow);

                    if (trans < calData.Speech.Length)
                    {
                        item = AddSpeechResults(calData, trans, TestSide.Left);
                        if (null != item)
                        {
                            item.TestSuiteResult = tsr;
                            item.TestSuiteResultId = tsr.Id;
                            item.TransducerType = trans2;
                            item.SideTested = (int)TestSide.Left;
                            item.CreatedOn = ct;
                            item.LastModified = ct;

                            if (binaural)
                            {
                                item.TransducerId = transRecvRow.transducerId;
                                item.ReceiverSetId = transRecvRow.receiverSetId;
                            }

                            db.SpeechResults.Add(item);

                            SetTestSelected(trans2, test, ref testSelected);
                        }

                        testResults[test, trans2] = calData.TestResults[tResultNdx] == LegacyPassResult ? testResults[test, trans2] | 6 :
                            (calData.TestResults[tResultNdx] == LegacyFailResult ? testResults[test, trans2] | 5 : testResults[test, trans2] & ~255);
                    }

                    if (trans < calData.SpeechR.Length)
                    {
                        item = AddSpeechResults(calData, trans, TestSide.Right);
                        if (null != item)
                        {
                            item.TestSuiteResult = tsr;
                            item.TestSuiteResultId = tsr.Id;
                            item.TransducerType = trans2;
                            item.SideTested = (int)TestSide.Right;
                            item.CreatedOn = ct;
                            item.LastModified = ct;

                            if (binaural)
                            {
                                item.TransducerId = transRecvRow.transducerId;
                                item.ReceiverSetId = transRecvRow.receiverSetId;
                            }

                            db.SpeechResults.Add(item);

                            SetTestSelected(trans2, test, ref testSelected);
                        }

                        testResults[test, trans2] = calData.TestResults[tResultNdx] == LegacyPassResult ? testResults[test, trans2] | (6 << 8) :
                            (calData.TestResults[tResultNdx] == LegacyFailResult ? testResults[test, trans2] | (5 << 8) : testResults[test, trans2] & ~(255 << 8));
                    }
                }
            }

            // A second check at the speaker index for the binaural speech measurement held in
            // SpeechB.
            trans = (int)LegacyTransducerType.Speaker;
            tResultNdx = tStd * LastLegacyTrans + trans;
            if (LegacyTestTransducerMatrix[tStd, trans] && 0 != calData.TestResults[tResultNdx] &&
                LegacyUnreportedResult != calData.TestResults[tResultNdx])
            {
                bool binaural = _transReceiverSetMap.TryGetValue((LegacyTransducerType)trans, out TransducerReceiverSetIdPair transRecvRow);

                item = AddSpeechResults(calData, trans, TestSide.Binaural);
                if (null != item)
                {
                    item.TestSuiteResult = tsr;
                    item.TestSuiteResultId = tsr.Id;
                    item.TransducerType = (int)TransducerType.NA;
                    item.SideTested = (int)TestSide.Binaural;
                    item.CreatedOn = ct;
                    item.LastModified = ct;

                    if (binaural)
                    {
                        item.TransducerId = transRecvRow.transducerId;
                        item.ReceiverSetId = transRecvRow.receiverSetId;
                    }

                    db.SpeechResults.Add(item);

                    SetTestSelected(trans2, test, ref testSelected);
                }

                testResults[test, trans2] = calData.TestResults[tResultNdx] == LegacyPassResult ? testResults[test, trans2] | (6 << 16) :
                    (calData.TestResults[tResultNdx] == LegacyFailResult ? testResults[test, trans2] | (5 << 16) : testResults[test, trans2] & ~(255 << 16));
            }
        }

        /// <summary>
        /// Builds one speech record for the side, after validation and after replacing zero
        /// readings with the invalid marker.
        /// </summary>
        private SpeechResult AddSpeechResults(CalData calData, int trans, TestSide side)
        {
            SpeechResult ret = null;

            // Side 0 picks Speech, Right picks SpeechR, and any other side picks the single
            // SpeechB entry.
            SpeechData item = ((int)side == 0 ? calData.Speech[trans] : 
                TestSide.Right == side ? calData.SpeechR[trans] : calData.SpeechB);
            float[] hearingLevel = ConvertMeasuredSplToHearingLevel(calData, trans, LegacyTestType.Speech, side, item.MeasuredSpl);

            // Validation runs before the zero replacement below, so it sees the raw zeros and not
            // the marker.
            if (ValidateSpeechResults(item.MeasuredSpl, hearingLevel))
            {
                // Each exact zero in the measured SPL and the hearing level entry at the same
                // index are both set to SlmConstants.InvalidVal. These writes go into
                // item.MeasuredSpl, the array taken from calData.
                for (int i = 0; i < item.MeasuredSpl.Length; ++i)
                {
                    if (0f == item.MeasuredSpl[i])
                    {
                        item.MeasuredSpl[i] = SlmConstants.InvalidVal;
                        hearingLevel[i] = SlmConstants.InvalidVal;
                    }
                }

                // Arrays are stored whole here; SelectedHL is cast to int and stored as a single
                // value.
                ret = new SpeechResult()
                {
                    Id = GetNewId(KeyToken),
                    MeasuredSPL = TaldeFen.ToByteArray(item.MeasuredSpl),
                    HearingLevel = TaldeFen.ToByteArray(hearingLevel),
                    SelectedHL = (int)item.SelectedHL,
                    IsForehead = item.Forehead,
                    IncidenceAngle = (int)ConvertLegacyIncidenceAngle((LegacyIncidenceAngle)item.IncidenceAngle)
                };
            }
            return ret;
        }

        private bool ValidateSpeechResults(float[] measuredSpl, float[] hearingLevel)
        {
            var ret = false;

            ret = ret || ValidateFloatValues(measuredSpl);
            ret = ret || ValidateFloatValues(hearingLevel);

            return ret;
        }


        /// <summary>
        /// Builds one ambient record from booth data and attaches it to the booth test result;
        /// nothing is added when validation fails.
        /// </summary>
        private void AddAmbientResults(AudCalContext db, BoothTestResult btr, AmbientLevelData ambientData)
        {
            AmbientResult item = null;

            var curTime = GetUnixTimestamp();
            item = AddAmbientResults(ambientData);
            if (null != item)
            {
                item.BoothTestResult = btr;
                item.BoothTestResultId = btr.Id;
                item.CreatedOn = curTime;
                item.LastModified = curTime;
                db.AmbientResults.Add(item);
            }
        }

        /// <summary>
        /// The record holds only the serialized third-octave SPL array plus a new id.
        /// </summary>
        private AmbientResult AddAmbientResults(AmbientLevelData item)
        {
            AmbientResult ret = null;

            if (ValidateAmbientResult(item.Measured3rdOctSpl))
            {
                ret = new AmbientResult()
                {
                    Id = GetNewId(KeyToken),
                    MeasuredThirdOctaveSPL = TaldeFen.ToByteArray(item.Measured3rdOctSpl)
                };
            }
            return ret;
        }

        /// <summary>
        /// True when any third-octave level is above zero; an empty or all-zero array produces no
        /// ambient record.
        /// </summary>
        private bool ValidateAmbientResult(float[] measured3rdOctSpl)
        {
            var ret = false;

            ret = ret || ValidateFloatValues(measured3rdOctSpl);

            return ret;
        }


        /// <summary>
        /// Sets one bit per test type in the transducer's entry, with bits from 1 for harmonic
        /// distortion up to 8192 for microphone frequency response. Because it ORs, repeated calls
        /// are harmless, and a frequency modulation plus a narrowband record on one transducer give
        /// 64 | 128 = 192.
        /// </summary>
        private void SetTestSelected(int trans, int test, ref int[] testSelected)
        {
            // The int is cast back to TestType, so callers pass TestType values even though the
            // parameter is an int.
            switch ((TestType)test)
            {
                case TestType.HarmonicDistortion:
                    testSelected[trans] |= 1;
                    break;

                case TestType.Frequency:
                    testSelected[trans] |= 2;
                    break;

                case TestType.HearingLevel:
                    testSelected[trans] |= 4;
                    break;

                case TestType.Linearity:
                    testSelected[trans] |= 8;
                    break;

                case TestType.Pulse:
                    testSelected[trans] |= 16;
                    break;

                case TestType.CrossTalk:
                    testSelected[trans] |= 32;
                    break;

                case TestType.FrequencyModulation:
                    testSelected[trans] |= 64;
                    break;

                case TestType.NarrowBandLevel:
                    testSelected[trans] |= 128;
                    break;

                case TestType.BroadBandNoise:
                    testSelected[trans] |= 256;
                    break;

                case TestType.Speech:
                    testSelected[trans] |= 512;
                    break;

                case TestType.SpeechDistortion:
                    testSelected[trans] |= 1024;
                    break;

                case TestType.FrequencyResponse:
                    testSelected[trans] |= 2048;
                    break;

                case TestType.MaskLinearity:
                    testSelected[trans] |= 4096;
                    break;

                case TestType.MicrophoneFrequencyResponse:
                    testSelected[trans] |= 8192;
                    break;

                // Test types not listed leave the selection unchanged.
                default:
                    break;
            }
        }

        /// <summary>
        /// Maps legacy angles to the new enum; 45 and 90 degrees map directly, and 0 degrees or any
        /// value not in the enum falls back to Zero.
        /// </summary>
        private IncidenceAngle ConvertLegacyIncidenceAngle(LegacyIncidenceAngle angle)
        {
            IncidenceAngle ret = IncidenceAngle.Zero;

            switch (angle)
            {
                case LegacyIncidenceAngle.Degrees45:
                    ret = IncidenceAngle.FortyFive;
                    break;
                case LegacyIncidenceAngle.Degrees90:
                    ret = IncidenceAngle.Ninety;
                    break;
                // The default label shares the Degrees0 branch, so an unknown stored angle is
                // imported as zero incidence.
                default:
                case LegacyIncidenceAngle.Degrees0:
                    ret = IncidenceAngle.Zero;
                    break;
            }

            return ret;
        }

        /// <summary>
        /// Returns an array the same length as measuredSpl, where each hearing level is measured
        /// SPL minus a reference SPL from GetLegacyRetSpl. Test types without a case here return
        /// all zeros.
        /// </summary>
        private float[] ConvertMeasuredSplToHearingLevel(CalData calData, int trans, LegacyTestType testType, TestSide side, float[] measuredSpl)
        {
            // A new array is allocated, so the input values are left unchanged by the conversion
            // itself.
            float[] hlResult = new float[measuredSpl.Length];
            float refSplOffset = 0.0f;

            switch (testType)
            {
                // Each entry uses the reference at its own index, so index i of the input must
                // line up with index i of the reference tables.
                case LegacyTestType.HearingLevel:

                    for (int i = 0; i < measuredSpl.Length; ++i)
                    {
                        refSplOffset = GetLegacyRetSpl(calData, trans, i, testType, side);
                        hlResult[i] = measuredSpl[i] - refSplOffset;
                    }
                    break;

                case LegacyTestType.Linearity:

                    // The linearity entry is chosen from left or right by side, and this entry's
                    // frequency fixes one reference for every level.
                    var lineData = (int)side == 0 ? calData.Linearity[trans] : calData.LinearityR[trans];
                    int freqNdx = 0;
                    // Linear scan for the first frequency not below the target. With frequencies
                    // 125, 250, 500 and a target of 300 it stops at index 2, and a target above
                    // all entries leaves the index at Count, which the reference lookups treat as
                    // out of range and answer with 0.
                    for (; freqNdx < AudFrequencies.Count() && AudFrequencies[freqNdx] < lineData.Frequency; ++freqNdx) { }

                    // One reference offset is taken for the whole linearity sweep, because every
                    // level is measured at the same frequency.
                    refSplOffset = GetLegacyRetSpl(calData, trans, freqNdx, testType, side);

                    for (int i = 0; i < measuredSpl.Length; ++i)
                    {
                        hlResult[i] = measuredSpl[i] - refSplOffset;
                    }
                    break;

                case LegacyTestType.NarrowBandLevel:

                    for (int i = 0; i < measuredSpl.Length; ++i)
                    {
                        refSplOffset = GetLegacyRetSpl(calData, trans, i, testType, side);
                        hlResult[i] = measuredSpl[i] - refSplOffset;
                    }
                    break;
                // Broadband uses a single reference location for every entry instead of a
                // per-index lookup.
                case LegacyTestType.BroadBandNoise:

                    refSplOffset = 0.0f;
                    // Ref Location for all transducers and incidence angles
                    int refLoc = 12;
                    for (int i = 0; i < measuredSpl.Length; ++i)
                    {
                        hlResult[i] = 0.0f;
                        // Entries at or below 10 keep a hearing level of 0 instead of a negative
                        // difference; for example measured 70 with a reference of 20 gives 70 -
                        // (20 + 12.5) = 37.5.
                        if (measuredSpl[i] > 10.0f)
                        {
                            refSplOffset = GetLegacyRetSpl(calData, trans, refLoc, testType, side);
                            // GetLegacyRetSpl adds no correction for broadband, so the 12.5 is
                            // added here; speech gets the same 12.5 inside GetLegacyRetSpl
                            // instead.
                            refSplOffset += 12.5f;  // Correction
                            hlResult[i] = measuredSpl[i] - refSplOffset;
                        }
                    }
                    break;
                // Same thresholded pattern as broadband at reference location 12, without a local
                // correction, because the speech correction is applied in GetLegacyRetSpl.
                case LegacyTestType.Speech:

                    refSplOffset = 0.0f;
                    // Reference location is only for headphone type transducers and incidence angle of 0
                    refLoc = 12;
                    for (int i = 0; i < measuredSpl.Length; ++i)
                    {
                        hlResult[i] = 0.0f;
                        if (measuredSpl[i] > 10.0f)
                        {
                            refSplOffset = GetLegacyRetSpl(calData, trans, refLoc, testType, side);
                            hlResult[i] = measuredSpl[i] - refSplOffset;
                        }
                    }
                    break;
            }

            // The narrowband and speech paths depend on side-specific data inside GetLegacyRetSpl,
            // so the side passed in must match the data the caller read.
            return hlResult;
        }

        /// <summary>
        /// Shifts measured levels up by LinearityNoiseFloorOffset into an array of LinearityLevels
        /// entries; with offset 2, input a, b, c and 4 levels the result is 0, 0, a, b, so leading
        /// slots stay 0 and anything past the end is dropped.
        /// </summary>
        private float[] ExpandLinearitySplArray(float[] measuredSpl)
        {
            float[] ret = new float[LinearityLevels];

            int refNdx = 0;
            for (int i = 0; i < measuredSpl.Length; ++i)
            {
                // The bounds check keeps an overlong input from overrunning the fixed-size result.
                refNdx = i + LinearityNoiseFloorOffset;
                if (refNdx < ret.Length)
                {
                    ret[refNdx] = measuredSpl[i];
                }
            }
            return ret;
        }

        /// <summary>
        /// Looks up the reference SPL for one transducer and frequency index, choosing the table by
        /// transducer kind and by flags in the side's test data, then adds per-test corrections.
        /// Any out-of-range index or unhandled case leaves the base at 0.
        /// </summary>
        private float GetLegacyRetSpl(CalData calData, int trans, int freqNdx, LegacyTestType testType, TestSide side)
        {
            // Stays 0 for transducer types outside the switch and for any index past the end of
            // the selected table.
            float spl = 0.0f;

            var lType = (LegacyTransducerType)trans;

            // Phone Ref
            switch (lType)
            {
                // Earphone-style transducers read their own reference row from the setup data,
                // indexed by the legacy transducer index.
                case LegacyTransducerType.SupraAural:
                case LegacyTransducerType.Insert:
                case LegacyTransducerType.CircumAural:
                    if (trans < calData.Setup.Phone.Length && freqNdx < calData.Setup.Phone[trans].Reference.Length)
                    {
                        spl = calData.Setup.Phone[trans].Reference[freqNdx];
                    }
                    break;

                // Bone conduction chooses between the forehead and mastoid tables by the Forehead
                // flag of the side's data.
                case LegacyTransducerType.Vibrator:
                    // Only hearing level and speech data are consulted, so narrowband and other
                    // test types always use the mastoid table.
                    bool forehead = false;
                    switch (testType)
                    {
                        case LegacyTestType.HearingLevel:
                            var transData = ((int)side == 0 ? calData.HLfreq[trans] : TestSide.Right == side ? calData.HLfreqR[trans] : calData.HLfreqB);
                            forehead = transData.Forehead;
                            break;

                        case LegacyTestType.Speech:
                            var spData = ((int)side == 0 ? calData.Speech[trans] : 
                                (TestSide.Right == side ? calData.SpeechR[trans] : calData.SpeechB));
                            forehead = spData.Forehead;
                            break;
                    }

                    // The forehead table is used only when the flag is set; otherwise the mastoid
                    // table applies.
                    if (forehead)
                    {
                        if (freqNdx < AnsiForeheadRef.Length)
                        {
                            spl = AnsiForeheadRef[freqNdx];
                        }
                    }
                    else
                    {
                        if (freqNdx < AnsiMastoidRef.Length)
                        {
                            spl = AnsiMastoidRef[freqNdx];
                        }
                    }
                    break;
                // The speaker reference depends on the binaural flag and, for monaural data, on
                // the incidence angle stored in the side's data.
                case LegacyTransducerType.Speaker:
                    // Starts at -1 so that test types without a case here, such as broadband,
                    // match no incidence branch and leave the reference at 0.
                    int incidence = -1;
                    bool binaural = false;
                    switch (testType)
                    {
                        case LegacyTestType.HearingLevel:
                            var transData = ((int)side == 0 ? calData.HLfreq[trans] : TestSide.Right == side ? calData.HLfreqR[trans] : calData.HLfreqB);
                            incidence = transData.IncidenceAngle;
                            binaural = transData.Binaural;
                            break;
                        case LegacyTestType.NarrowBandLevel:
                            var nbData = ((int)side == 0 ? calData.NarrowBand[trans] : TestSide.Right == side ? calData.NarrowBandR[trans] : calData.NarrowBandB);
                            incidence = nbData.IncidenceAngle;
                            binaural = nbData.Binaural;
                            break;
                        case LegacyTestType.Speech:
                            var spData = ((int)side == 0 ? calData.Speech[trans] : TestSide.Right == side ? calData.SpeechR[trans] : calData.SpeechB);
                            incidence = spData.IncidenceAngle;
                            binaural = spData.Binaural;
                            break;
                    }
                    // The binaural flag takes priority over the incidence angle.
                    if (binaural)
                    {
                        if (freqNdx < BinauralRef.Length)
                        {
                            spl = BinauralRef[freqNdx];
                        }
                    }
                    else
                    {
                        // Legacy incidence codes 0, 1 and 2 select the 0, 45 and 90 degree
                        // monaural tables; any other code leaves the reference at 0.
                        switch (incidence)
                        {
                            case 0:
                                if (freqNdx < Mono0Ref.Length)
                                {
                                    spl = Mono0Ref[freqNdx];
                                }
                                break;

                            case 1:
                                if (freqNdx < Mono45Ref.Length)
                                {
                                    spl = Mono45Ref[freqNdx];
                                }
                                break;
                            case 2:
                                if (freqNdx < Mono90Ref.Length)
                                {
                                    spl = Mono90Ref[freqNdx];
                                }
                                break;
                        }
                    }
                    break;
            }

            // Addidtional Corrections
            switch (testType)
            {
                // Corrections are added after the base lookup, so they apply even when the base
                // reference stayed 0.
                case LegacyTestType.NarrowBandLevel:
                    if (freqNdx < NarrowBandCorrections.Length)
                    {
                        spl += NarrowBandCorrections[freqNdx];
                    }
                    break;

                case LegacyTestType.Speech:
                    // Because of this, callers computing speech hearing levels must not add 12.5
                    // again.
                    spl += 12.5f;
                    break;
            }

            return spl;
        }

        /// <summary>
        /// True when any element is nonzero, including negative values; an empty array returns
        /// false.
        /// </summary>
        private bool IsValidResponseArray(float[] response)
        {
            bool ret = false;
            // Stops at the first nonzero element.
            for (int i = 0; i < response.Length && !ret; ++i)
            {
                ret = (0.0f != response[i]);
            }
            return ret;
        }

        /// <summary>
        /// True when at least one element is strictly greater than baseLimit, which defaults to 0;
        /// an empty array, or one holding only values at or below the limit or NaN, gives false.
        /// </summary>
        private bool ValidateFloatValues(float[] values, float baseLimit = 0.0f)
        {
            var ret = false;

            for (int i = 0; i < values.Length && !ret; ++i)
            {
                // Stops at the first value above the limit.
                ret = values[i] > baseLimit;
            }

            return ret;
        }

        #endregion  // TestData Processing
    }
}
