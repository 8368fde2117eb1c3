/*
 * Turns one legacy calibration record into entity rows on an AudCalContext. It adds equipment
 * links for a booth test, plus distortion, frequency, hearing level, linearity, pulse and cross
 * talk rows. Each outer Add*Results walks the transducer slots and skips those the
 * LegacyTestTransducerMatrix rules out or whose legacy result is not tested or error. For the
 * rest, a private overload validates and serializes the data; the row is stamped, linked to the
 * suite and receiver set, added, and marked in testSelected. The legacy pass or fail is folded
 * into testResults, which is shared by ref across every call, one byte lane per side. Rows are
 * only added to the context's sets; nothing here saves them.
 */
using System;
using System.Data.SQLite;
using System.Linq;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.Modules.VelbeLix
{
    public partial class AuditImport : IDisposable
    {
        #region Export Functions

        /// <summary>
        /// Links up to four pieces of equipment (meter, preamp, microphone, calibrator) to the
        /// booth test result btr, each handled on its own: a piece is added only if its validator
        /// accepts it and neither its Add* helper nor the link creation throws.
        /// </summary>
        private void AddEquipmentUsedInTest(DataAccess.AudCalContext db, DataAccess.BoothTestResult btr, AmbientLevelData data)
        {
            // Reused for each link row in turn; nothing reads it after the method, so the
            // db.EquipmentUsedInTests.Add call is what keeps each row.
            DataAccess.EquipmentUsedInTest? eq = null;
            // One timestamp is shared by all four link rows, so their CreatedOn and LastModified
            // values match exactly.
            long tm = GetUnixTimestamp();
            // An invalid meter produces neither a Meter entity nor a link row; the later equipment
            // checks still run.
            if (ValidateMeter(data.Slm))
            {
                // Any exception here is swallowed, so a failing meter only drops its own link and
                // the preamp, microphone and calibrator are still tried.
                try
                {
                    // The link's EquipmentId comes from the returned entity's Id, so AddMeter must
                    // hand back an entity whose Id is already set.
                    DataAccess.Meter m = AddMeter(db, data.Slm);
                    eq = new DataAccess.EquipmentUsedInTest() { TestResultId = btr.Id, EquipmentId = m.Id, EquipmentType = (int)EquipmentUsedInTestOptions.Tag_Equipment_Type.LDA_Meter, EquipmentSubType = (int)EquipmentUsedInTestOptions.Tag_Equipment_Sub_Type.none, CreatedOn = tm, LastModified = tm };
                    db.EquipmentUsedInTests.Add(eq);
                }
                catch (Exception) { }
            }

            // Same pattern as the meter, with the link typed as LDA_Preamp; a failure here does
            // not undo the meter link already added.
            if (ValidatePreamp(data.Preamp))
            {
                try
                {
                    DataAccess.Preamp m = AddPreamp(db, data.Preamp);
                    eq = new DataAccess.EquipmentUsedInTest() { TestResultId = btr.Id, EquipmentId = m.Id, EquipmentType = (int)EquipmentUsedInTestOptions.Tag_Equipment_Type.LDA_Preamp, EquipmentSubType = (int)EquipmentUsedInTestOptions.Tag_Equipment_Sub_Type.none, CreatedOn = tm, LastModified = tm };
                    db.EquipmentUsedInTests.Add(eq);
                }
                catch (Exception) { }
            }

            // Same pattern for the microphone, typed LDA_Microphone, with its own swallowed
            // failure.
            if (ValidateMicrophone(data.Mic))
            {
                try
                {
                    DataAccess.Microphone m = AddMicrophone(db, data.Mic);
                    eq = new DataAccess.EquipmentUsedInTest() { TestResultId = btr.Id, EquipmentId = m.Id, EquipmentType = (int)EquipmentUsedInTestOptions.Tag_Equipment_Type.LDA_Microphone, EquipmentSubType = (int)EquipmentUsedInTestOptions.Tag_Equipment_Sub_Type.none, CreatedOn = tm, LastModified = tm };
                    db.EquipmentUsedInTests.Add(eq);
                }
                catch (Exception) { }
            }

            // Same pattern for the calibrator, typed LDA_Calibrator; every link gets sub type
            // none.
            if (ValidateCalibrator(data.Calibrator))
            {
                try
                {
                    DataAccess.Calibrator m = AddCalibrator(db, data.Calibrator);
                    eq = new DataAccess.EquipmentUsedInTest() { TestResultId = btr.Id, EquipmentId = m.Id, EquipmentType = (int)EquipmentUsedInTestOptions.Tag_Equipment_Type.LDA_Calibrator, EquipmentSubType = (int)EquipmentUsedInTestOptions.Tag_Equipment_Sub_Type.none, CreatedOn = tm, LastModified = tm };
                    db.EquipmentUsedInTests.Add(eq);
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Adds harmonic distortion rows for each eligible transducer slot, left from
        /// calData.Distortion and right from calData.DistortionR. It also merges the legacy verdict
        /// into testResults[testIdx, transd]: left in bits 0 to 7, right in bits 8 to 15.
        /// </summary>
        private void AddHarmonicDistortionResults(DataAccess.AudCalContext db, DataAccess.TestSuiteResult tsr, CalData calData, ref int[,] testResults, ref int[] testSelected)
        {
            DataAccess.DistortionResult? item = null;

            // x picks both the row of LegacyTestTransducerMatrix and the block of
            // calData.TestResults this test reads.
            int x = (int)EquipmentUsedInTestOptions.Tag_Test_Types.Harmonic_Distortion;
            // Mask for one byte lane; it is shifted to clear the right side's lane when the legacy
            // result is neither pass nor fail.
            int top = 0xFF;
            int transd = 0;
            // Shift that moves a verdict from the left lane (bits 0 to 7) to the right lane (bits
            // 8 to 15).
            int sideTested = 8;
            // First index into testResults and the test id passed to SetTestSelected.
            int testIdx = (int)EquipmentUsedInTestOptions.Tag_Test_Id.Harmonic_Distortion;
            long tm = GetUnixTimestamp();
            int testIndex = 0;

            // Tag_Transducers.none serves as the count of transducer slots, so idx runs over every
            // slot before it.
            for (int idx = 0; idx < (int)EquipmentUsedInTestOptions.Tag_Transducers.none; idx++)
            {
                // calData.TestResults is flat, one block of slots per test type; for example, with
                // x of 2 and five slots, idx 3 reads entry 13.
                testIndex = (x * (int)EquipmentUsedInTestOptions.Tag_Transducers.none) + idx;
                // Slots the matrix disallows, or whose legacy result is not tested or error, add
                // no rows and leave testResults untouched.
                if (LegacyTestTransducerMatrix[x, idx] && calData.TestResults[testIndex] != (int)LegacyTestResult.NotTested && (int)EquipmentUsedInTestOptions.Tag_Test_Results.Error != calData.TestResults[testIndex])
                {
                    // Maps the legacy slot index to the transducer index used for testResults,
                    // testSelected and TransducerType.
                    transd = _transTypeMap[idx];
                    // When the slot has no receiver set pair, rows keep whatever TransducerId and
                    // ReceiverSetId they were created with.
                    bool hasTReceiverSetIdPair = _transReceiverSetMap.TryGetValue((LegacyTransducerType)idx, out var trIdPair);

                    // The length check keeps idx inside Distortion; when it fails, the left side
                    // adds no row and its flag lane is left as it was.
                    if (idx < calData.Distortion.Length)
                    {
                        // Null means validation rejected the data; the flag below is still updated
                        // in that case.
                        item = AddHarmonicDistortionResults(calData.Distortion[idx]);
                        if (item != null)
                        {
                            // Sets both the navigation and the key so the row is tied to the suite
                            // result whether or not tsr has been saved.
                            item.TestSuiteResult = tsr;
                            item.TestSuiteResultId = tsr.Id;
                            item.TransducerType = transd;
                            item.SideTested = (int)TestSide.Left;
                            item.CreatedOn = tm;
                            item.LastModified = tm;
                            if (hasTReceiverSetIdPair)
                            {
                                item.TransducerId = trIdPair.transducerId;
                                item.ReceiverSetId = trIdPair.receiverSetId;
                            }

                            db.DistortionResults.Add(item);
                            // The test is marked selected for this transducer only when a row was
                            // actually added.
                            SetTestSelected(transd, testIdx, ref testSelected);
                        }
                        // Fail is checked first, then Pass: either bit is ORed into the low lane,
                        // any other value clears it; for example a slot of 0x0302 with another
                        // result becomes 0x0300.
                        testResults[testIdx, transd] = (int)LegacyTestResult.Fail == calData.TestResults[testIndex] ? testResults[testIdx, transd] | (int)EquipmentUsedInTestOptions.Tag_Test_Results.Did_Not_Pass : (int)LegacyTestResult.Pass == calData.TestResults[testIndex] ? testResults[testIdx, transd] | (int)EquipmentUsedInTestOptions.Tag_Test_Results.Pass : testResults[testIdx, transd] & ~top;
                    }
                    // The right side is checked independently of the left, so a slot can yield a
                    // right row without a left one.
                    if (idx < calData.DistortionR.Length)
                    {
                        // Right data goes through the same validation and serialization as the
                        // left.
                        item = AddHarmonicDistortionResults(calData.DistortionR[idx]);
                        if (item != null)
                        {
                            item.TestSuiteResult = tsr;
                            item.TestSuiteResultId = tsr.Id;
                            item.TransducerType = transd;
                            item.SideTested = (int)TestSide.Right;
                            item.CreatedOn = tm;
                            item.LastModified = tm;
                            if (hasTReceiverSetIdPair)
                            {
                                item.TransducerId = trIdPair.transducerId;
                                item.ReceiverSetId = trIdPair.receiverSetId;
                            }

                            db.DistortionResults.Add(item);
                            SetTestSelected(transd, testIdx, ref testSelected);
                        }
                        // Same verdict as the left, moved 8 bits up; a result other than pass or
                        // fail clears only bits 8 to 15, so 0x0302 becomes 0x0002.
                        testResults[testIdx, transd] = (int)LegacyTestResult.Fail == calData.TestResults[testIndex] ? testResults[testIdx, transd] | ((int)EquipmentUsedInTestOptions.Tag_Test_Results.Did_Not_Pass << sideTested) : (int)LegacyTestResult.Pass == calData.TestResults[testIndex] ? testResults[testIdx, transd] | ((int)EquipmentUsedInTestOptions.Tag_Test_Results.Pass << sideTested) : testResults[testIdx, transd] & ~(top << sideTested);
                    }
                }
            }
        }

        /// <summary>
        /// Builds an unsaved distortion row with a new id, or returns null when validation rejects
        /// every array; the caller fills in suite, side, transducer and timestamps.
        /// </summary>
        private DataAccess.DistortionResult? AddHarmonicDistortionResults(DistortionData item)
        {
            DataAccess.DistortionResult? ret = null;
            // Passes when any of the seven arrays passes ValidateFloatValues, so one accepted
            // array is enough to produce a row.
            if (ValidateHarmonicDistortionResults(item))
            {
                // Each array has its first two entries dropped before TaldeFen.ToByteArray
                // serializes it; harmonics are first turned into ratios against the fundamental,
                // then trimmed the same way.
                ret = new DataAccess.DistortionResult()
                {
                    Id = GetNewId(KeyToken),
                    FundamentalFreq = TaldeFen.ToByteArray(item.FundamentalFreq.Skip(2).ToArray()),
                    FundamentalLevel = TaldeFen.ToByteArray(item.FundamentalLevel.Skip(2).ToArray()),
                    Harmonic2 = TaldeFen.ToByteArray(ConvertHarmonicDistortionToPercentage(item.FundamentalLevel, item.Harmonic2).Skip(2).ToArray()),
                    Harmonic3 = TaldeFen.ToByteArray(ConvertHarmonicDistortionToPercentage(item.FundamentalLevel, item.Harmonic3).Skip(2).ToArray()),
                    Harmonic4 = TaldeFen.ToByteArray(ConvertHarmonicDistortionToPercentage(item.FundamentalLevel, item.Harmonic4).Skip(2).ToArray()),
                    Harmonic5 = TaldeFen.ToByteArray(ConvertHarmonicDistortionToPercentage(item.FundamentalLevel, item.Harmonic5).Skip(2).ToArray()),
                    TotalHarmonicDistortion = TaldeFen.ToByteArray(item.THDpercent.Skip(2).ToArray()),
                    IncidenceAngle = (int)LegacyIncidenceAngle.Degrees0,
                };
            }
            // Null here tells the caller to add no row while still recording the verdict.
            return ret;
        }

        /// <summary>
        /// Accepts the item when any of its arrays passes ValidateFloatValues; it rejects only when
        /// all seven fail.
        /// </summary>
        private bool ValidateHarmonicDistortionResults(DistortionData item)
        {
            // The leading false is the identity for ||, so each condition can start its own line
            // without changing the result.
            return (false
                || ValidateFloatValues(item.FundamentalFreq, 0.00f)
                || ValidateFloatValues(item.FundamentalLevel, 0.00f)
                || ValidateFloatValues(item.Harmonic2, 0.00f)
                || ValidateFloatValues(item.Harmonic3, 0.00f)
                || ValidateFloatValues(item.Harmonic4, 0.00f)
                || ValidateFloatValues(item.Harmonic5, 0.00f)
                || ValidateFloatValues(item.THDpercent, 0.00f)
                );
        }

        /// <summary>
        /// Builds a 25 entry array by passing, entry by entry, the harmonic level minus the
        /// fundamental level to SlmConvert.ToLinearSquared.
        /// </summary>
        private float[] ConvertHarmonicDistortionToPercentage(float[] level, float[] harmonic)
        {
            // The size is fixed at 25 whatever the input lengths, so both arrays need at least 25
            // entries or the loop throws IndexOutOfRangeException.
            float[] ret = new float[25];
            float dif = 0;

            for (int i = 0; i < 25; i++)
            {
                // For example, a harmonic of 54 at a fundamental of 94 gives a difference of -40,
                // which is what gets converted.
                dif = harmonic[i] - level[i];
                // A difference of exactly zero, which includes two zero entries, is stored as 0
                // without calling the converter.
                ret[i] = (0 != dif) ? SlmConvert.ToLinearSquared(dif) : 0.00f;
            }
            return ret;
        }

        /// <summary>
        /// Adds frequency rows from HLfreq (left) and HLfreqR (right) for each eligible slot, then
        /// one binaural bone row from HLfreqB, folding verdicts into lanes 0, 1 and 2 of
        /// testResults.
        /// </summary>
        private void AddFrequencyResults(DataAccess.AudCalContext db, DataAccess.TestSuiteResult tsr, CalData calData, ref int[,] testResults, ref int[] testSelected)
        {
            DataAccess.FrequencyResult? item = null;

            // Declared outside the loop because it is reassigned to the vibrator slot for the bone
            // pass afterwards.
            int idx = 0;
            int x = (int)EquipmentUsedInTestOptions.Tag_Test_Types.Frequency;
            int top = 0xFF;
            int transd = 0;
            int sideTested = 8;
            int testIdx = (int)EquipmentUsedInTestOptions.Tag_Test_Id.Frequency;
            long tm = GetUnixTimestamp();
            int testIndex = 0;

            for (idx = 0; idx < (int)EquipmentUsedInTestOptions.Tag_Transducers.none; idx++)
            {
                testIndex = (x * (int)EquipmentUsedInTestOptions.Tag_Transducers.none) + idx;
                if (LegacyTestTransducerMatrix[x, idx] && calData.TestResults[testIndex] != (int)LegacyTestResult.NotTested && (int)EquipmentUsedInTestOptions.Tag_Test_Results.Error != calData.TestResults[testIndex])
                {
                    transd = _transTypeMap[idx];
                    bool hasTReceiverSetIdPair = _transReceiverSetMap.TryGetValue((LegacyTransducerType)idx, out var trIdPair);

                    // The frequency rows share the hearing level arrays: HLfreq and HLfreqR are
                    // read here for their Frequency values.
                    if (idx < calData.HLfreq.Length)
                    {
                        // Null means the frequency array failed validation, so no row is added,
                        // but the verdict below is still recorded.
                        item = AddFrequencyResults(calData.HLfreq[idx]);
                        if (item != null)
                        {
                            item.TestSuiteResult = tsr;
                            item.TestSuiteResultId = tsr.Id;
                            item.TransducerType = transd;
                            item.SideTested = (int)TestSide.Left;
                            item.CreatedOn = tm;
                            item.LastModified = tm;
                            if (hasTReceiverSetIdPair)
                            {
                                item.TransducerId = trIdPair.transducerId;
                                item.ReceiverSetId = trIdPair.receiverSetId;
                            }

                            db.FrequencyResults.Add(item);
                            SetTestSelected(transd, testIdx, ref testSelected);
                        }
                        // Left verdict goes into bits 0 to 7: Fail or Pass bits are ORed in,
                        // anything else clears the lane.
                        testResults[testIdx, transd] = (int)LegacyTestResult.Fail == calData.TestResults[testIndex] ? testResults[testIdx, transd] | (int)EquipmentUsedInTestOptions.Tag_Test_Results.Did_Not_Pass : (int)LegacyTestResult.Pass == calData.TestResults[testIndex] ? testResults[testIdx, transd] | (int)EquipmentUsedInTestOptions.Tag_Test_Results.Pass : testResults[testIdx, transd] & ~top;
                    }
                    // Right side, checked against HLfreqR's own length independently of the left.
                    if (idx < calData.HLfreqR.Length)
                    {
                        item = AddFrequencyResults(calData.HLfreqR[idx]);
                        if (item != null)
                        {
                            item.TestSuiteResult = tsr;
                            item.TestSuiteResultId = tsr.Id;
                            item.TransducerType = transd;
                            item.SideTested = (int)TestSide.Right;
                            item.CreatedOn = tm;
                            item.LastModified = tm;
                            if (hasTReceiverSetIdPair)
                            {
                                item.TransducerId = trIdPair.transducerId;
                                item.ReceiverSetId = trIdPair.receiverSetId;
                            }

                            db.FrequencyResults.Add(item);
                            SetTestSelected(transd, testIdx, ref testSelected);
                        }
                        // Right verdict goes into bits 8 to 15; any other result clears only that
                        // lane.
                        testResults[testIdx, transd] = (int)LegacyTestResult.Fail == calData.TestResults[testIndex] ? testResults[testIdx, transd] | ((int)EquipmentUsedInTestOptions.Tag_Test_Results.Did_Not_Pass << sideTested) : (int)LegacyTestResult.Pass == calData.TestResults[testIndex] ? testResults[testIdx, transd] | ((int)EquipmentUsedInTestOptions.Tag_Test_Results.Pass << sideTested) : testResults[testIdx, transd] & ~(top << sideTested);
                    }
                }
            }

            // After the loop a single bone pass runs for the vibrator slot, using the same matrix
            // and result filter as the loop.
            idx = (int)LegacyTransducerType.Vibrator;
            // transd comes from the vibrator slot and is used for testSelected and testResults,
            // while the row's TransducerType is set to Bone directly.
            transd = _transTypeMap[idx];
            testIndex = (x * (int)EquipmentUsedInTestOptions.Tag_Transducers.none) + idx;
            if (LegacyTestTransducerMatrix[x, idx] && calData.TestResults[testIndex] != (int)LegacyTestResult.NotTested && (int)EquipmentUsedInTestOptions.Tag_Test_Results.Error != calData.TestResults[testIndex])
            {
                bool hasTReceiverSetIdPair = _transReceiverSetMap.TryGetValue((LegacyTransducerType)idx, out var trIdPair);
                // HLfreqB is one record rather than an array, so there is no length check before
                // it is used.
                item = AddFrequencyResults(calData.HLfreqB);
                if (item != null)
                {
                    item.TestSuiteResult = tsr;
                    item.TestSuiteResultId = tsr.Id;
                    // The row is typed as Bone and Binaural regardless of what _transTypeMap gives
                    // for the vibrator slot.
                    item.TransducerType = (int)EquipmentUsedInTestOptions.Tag_Transducers.Bone;
                    item.SideTested = (int)TestSide.Binaural;
                    item.CreatedOn = tm;
                    item.LastModified = tm;
                    if (hasTReceiverSetIdPair)
                    {
                        item.TransducerId = trIdPair.transducerId;
                        item.ReceiverSetId = trIdPair.receiverSetId;
                    }

                    db.FrequencyResults.Add(item);
                    // Selection is recorded against the mapped vibrator transducer, the same index
                    // the bone verdict uses.
                    SetTestSelected(transd, testIdx, ref testSelected);
                }
                // Bone results take the third byte of the bone conductor's slot: the shift is
                // sideTested + sideTested, which is 16, so the flag occupies bits 16 to 23.
                testResults[testIdx, transd] = (int)LegacyTestResult.Fail == calData.TestResults[testIndex] ? testResults[testIdx, transd] | ((int)EquipmentUsedInTestOptions.Tag_Test_Results.Did_Not_Pass << sideTested + sideTested) : (int)LegacyTestResult.Pass == calData.TestResults[testIndex] ? testResults[testIdx, transd] | ((int)EquipmentUsedInTestOptions.Tag_Test_Results.Pass << sideTested + sideTested) : testResults[testIdx, transd] & ~(top << sideTested + sideTested);
            }
        }

        /// <summary>
        /// Builds an unsaved frequency row only when the frequency array passes validation; the
        /// forehead flag and incidence angle are copied without checks.
        /// </summary>
        private DataAccess.FrequencyResult? AddFrequencyResults(HearingLevelData item)
        {
            DataAccess.FrequencyResult? ret = null;
            // Only the Frequency array decides whether a row is built.
            if (ValidateFrequencyResults(item.Frequency))
            {
                // The frequency array loses its first two entries before serialization, and the
                // legacy incidence angle is converted rather than fixed to 0 degrees.
                ret = new DataAccess.FrequencyResult()
                {
                    Id = GetNewId(KeyToken),
                    Frequency = TaldeFen.ToByteArray(item.Frequency.Skip(2).ToArray()),
                    IsForehead = item.Forehead,
                    IncidenceAngle = (int)ConvertLegacyIncidenceAngle((LegacyIncidenceAngle)item.IncidenceAngle),
                };
            }
            return ret;
        }

        /// <summary>
        /// Kept as a separate check so frequency validation can change without touching the row
        /// builder.
        /// </summary>
        private bool ValidateFrequencyResults(float[] frequency)
        {
            return ValidateFloatValues(frequency, 0.00f);
        }

        /// <summary>
        /// Adds hearing level rows per eligible slot and side, then a binaural bone row, recording
        /// verdicts in lanes 0, 1 and 2 of testResults as AddFrequencyResults does.
        /// </summary>
        private void AddHearingLevelResults(DataAccess.AudCalContext db, DataAccess.TestSuiteResult tsr, CalData calData, ref int[,] testResults, ref int[] testSelected)
        {
            DataAccess.HearingLevelResult? item = null;

            int idx = 0;
            int x = (int)EquipmentUsedInTestOptions.Tag_Test_Types.Hearing_Level;
            int top = 0xFF;
            int transd = 0;
            int sideTested = 8;
            int testIdx = (int)EquipmentUsedInTestOptions.Tag_Test_Id.Hearing_Level;
            long tm = GetUnixTimestamp();
            int testIndex = 0;

            for (idx = 0; idx < (int)EquipmentUsedInTestOptions.Tag_Transducers.none; idx++)
            {
                testIndex = (x * (int)EquipmentUsedInTestOptions.Tag_Transducers.none) + idx;
                if (LegacyTestTransducerMatrix[x, idx] && calData.TestResults[testIndex] != (int)LegacyTestResult.NotTested && (int)EquipmentUsedInTestOptions.Tag_Test_Results.Error != calData.TestResults[testIndex])
                {
                    transd = _transTypeMap[idx];
                    bool hasTReceiverSetIdPair = _transReceiverSetMap.TryGetValue((LegacyTransducerType)idx, out var trIdPair);

                    // The guard checks HLfreq's length because the overload reads HLfreq[idx] for
                    // the left side.
                    if (idx < calData.HLfreq.Length)
                    {
                        // The overload picks the data by side and converts measured SPL to hearing
                        // level itself.
                        item = AddHearingLevelResults(calData, idx, TestSide.Left);
                        if (item != null)
                        {
                            item.TestSuiteResult = tsr;
                            item.TestSuiteResultId = tsr.Id;
                            item.TransducerType = transd;
                            item.SideTested = (int)TestSide.Left;
                            item.CreatedOn = tm;
                            item.LastModified = tm;
                            if (hasTReceiverSetIdPair)
                            {
                                item.TransducerId = trIdPair.transducerId;
                                item.ReceiverSetId = trIdPair.receiverSetId;
                            }

                            db.HearingLevelResults.Add(item);
                            SetTestSelected(transd, testIdx, ref testSelected);
                        }
                        // Left verdict into bits 0 to 7, with other results clearing the lane.
                        testResults[testIdx, transd] = (int)LegacyTestResult.Fail == calData.TestResults[testIndex] ? testResults[testIdx, transd] | (int)EquipmentUsedInTestOptions.Tag_Test_Results.Did_Not_Pass : (int)LegacyTestResult.Pass == calData.TestResults[testIndex] ? testResults[testIdx, transd] | (int)EquipmentUsedInTestOptions.Tag_Test_Results.Pass : testResults[testIdx, transd] & ~top;
                    }
                    // The right side is guarded by HLfreqR's length because the overload reads
                    // HLfreqR[idx].
                    if (idx < calData.HLfreqR.Length)
                    {
                        item = AddHearingLevelResults(calData, idx, TestSide.Right);
                        if (item != null)
                        {
                            item.TestSuiteResult = tsr;
                            item.TestSuiteResultId = tsr.Id;
                            item.TransducerType = transd;
                            item.SideTested = (int)TestSide.Right;
                            item.CreatedOn = tm;
                            item.LastModified = tm;
                            if (hasTReceiverSetIdPair)
                            {
                                item.TransducerId = trIdPair.transducerId;
                                item.ReceiverSetId = trIdPair.receiverSetId;
                            }

                            db.HearingLevelResults.Add(item);
                            SetTestSelected(transd, testIdx, ref testSelected);
                        }
                        // Right verdict into bits 8 to 15; the left lane set above is untouched.
                        testResults[testIdx, transd] = (int)LegacyTestResult.Fail == calData.TestResults[testIndex] ? testResults[testIdx, transd] | ((int)EquipmentUsedInTestOptions.Tag_Test_Results.Did_Not_Pass << sideTested) : (int)LegacyTestResult.Pass == calData.TestResults[testIndex] ? testResults[testIdx, transd] | ((int)EquipmentUsedInTestOptions.Tag_Test_Results.Pass << sideTested) : testResults[testIdx, transd] & ~(top << sideTested);
                    }
                }
            }

            // As in AddFrequencyResults, bone is imported once with Binaural side, and its flag
            // goes to bits 16 to 23 of the bone conductor's slot.
            idx = (int)LegacyTransducerType.Vibrator;
            // The vibrator slot's mapped index receives the bone row's selection and verdict.
            transd = _transTypeMap[idx];
            testIndex = (x * (int)EquipmentUsedInTestOptions.Tag_Transducers.none) + idx;
            if (LegacyTestTransducerMatrix[x, idx] && calData.TestResults[testIndex] != (int)LegacyTestResult.NotTested && (int)EquipmentUsedInTestOptions.Tag_Test_Results.Error != calData.TestResults[testIndex])
            {
                bool hasTReceiverSetIdPair = _transReceiverSetMap.TryGetValue((LegacyTransducerType)idx, out var trIdPair);
                // Passing Binaural makes the overload read HLfreqB instead of an indexed entry.
                item = AddHearingLevelResults(calData, idx, TestSide.Binaural);
                if (item != null)
                {
                    item.TestSuiteResult = tsr;
                    item.TestSuiteResultId = tsr.Id;
                    // Stored as Bone and Binaural no matter which mapped transducer the vibrator
                    // slot has.
                    item.TransducerType = (int)EquipmentUsedInTestOptions.Tag_Transducers.Bone;
                    item.SideTested = (int)TestSide.Binaural;
                    item.CreatedOn = tm;
                    item.LastModified = tm;
                    if (hasTReceiverSetIdPair)
                    {
                        item.TransducerId = trIdPair.transducerId;
                        item.ReceiverSetId = trIdPair.receiverSetId;
                    }

                    db.HearingLevelResults.Add(item);
                    SetTestSelected(transd, testIdx, ref testSelected);
                }
                // Only bits 16 to 23 change here, so the slot's left and right lanes keep what the
                // loop wrote.
                testResults[testIdx, transd] = (int)LegacyTestResult.Fail == calData.TestResults[testIndex] ? testResults[testIdx, transd] | ((int)EquipmentUsedInTestOptions.Tag_Test_Results.Did_Not_Pass << sideTested + sideTested) : (int)LegacyTestResult.Pass == calData.TestResults[testIndex] ? testResults[testIdx, transd] | ((int)EquipmentUsedInTestOptions.Tag_Test_Results.Pass << sideTested + sideTested) : testResults[testIdx, transd] & ~(top << sideTested + sideTested);
            }
        }

        /// <summary>
        /// Builds an unsaved hearing level row for one slot and side, with a new id, or returns
        /// null when validation rejects all three arrays.
        /// </summary>
        private DataAccess.HearingLevelResult? AddHearingLevelResults(CalData calData, int trans, TestSide side)
        {
            DataAccess.HearingLevelResult? ret = null;
            // Left reads HLfreq, Right reads HLfreqR, and any other side, such as Binaural, reads
            // the single HLfreqB record.
            HearingLevelData values = (TestSide.Left == side) ? calData.HLfreq[trans] : ((TestSide.Right == side) ? calData.HLfreqR[trans] : calData.HLfreqB);
            // Hearing levels are derived from the measured SPL for this slot, test type and side
            // before validation, so they are checked too.
            float[] hl = ConvertMeasuredSplToHearingLevel(calData, trans, LegacyTestType.HearingLevel, side, values.MeasuredSpl);
            // The selected levels are always packed into 39 entries, so rows have a fixed shape
            // whatever the legacy array length.
            int[] selectedHl = new int[39];
            // Copies at most 39 entries; for example, 30 legacy entries leave entries 30 to 38 at
            // 0, and 45 entries are cut to 39.
            for (int i = 0; i < 39 && i < values.SelectedHL.Length; i++)
            {
                selectedHl[i] = values.SelectedHL[i];
            }
            // A row is built when any one of measured SPL, hearing level or selected levels passes
            // its check.
            if (ValidateHearingLevelResults(values.MeasuredSpl, hl, selectedHl))
            {
                // All three arrays have their first two entries dropped before serialization, so a
                // stored SelectedHL holds 37 values.
                ret = new DataAccess.HearingLevelResult()
                {
                    Id = GetNewId(KeyToken),
                    MeasuredSPL = TaldeFen.ToByteArray(values.MeasuredSpl.Skip(2).ToArray()),
                    HearingLevel = TaldeFen.ToByteArray(hl.Skip(2).ToArray()),
                    SelectedHL = TaldeFen.ToByteArray(selectedHl.Skip(2).ToArray()),
                    IsForehead = values.Forehead,
                    IncidenceAngle = (int)ConvertLegacyIncidenceAngle((LegacyIncidenceAngle)values.IncidenceAngle),
                };
            }
            // Null tells the caller to skip the row but still record the verdict.
            return ret;
        }

        /// <summary>
        /// Accepts the data when any of the three checks passes, so it rejects only when all fail.
        /// </summary>
        private bool ValidateHearingLevelResults(float[] measuredSpl, float[] hearingLevel, int[] selectedHL)
        {
            return (false
                || ValidateFloatValues(measuredSpl, 0.00f)
                || ValidateFloatValues(hearingLevel, 0.00f)
                || ValidateIntValues(selectedHL, 0)
                );
        }

        /// <summary>
        /// Adds linearity rows for each eligible slot, left from Linearity and right from
        /// LinearityR, with verdicts in lanes 0 and 1; there is no bone pass.
        /// </summary>
        private void AddLinearityResults(DataAccess.AudCalContext db, DataAccess.TestSuiteResult tsr, CalData calData, ref int[,] testResults, ref int[] testSelected)
        {
            DataAccess.LinearityResult? item = null;

            int x = (int)EquipmentUsedInTestOptions.Tag_Test_Types.Linearity;
            int top = 0xFF;
            int transd = 0;
            int sideTested = 8;
            int testIdx = (int)EquipmentUsedInTestOptions.Tag_Test_Id.Linearity;
            long tm = GetUnixTimestamp();
            int testIndex = 0;

            for (int idx = 0; idx < (int)EquipmentUsedInTestOptions.Tag_Transducers.none; idx++)
            {
                testIndex = (x * (int)EquipmentUsedInTestOptions.Tag_Transducers.none) + idx;
                if (LegacyTestTransducerMatrix[x, idx] && calData.TestResults[testIndex] != (int)LegacyTestResult.NotTested && (int)EquipmentUsedInTestOptions.Tag_Test_Results.Error != calData.TestResults[testIndex])
                {
                    transd = _transTypeMap[idx];
                    bool hasTReceiverSetIdPair = _transReceiverSetMap.TryGetValue((LegacyTransducerType)idx, out var trIdPair);

                    // Besides the length check, a left entry needs a frequency above 0; otherwise
                    // it adds no row and leaves the left lane unchanged.
                    if (idx < calData.Linearity.Length && 0.00f < calData.Linearity[idx].Frequency)
                    {
                        item = AddLinearityResults(calData, idx, TestSide.Left);
                        if (item != null)
                        {
                            item.TestSuiteResult = tsr;
                            item.TestSuiteResultId = tsr.Id;
                            item.TransducerType = transd;
                            item.SideTested = (int)TestSide.Left;
                            item.CreatedOn = tm;
                            item.LastModified = tm;
                            if (hasTReceiverSetIdPair)
                            {
                                item.TransducerId = trIdPair.transducerId;
                                item.ReceiverSetId = trIdPair.receiverSetId;
                            }

                            db.LinearityResults.Add(item);
                            SetTestSelected(transd, testIdx, ref testSelected);
                        }
                        // Left verdict into bits 0 to 7, with other results clearing the lane.
                        testResults[testIdx, transd] = (int)LegacyTestResult.Fail == calData.TestResults[testIndex] ? testResults[testIdx, transd] | (int)EquipmentUsedInTestOptions.Tag_Test_Results.Did_Not_Pass : (int)LegacyTestResult.Pass == calData.TestResults[testIndex] ? testResults[testIdx, transd] | (int)EquipmentUsedInTestOptions.Tag_Test_Results.Pass : testResults[testIdx, transd] & ~top;
                    }
                    // Same frequency above 0 rule for the right entry, judged separately from the
                    // left.
                    if (idx < calData.LinearityR.Length && 0.00f < calData.LinearityR[idx].Frequency)
                    {
                        item = AddLinearityResults(calData, idx, TestSide.Right);
                        if (item != null)
                        {
                            item.TestSuiteResult = tsr;
                            item.TestSuiteResultId = tsr.Id;
                            item.TransducerType = transd;
                            item.SideTested = (int)TestSide.Right;
                            item.CreatedOn = tm;
                            item.LastModified = tm;
                            if (hasTReceiverSetIdPair)
                            {
                                item.TransducerId = trIdPair.transducerId;
                                item.ReceiverSetId = trIdPair.receiverSetId;
                            }

                            db.LinearityResults.Add(item);
                            SetTestSelected(transd, testIdx, ref testSelected);
                        }
                        // Right verdict into bits 8 to 15.
                        testResults[testIdx, transd] = (int)LegacyTestResult.Fail == calData.TestResults[testIndex] ? testResults[testIdx, transd] | ((int)EquipmentUsedInTestOptions.Tag_Test_Results.Did_Not_Pass << sideTested) : (int)LegacyTestResult.Pass == calData.TestResults[testIndex] ? testResults[testIdx, transd] | ((int)EquipmentUsedInTestOptions.Tag_Test_Results.Pass << sideTested) : testResults[testIdx, transd] & ~(top << sideTested);
                    }
                }
            }
        }

        /// <summary>
        /// Builds an unsaved linearity row for one slot and side, or null when both the expanded
        /// SPL and the derived hearing levels fail validation.
        /// </summary>
        private DataAccess.LinearityResult? AddLinearityResults(CalData calData, int trans, TestSide side)
        {
            DataAccess.LinearityResult? ret = null;
            // Anything other than Left reads LinearityR, so there is no binaural branch here.
            LinearityData values = (TestSide.Left == side) ? calData.Linearity[trans] : calData.LinearityR[trans];
            // The measured SPL array is expanded before conversion, and the expanded form is what
            // gets validated and stored.
            float[] measuredSpl = ExpandLinearitySplArray(values.MeasuredSpl);
            // Hearing levels use the Linearity test type and the expanded SPL.
            float[] hl = ConvertMeasuredSplToHearingLevel(calData, trans, LegacyTestType.Linearity, side, measuredSpl);
            // Either array passing validation is enough to build the row.
            if (ValidateLinearityResults(measuredSpl, hl))
            {
                // Unlike the other result types, neither array has entries dropped before
                // serialization; MaxLevel, dBstep and TestType are cast to int, and the incidence
                // angle is fixed to 0 degrees.
                ret = new DataAccess.LinearityResult()
                {
                    Id = GetNewId(KeyToken),
                    MeasuredSPL = TaldeFen.ToByteArray(measuredSpl),
                    HearingLevel = TaldeFen.ToByteArray(hl),
                    AccumulatedError = values.AcumError,
                    Frequency = values.Frequency,
                    NoiseFloor = values.NoiseFloor,
                    dBMaxLevel = (int)values.MaxLevel,
                    dBStep = (int)values.dBstep,
                    TestType = (int)values.TestType,
                    IncidenceAngle = (int)LegacyIncidenceAngle.Degrees0,
                };
            }
            // Null means no row; the caller still records the verdict.
            return ret;
        }

        /// <summary>
        /// Accepts when either the measured SPL or the hearing level array passes.
        /// </summary>
        private bool ValidateLinearityResults(float[] measuredSpl, float[] hearingLevel)
        {
            return (false
                || ValidateFloatValues(measuredSpl, 0.00f)
                || ValidateFloatValues(hearingLevel, 0.00f)
                );
        }

        /// <summary>
        /// Adds pulse rows from calData.Pulse for each eligible slot; pulse data has no side, so
        /// only the low byte of testResults is written.
        /// </summary>
        private void AddPulseResults(DataAccess.AudCalContext db, DataAccess.TestSuiteResult tsr, CalData calData, ref int[,] testResults, ref int[] testSelected)
        {
            DataAccess.PulseResult? item = null;

            int x = (int)EquipmentUsedInTestOptions.Tag_Test_Types.Pulse_Transient_Response;
            int top = 0xFF;
            int transd = 0;
            // No side shift is declared because pulse results use just one lane.
            int testIdx = (int)EquipmentUsedInTestOptions.Tag_Test_Id.Pulse_Transient_Response;
            long tm = GetUnixTimestamp();
            int testIndex = 0;

            for (int idx = 0; idx < (int)EquipmentUsedInTestOptions.Tag_Transducers.none; idx++)
            {
                testIndex = (x * (int)EquipmentUsedInTestOptions.Tag_Transducers.none) + idx;
                if (LegacyTestTransducerMatrix[x, idx] && calData.TestResults[testIndex] != (int)LegacyTestResult.NotTested && (int)EquipmentUsedInTestOptions.Tag_Test_Results.Error != calData.TestResults[testIndex])
                {
                    transd = _transTypeMap[idx];
                    bool hasTReceiverSetIdPair = _transReceiverSetMap.TryGetValue((LegacyTransducerType)idx, out var trIdPair);

                    // A slot beyond Pulse's length adds no row and leaves its flag untouched.
                    if (idx < calData.Pulse.Length)
                    {
                        // Null means every timing and level value was zero, so no row is added.
                        item = AddPulseResults(calData.Pulse[idx]);
                        if (item != null)
                        {
                            item.TestSuiteResult = tsr;
                            item.TestSuiteResultId = tsr.Id;
                            item.TransducerType = transd;
                            // SideTested is not set on pulse rows, so it stays at whatever value
                            // the entity starts with.
                            item.CreatedOn = tm;
                            item.LastModified = tm;
                            if (hasTReceiverSetIdPair)
                            {
                                item.TransducerId = trIdPair.transducerId;
                                item.ReceiverSetId = trIdPair.receiverSetId;
                            }

                            db.PulseResults.Add(item);
                            SetTestSelected(transd, testIdx, ref testSelected);
                        }
                        // Verdict into bits 0 to 7 only, with other results clearing that lane.
                        testResults[testIdx, transd] = (int)LegacyTestResult.Fail == calData.TestResults[testIndex] ? testResults[testIdx, transd] | (int)EquipmentUsedInTestOptions.Tag_Test_Results.Did_Not_Pass : (int)LegacyTestResult.Pass == calData.TestResults[testIndex] ? testResults[testIdx, transd] | (int)EquipmentUsedInTestOptions.Tag_Test_Results.Pass : testResults[testIdx, transd] & ~top;
                    }
                }
            }
        }

        /// <summary>
        /// Copies the pulse measurements into an unsaved row with a new id, or returns null when
        /// validation finds them all zero.
        /// </summary>
        private DataAccess.PulseResult? AddPulseResults(PulseData item)
        {
            DataAccess.PulseResult? ret = null;
            // Only the seven values in the validator count; SetNumber and the two flags alone
            // never make a row.
            if (ValidatePulseResults(item))
            {
                // Scalar fields are copied as they are; Flag0 and Flag1 are cast to int and the
                // incidence angle is fixed to 0 degrees.
                ret = new DataAccess.PulseResult()
                {
                    Id = GetNewId(KeyToken),
                    RiseTime = item.RiseTime,
                    FallTime = item.FallTime,
                    OnTime = item.OnTime,
                    OffTime = item.OffTime,
                    PlateauTime = item.PlateauTime,
                    Overshoot = item.Overshoot,
                    PulseLevel = item.Level,
                    SetNumber = item.SetNumber,
                    Flag0 = (int)item.Flag0,
                    Flag1 = (int)item.Flag1,
                    IncidenceAngle = (int)LegacyIncidenceAngle.Degrees0,
                };
            }
            return ret;
        }

        /// <summary>
        /// Treats the item as present when any one of the seven timing and level fields is not
        /// exactly zero.
        /// </summary>
        private bool ValidatePulseResults(PulseData item)
        {
            // Exact comparisons, so a value as small as 0.0001 counts as present.
            return (false
                || item.FallTime != 0.00f
                || item.RiseTime != 0.00f
                || item.PlateauTime != 0.00f
                || item.Overshoot != 0.00f
                || item.OnTime != 0.00f
                || item.OffTime != 0.00f
                || item.Level != 0.00f
                );
        }

        /// <summary>
        /// Adds cross talk rows from calData.CrossTalk for each eligible slot, with no side on the
        /// rows, and writes its verdict into both lanes 0 and 1 of testResults.
        /// </summary>
        private void AddCrossTalkResults(DataAccess.AudCalContext db, DataAccess.TestSuiteResult tsr, CalData calData, ref int[,] testResults, ref int[] testSelected)
        {
            DataAccess.CrossTalkResult? item = null;

            int x = (int)EquipmentUsedInTestOptions.Tag_Test_Types.Cross_Talk;
            int top = 0xFF;
            int transd = 0;
            int sideTested = 8;
            int testIdx = (int)EquipmentUsedInTestOptions.Tag_Test_Id.Cross_Talk;
            long tm = GetUnixTimestamp();
            int testIndex = 0;

            for (int idx = 0; idx < (int)EquipmentUsedInTestOptions.Tag_Transducers.none; idx++)
            {
                testIndex = (x * (int)EquipmentUsedInTestOptions.Tag_Transducers.none) + idx;
                if (LegacyTestTransducerMatrix[x, idx] && calData.TestResults[testIndex] != (int)LegacyTestResult.NotTested && (int)EquipmentUsedInTestOptions.Tag_Test_Results.Error != calData.TestResults[testIndex])
                {
                    transd = _transTypeMap[idx];
                    bool hasTReceiverSetIdPair = _transReceiverSetMap.TryGetValue((LegacyTransducerType)idx, out var trIdPair);

                    // A slot beyond CrossTalk's length adds no row and leaves its flag untouched.
                    if (idx < calData.CrossTalk.Length)
                    {
                        // Null means both tone arrays failed validation; the verdict is still
                        // recorded.
                        item = AddCrossTalkResults(calData.CrossTalk[idx]);
                        if (item != null)
                        {
                            item.TestSuiteResult = tsr;
                            item.TestSuiteResultId = tsr.Id;
                            item.TransducerType = transd;
                            item.CreatedOn = tm;
                            item.LastModified = tm;
                            if (hasTReceiverSetIdPair)
                            {
                                item.TransducerId = trIdPair.transducerId;
                                item.ReceiverSetId = trIdPair.receiverSetId;
                            }

                            db.CrossTalkResults.Add(item);
                            SetTestSelected(transd, testIdx, ref testSelected);
                        }
                        // Pass or fail is written into bits 0 to 7 and into bits 8 to 15 at once;
                        // any other result clears only bits 0 to 7, so 0x0302 becomes 0x0300.
                        testResults[testIdx, transd] = (int)LegacyTestResult.Fail == calData.TestResults[testIndex] ? testResults[testIdx, transd] | (int)EquipmentUsedInTestOptions.Tag_Test_Results.Did_Not_Pass | ((int)EquipmentUsedInTestOptions.Tag_Test_Results.Did_Not_Pass << sideTested) : (int)LegacyTestResult.Pass == calData.TestResults[testIndex] ? testResults[testIdx, transd] | (int)EquipmentUsedInTestOptions.Tag_Test_Results.Pass | ((int)EquipmentUsedInTestOptions.Tag_Test_Results.Pass << sideTested) : testResults[testIdx, transd] & ~top;
                    }
                }
            }
        }

        /// <summary>
        /// Builds an unsaved cross talk row with a new id from the frequency and the two tone
        /// arrays, or returns null when both arrays fail validation.
        /// </summary>
        private DataAccess.CrossTalkResult? AddCrossTalkResults(CrossTalkData item)
        {
            DataAccess.CrossTalkResult? ret = null;
            // One passing tone array is enough to build the row.
            if (ValidateCrossTalkResults(item))
            {
                // The tone arrays are serialized whole with no entries dropped; the frequency is
                // copied as a scalar and the incidence angle is fixed to 0 degrees.
                ret = new DataAccess.CrossTalkResult()
                {
                    Id = GetNewId(KeyToken),
                    Frequency = item.Frequency,
                    ToneOn = TaldeFen.ToByteArray(item.ToneOn),
                    ToneOff = TaldeFen.ToByteArray(item.ToneOff),
                    IncidenceAngle = (int)LegacyIncidenceAngle.Degrees0,
                };
            }
            return ret;
        }

        /// <summary>
        /// Accepts when either ToneOn or ToneOff passes ValidateFloatValues.
        /// </summary>
        private bool ValidateCrossTalkResults(CrossTalkData item)
        {
            return (false
                || ValidateFloatValues(item.ToneOn, 0.00f)
                || ValidateFloatValues(item.ToneOff, 0.00f)
                );
        }
        #endregion
    }
}
