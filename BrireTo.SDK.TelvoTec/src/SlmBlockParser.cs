/*
 * Turns the binary blocks of a sound level meter file into fields of an SlmRecord. Each public
 * ProcessBlock method gets the stream at one block's data, the record and the block header (type,
 * version, data length, record count). Most read at most one marshalled struct, skip any surplus
 * so the next header follows, convert with TaldeFen.ByteArrayToStruct and copy fields into the
 * record. Order matters: the controls block sets weighting, detector, integration, bandwidth, mode
 * and time history counts that the overall, interval, event and time history readers consult. The
 * preferences reader compares against SysProperties from the system block.
 */
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.MetaData;
using BrireTo.SDK.LorvaDex.Utilities;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace BrireTo.SDK.TelvoTec
{
    /// <summary>
    /// Besides the three fields below, all parse state lives in the SlmRecord and, for audio, the
    /// AudioBlockInfo passed to each call. The order in which blocks are handed to the instance
    /// therefore decides what each reader finds already set on the record.
    /// </summary>
    public class SlmBlockParser
    {
        /// <summary>
        /// When true and the process is 32-bit, time history reading stops at
        /// SlmConstants.MaxExcelRows records and FFT history keeps at most 500 entries. In a 64-bit
        /// process the flag has no effect.
        /// </summary>
        private readonly bool _limitFor32Bit;
        /// <summary>
        /// Null when no log provider is given. Its only use goes through the null-conditional
        /// operator, so logging is optional.
        /// </summary>
        private readonly ILogFile _log;
        /// <summary>
        /// Counts FFT history blocks dropped by the 32-bit limit in
        /// ProcessBlockFftMeasurementHistoryData. It is reset to zero whenever an entry is kept
        /// again.
        /// </summary>
        private int _excessFftHistories;

        /// <summary>
        /// Read-only view of the dropped FFT history count kept in the field above.
        /// </summary>
        public int ExcessFftHistories
        {
            get { return _excessFftHistories; }
        }

        /// <summary>
        /// Only stores the 32-bit flag and fetches the FileProcessing log. No stream or record is
        /// bound here, because each ProcessBlock call receives them as arguments.
        /// </summary>
        public SlmBlockParser(bool limitFor32Bit, ILogProvider logProvider = null)
        {
            _limitFor32Bit = limitFor32Bit;
            _log = logProvider?.GetLog(LogType.FileProcessing);
        }

        /// <summary>
        /// Reads the platform information for Type = BLOCK_RECORD_SYSTEM
        /// Adds the platform information to the current SLMRecord
        /// </summary>
        /// <param name="fs">The fs.</param>
        public void ProcessBlockSystem(Stream fs, SlmRecord dataRec, BlockInfo bi)
        {
            // rec is the same object as dataRec, so every write goes to the caller's record.
            SlmRecord rec = dataRec;

            // The new instance only supplies Marshal.SizeOf below and is then replaced by the
            // parsed value.
            SystemSettings_t sys = new SystemSettings_t();

            // make sure the buffer to read bytes into is sized properly to prevent buffer overflows
            var maxCount = Math.Min(Marshal.SizeOf(sys), bi.dataLen);
            // maxCount is the smaller of struct size and block length. Example: a 300-byte struct
            // with dataLen 340 reads 300 bytes and skips 40. With dataLen 260 only 260 bytes are
            // read, so the struct is built from a shorter buffer.
            byte[] buf = new byte[maxCount];
            fs.Read(buf, 0, maxCount);

            // there may be additional data in this block that is extraneous and needs to be skipped over
            if (bi.dataLen > maxCount)
            {
                // Skipping the bytes the struct does not cover leaves the stream at the end of
                // this block's data, where the next block header is expected. Without it, the next
                // header read would start inside this block.
                fs.Seek(bi.dataLen - maxCount, SeekOrigin.Current);
            }

            // Conversion comes before the version correction, because that correction works on the
            // parsed struct fields.
            sys = TaldeFen.ByteArrayToStruct<SystemSettings_t>(buf);

            // correct for xducerunits
            CorrectSystemSettingsForVersionNumber(dataRec, ref sys);

            // SysProperties must be set before the preferences block is parsed.
            // ProcessBlockPreference compares its FFT transducer units against
            // SysProperties.XducerUnits.
            rec.SysProperties = sys;
            rec.SysPropsVersion = bi.ver;
            rec.SysPropsStructSize = bi.dataLen;
            // Any nonzero value counts as enabled.
            rec.XducerEnable = sys.XducerEnable.data != 0;
            rec.XducerUnits = sys.XducerUnits.data;
            rec.XducerUnitsCustom = sys.XducerUnitsCustom.ToString();
            rec.XducerSensitivity = sys.XducerSensitivity.data;
            rec.VoltageCalibration = sys.VoltageCalibration;
            rec.RangeCalibration = sys.RangeCalibration;
            rec.ObaLowRangeCalibration = sys.ObaLowRangeCalibration;
            rec.GainCalibration = sys.GainCalibration;
        }

        /// <summary>
        /// Reads the user preferences (ex: units, time display, ...) for Type = BLOCK_RECORD_USERPREFERENCES
        /// Adds the user preferences to the current SLMRecord
        /// </summary>
        /// <param name="fs">The fs.</param>
        /// <param name="bi">The bi.</param>
        public void ProcessBlockPreference(Stream fs, SlmRecord dataRec, BlockInfo bi)
        {
            SlmRecord rec = dataRec;
            // read the user pref structure
            UserPreferences_t pref = new UserPreferences_t();

            // make sure the buffer to read bytes into is sized properly to prevent buffer overflows
            var maxCount = Math.Min(Marshal.SizeOf(pref), bi.dataLen);
            byte[] buf = new byte[maxCount];
            // read as many bytes as we think we can
            fs.Read(buf, 0, maxCount);

            // there may be additional data in this block that is extraneous and needs to be skipped over
            if (bi.dataLen > maxCount)
            {
                // Same skip as in the system reader: the stream must end at this block's last byte
                // for the next header.
                fs.Seek(bi.dataLen - maxCount, SeekOrigin.Current);
            }

            // Preferences are corrected for the firmware version first, then checked against the
            // system units below.
            pref = TaldeFen.ByteArrayToStruct<UserPreferences_t>(buf);

            // correct for xducerunits
            CorrectUserPreferencesForVersionNumber(dataRec, ref pref);

            // Only the upper 16 bits of each units code are compared. Example: system 0x00020003
            // and preference 0x00010005 give 2 and 1, so the preference is replaced by the whole
            // system code 0x00020003. A preference of 0x00020007 against the same system code
            // would be kept, because both give 2.
            var majorSys = rec.SysProperties.XducerUnits.data >> 16;
            var majorPref = pref.FftUserXducerUnits.data >> 16;
            if (majorSys != majorPref)
            {
                pref.FftUserXducerUnits.data = rec.SysProperties.XducerUnits.data;
            }

            // The whole corrected struct is kept on the record alongside the individual fields
            // copied below.
            rec.UserProperties = pref;
            rec.UserPropsVersion = bi.ver;
            rec.UserPropsStructSize = bi.dataLen;
            rec.DateFormat = pref.DateFormat.data;
            rec.DecimalFormat = pref.DecimalFormat.data;
            rec.Language = pref.Language.data;
            rec.TaktMetricEnable = pref.TaktMetricEnable.data;
            rec.GPSControl = pref.GPSMode.data;
            // Raw integers are cast to enums without a range check, so an unknown value is kept as
            // an unnamed enum value.
            rec.UnitsSystem = (UnitConversion) pref.UnitsSystem.data;
            rec.RICorrection = (RandomCorrection) pref.RICorrection.data;

            // Reference spectra are copied element by element into arrays the record already owns.
            // Each record array must hold at least FullOctaveBins entries.
            for (var i = 0; i < SlmConstants.FullOctaveBins; i++)
            {
                rec.FullOctaveReferenceSpectra1[i] = pref.FullOctaveReferenceSpectra1.data[i];
                rec.FullOctaveReferenceSpectra2[i] = pref.FullOctaveReferenceSpectra2.data[i];
                rec.FullOctaveReferenceSpectra3[i] = pref.FullOctaveReferenceSpectra3.data[i];
                rec.FullOctaveReferenceSpectra4[i] = pref.FullOctaveReferenceSpectra4.data[i];
            }

            // Same copy for the four third-octave reference spectra, bounded by ThirdOctaveBins.
            for (var i = 0; i < SlmConstants.ThirdOctaveBins; i++)
            {
                rec.ThirdOctaveReferenceSpectra1[i] = pref.ThirdOctaveReferenceSpectra1.data[i];
                rec.ThirdOctaveReferenceSpectra2[i] = pref.ThirdOctaveReferenceSpectra2.data[i];
                rec.ThirdOctaveReferenceSpectra3[i] = pref.ThirdOctaveReferenceSpectra3.data[i];
                rec.ThirdOctaveReferenceSpectra4[i] = pref.ThirdOctaveReferenceSpectra4.data[i];
            }

            rec.FullOctaveReferenceSpectra1Name = pref.FullOctaveReferenceSpectra1Name.data;
            rec.FullOctaveReferenceSpectra2Name = pref.FullOctaveReferenceSpectra2Name.data;
            rec.FullOctaveReferenceSpectra3Name = pref.FullOctaveReferenceSpectra3Name.data;
            rec.FullOctaveReferenceSpectra4Name = pref.FullOctaveReferenceSpectra4Name.data;

            rec.ThirdOctaveReferenceSpectra1Name = pref.ThirdOctaveReferenceSpectra1Name.data;
            rec.ThirdOctaveReferenceSpectra2Name = pref.ThirdOctaveReferenceSpectra2Name.data;
            rec.ThirdOctaveReferenceSpectra3Name = pref.ThirdOctaveReferenceSpectra3Name.data;
            rec.ThirdOctaveReferenceSpectra4Name = pref.ThirdOctaveReferenceSpectra4Name.data;
        }

        /// <summary>
        /// Reads the measure settings (ex: detector, frequency weighting, ...) for Type = BLOCK_RECORD_MEASCONTROLS
        /// Adds the measure settings to the current SLMRecord
        /// </summary>
        /// <param name="fs">The fs.</param>
        /// <param name="bi">The bi.</param>
        public void ProcessBlockControls(Stream fs, SlmRecord dataRec, BlockInfo bi)
        {
            SlmRecord rec = dataRec;
            // Used only for its marshalled size until the bytes are parsed below.
            MeasControls_t mc = new MeasControls_t();

            // need to make a buffer that is the size of the MeasControls structure - 16 for the setup name string
            var maxCount = Marshal.SizeOf(mc);
            // The last 16 bytes of the block hold the setup name, so only dataLen - 16 bytes
            // belong to the struct. Example: dataLen 1016 with a 900-byte struct reads 900 bytes,
            // skips 100, then reads the name. A 1100-byte struct reads 1000 bytes and skips
            // nothing.
            var availableCount = bi.dataLen - 16;
            var maxDataCount = Math.Min(maxCount, availableCount);
            byte[] buf = new byte[maxDataCount];
            fs.Read(buf, 0, maxDataCount);

            if (availableCount > maxCount)
            {
                // The skip runs before the name read, so the name always comes from the block's
                // final 16 bytes whatever the struct size.
                fs.Seek(availableCount - maxCount, SeekOrigin.Current);
            }

            //read the next 16 characters as the setup name
            var setupNameBytes = new byte[16];
            fs.Read(setupNameBytes, 0, setupNameBytes.Length);
            // Overwriting the last byte with zero keeps the name to at most 15 characters and
            // terminated, even when the file fills all 16 bytes.
            setupNameBytes[15] = 0;
            rec.SetupName = TaldeFen.ByteArrayToString(setupNameBytes);

            // Parsing happens after the name read but uses only buf, so the stream position no
            // longer matters here.
            mc = TaldeFen.ByteArrayToStruct<MeasControls_t>(buf);

            // correct for lxt older than 4.5.7 with only one fft accum mode
            CorrectControlsForModel(dataRec, ref mc);

            rec.MeasProperties = mc;
            rec.MeasPropsVersion = bi.ver;
            // The stored size excludes the 16 name bytes, unlike the system and preference
            // readers, which store the full dataLen.
            rec.MeasPropsStructSize = availableCount;
            rec.MeasurementPeriod = mc.IntervalTime.data;
            rec.SlmGain = mc.SlmGain.data;
            rec.AudioCompression = mc.AudioCompression.data;
            rec.RmsWeightIndex = (WeightingNdx) mc.SlmFrequencyWeighting.data;
            rec.PeakWeightIndex = (WeightingNdx) mc.SlmPeakFrequencyWeighting.data;
            rec.DetectorIndex = (DetectorNdx) mc.SlmDetector.data;
            // FrequencyWeighting, PeakWeighting and Detector set here drive level selection in
            // ProcessBlockOverall, ProcessBlockOverallFFT, ExpandSimple and CreateInterval. This
            // block must therefore be read before those.
            rec.FrequencyWeighting = rec.GetRmsWeightId((WeightingNdx) mc.SlmFrequencyWeighting.data);
            rec.PeakWeighting = rec.GetPeakWeightId((WeightingNdx) mc.SlmPeakFrequencyWeighting.data);
            rec.Detector = rec.GetDetectorId((DetectorNdx) mc.SlmDetector.data);
            rec.OverallTitle = mc.OverallTitle.data;

            // Dose channels are filled in place, so rec.Dose must already have DoseChannels
            // entries. The exchange rate is narrowed to a byte.
            for (var i = 0; i < SlmConstants.DoseChannels; i++)
            {
                rec.Dose[i].doseName = mc.DoseName[i].data;
                rec.Dose[i].threshEnable = mc.DoseThresholdEnable[i].data != 0;
                rec.Dose[i].exchRate = (byte) mc.DoseExRate[i].data;
                rec.Dose[i].threshold = mc.DoseThreshold[i].data;
                rec.Dose[i].critLevel = mc.DoseCriterionLevel[i].data;
                rec.Dose[i].critDuration = mc.DoseCriterionTime[i].data;
            }

            // EventLevel slots 0 and 1 are the two SPL triggers and slots 2 to 4 the peak
            // triggers. ProcessBlockEvents uses the same order for its counters.
            rec.SplTrig1 = mc.EventLevel[0].data;
            rec.SplTrig2 = mc.EventLevel[1].data;
            rec.PeakTrig1 = mc.EventLevel[2].data;
            rec.PeakTrig2 = mc.EventLevel[3].data;
            rec.PeakTrig3 = mc.EventLevel[4].data;

            for (var i = 0; i < SlmConstants.NumMarkers; i++)
            {
                rec.MarkerNames[i] = mc.MarkerNames[i].data;
            }

            rec.ObaBandWidth = (ObaBandwidth) mc.ObaBandwidth.data;
            rec.SamplePeriod = (TimeHistoryPeriod) mc.TimeHistoryPeriod.data;
            rec.THMngr.THFlags1 = mc.TimeHistoryOptions1.data;
            rec.THMngr.THFlags2 = mc.TimeHistoryOptions2.data;
            rec.THMngr.THFlags3 = mc.TimeHistoryOptions3.data;

            // Time history sizes are computed only when the data logging option is purchased
            // (PurOptions must already be set) and enabled in the controls. Otherwise all counts
            // are zero, so ProcessBlockTimeHistory finds no floats per record and reads no
            // records.
            if ((rec.PurOptions&(uint) PurchasedOption.DataLogging) > 0 && mc.TimeHistoryEnable.data > 0)
            {
                rec.THMngr.SetNumVals();
            }
            else
            {
                rec.THMngr.NumOba11Vals = 0;
                rec.THMngr.NumOba13Vals = 0;
                rec.THMngr.NumFloatVals = 0;
            }

            // Integration decides, in the overall, interval and spectra code, whether Leq comes
            // from the linear total or from the selected detector.
            rec.Integration = (IntegrationMethod) mc.IntegrationInput.data;

            // The spectra info is copied out, changed and assigned back, so the update reaches the
            // record even if SpectraInfo_t is a value type.
            SpectraInfo_t si = rec.FullOctaveSpectra;
            si.range = mc.ObaRange.data;
            si.bandWidth = 0;
            // Bandwidth code 1 or 3 enables full octave, and 2 or 3 enables third octave, so 3
            // enables both. Example: code 2 leaves the full octave bandWidth at 0 and sets the
            // third octave one to 1.
            if (mc.ObaBandwidth.data == 1 || mc.ObaBandwidth.data == 3)
            {
                si.bandWidth = 1;
            }

            si.type = SlmConstants.FullOctave;
            rec.FullOctaveSpectra = si;

            si = rec.ThirdOctaveSpectra;
            si.range = mc.ObaRange.data;
            si.bandWidth = 0;
            if (mc.ObaBandwidth.data == 2 || mc.ObaBandwidth.data == 3)
            {
                si.bandWidth = 1;
            }

            si.type = SlmConstants.ThirdOctave;
            rec.ThirdOctaveSpectra = si;

            // Percentile levels are copied for the NumLns Ln values the record reports.
            for (var i = 0; i < SlmConstants.NumLns; ++i)
            {
                rec.LnValues[i] = mc.Percentiles.data[i];
            }

            rec.DayTime = mc.DayTime.data;
            rec.EveningTime = mc.EveningTime.data;
            rec.NightTime = mc.NightTime.data;
            rec.EveningPenalty = mc.EveningPenalty.data;
            rec.NightPenalty = mc.NightPenalty.data;

            rec.MeasSnapShotEnable = mc.SaveMsmtAudioSnapshot.data != 0;
            rec.MeasSnapShotPeriod = mc.MsmtAudioSnapshotPeriod.data;
            rec.EnableExceedAudioSnapshot = mc.SaveExcdAudioSnapshot.data != 0;
            rec.ExcSnapShotPeriod = mc.ExcdAudioSnapshotPeriod.data;
            rec.SnapShotPreTrig = mc.ExcdAudioSnapshotPreTriggerPeriod.data;
            rec.ExcdTHSpectra = mc.ExceedanceSpectralTimeHistoryEnable.data;
            rec.ExcdTHPeriod = (TimeHistoryPeriod) mc.ExceedanceTimeHistoryPeriod.data;
            rec.MeasSpectralLn = mc.SpectralLnMode.data;
            rec.ExcdTHCount = mc.EventTHCount.data;
            rec.ExcdTHPreCount = mc.EventTHPreCount.data;
            rec.ObaWeightIndex = (WeightingNdx) mc.ObaWeighting.data;
            rec.WindScale = mc.WindScale.data;
            rec.WindUnits = mc.WindUnits.data;
            rec.WindDirection = (WindDirection) mc.WindDirection.data;
            rec.WindThreshold = mc.WindThreshold.data;
            rec.WindExcdLevel = mc.WindExcdLevel.data;
            rec.WindHysteresis = mc.WindHysteresis.data;
            rec.WindPause = mc.WindPause.data;

            rec.ADC1Scale = mc.ADC1Scale.data;
            rec.ADC1Offset = mc.ADC1Offset.data;
            rec.ADC1Units = mc.ADC1Units.data;
            rec.ADC1Description = mc.ADC1Description.data;

            rec.ADC2Scale = mc.ADC2Scale.data;
            rec.ADC2Offset = mc.ADC2Offset.data;
            rec.ADC2Units = mc.ADC2Units.data;
            rec.ADC2Description = mc.ADC2Description.data;

            rec.WeatherOption = (WeatherEnable) mc.EnableWeather.data;
            rec.ObaMaxSpectra = mc.ObaMaxSpectrumMode.data;

            rec.Mode = (InstrumentMode) mc.InstrumentMode.data;

            // Only modes from 0 through InstrumentMode.Fft take the FFT, RT60 and heater fields
            // below. Any other value, negative or higher, is replaced by Slm, and those record
            // fields keep whatever they held before.
            if ((int) rec.Mode >= 0 && (int) rec.Mode <= (int) InstrumentMode.Fft)
            {
                rec.ExitTime = mc.ExitTime.data;
                rec.LoBand = (Frequency) mc.LowestFrequency.data;
                rec.HiBand = (Frequency) mc.HighestFrequency.data;

                rec.Rt60NoiseType = (Rt60NoiseType) mc.RT60_NoiseType.data;
                rec.Rt60Attenuation = mc.RT60_NoiseAttenuation.data;
                rec.Rt60TriggerMethod = (Rt60Method) mc.RT60_Method.data;
                rec.Rt60TriggerSource = (Frequency) mc.RT60_TriggerSource.data;
                rec.Rt60TriggerLevel = mc.RT60_TriggerLevel.data;
                rec.Rt60Bandwidth = (Rt60Bandwidth) mc.RT60_Bandwidth.data;
                rec.Rt60BuildTime = mc.RT60_BuildTime.data;
                rec.Rt60RunTime = (Rt60RunTime) mc.RT60_RunTime.data;
                rec.Rt60RunCount = mc.RT60_RunCount.data;
                rec.Rt60SamplePeriod = (Rt60SamplePeriod)mc.RT60_ByTimeSamplePeriod.data;
                rec.Rt60SaveAverage = mc.RT60_SaveAverageTimeSeries.data;
                rec.Rt60SaveAll = mc.RT60_SaveAllTimeSeries.data;

                rec.FftWindow = (FftWindow) mc.FFT_WindowType.data;
                rec.FftFreqSpan = (FftFrequencySpan) mc.FFT_FreqSpan.data;
                rec.FftLines = (FftLines) mc.FFT_NumLines.data;
                rec.FftRunMode = (FftRunMode) mc.FFT_RunMode.data;
                rec.FftTonality = (FftTonalityStandard) mc.Tonality_1996_2.data;
                rec.ToneSeekDelta = (FftToneSeekDelta) mc.ToneSeekDelta.data;
                rec.RegressionRange = (FftRegressionRange) mc.RegressionSpan.data;

                rec.RunTimer = mc.RunTimer.data;

                rec.MeasHistEnabled = mc.MeasurementHistoryEnable.data;
                rec.MeasCounts = mc.MeasurementCounter.data;
                rec.ObaRange = (ObaRange) mc.ObaRange.data;

                rec.VaisalaHeaterState = (HeaterState) mc.VaisalaHeaterState.data;
                rec.VaisalaHeaterEnaTime = mc.VaisalaHeaterEnaTime.data;
                rec.VaisalaHeaterDisTime = mc.VaisalaHeaterDisTime.data;
            }
            else
            {
                // default to sound level meter mode
                rec.Mode = InstrumentMode.Slm;
            }

            // These alert fields are taken only from block version 19 or later.
            if (bi.ver >= 19)
            {
                rec.MeasAlertTriggerSource = mc.MeasAlertTriggerSource.data;
                rec.MeasAlertTriggerLevel = mc.MeasAlertTriggerLevel.data;
            }
        }

        /// <summary>
        /// Reads the calibration setting for Type = BLOCK_RECORD_CAL_OLD
        /// Adds the most recent calibration data to the current SLMRecord
        /// </summary>
        /// <param name="fs">The fs.</param>
        /// <param name="dataRec">The rec.</param>
        /// <param name="bi">The bi.</param>
        public void ProcessBlockCal(Stream fs, SlmRecord dataRec, BlockInfo bi)
        {
            // Old-format calibration history: the whole struct is stored as OldCalData, with no
            // field copies.
            CalHistory_t cal = new CalHistory_t();

            // make sure the buffer to read bytes into is sized properly to prevent buffer overflows
            var maxCount = Math.Min(Marshal.SizeOf(cal), bi.dataLen);
            byte[] buf = new byte[maxCount];
            fs.Read(buf, 0, maxCount);

            if (bi.dataLen > maxCount)
            {
                fs.Seek(bi.dataLen - maxCount, SeekOrigin.Current);
            }

            cal = TaldeFen.ByteArrayToStruct<CalHistory_t>(buf);

            dataRec.OldCalData = cal;
        }

        /// <summary>
        /// Reads the overall measurement info (ex: leq, exposure time, ...) for 
        /// Type = BLOCK_RECORD_OVERALL,BLOCK_RECORD_OVERALLPLUSSPECTRAS, BLOCK_RECORD_BLOCK_RECORD_OVERALLPLUSFFT 
        /// Adds the results to the current SLMRecord
        /// </summary>
        /// <param name="fs">The fs.</param>
        /// <param name="dataRec">The rec.</param>
        /// <param name="bi">The bi.</param>
        public void ProcessBlockOverall(Stream fs, SlmRecord dataRec, BlockInfo bi)
        {
            SlmRecord rec = dataRec;

            // read extra slm2 stuff after baseslmrecord_type_t
            slm2 total = new slm2();

            // Reads up to one slm2 struct. A shorter block gives a partial buffer, and a longer
            // one has its tail skipped after the read.
            var maxCount = Math.Min(Marshal.SizeOf(total), bi.dataLen);
            byte[] buf = new byte[maxCount];
            // read as many bytes from the record as we can before the next record
            fs.Read(buf, 0, maxCount);

            if (bi.dataLen > maxCount)
            {
                fs.Seek(bi.dataLen - maxCount, SeekOrigin.Current);
            }

            total = TaldeFen.ByteArrayToStruct<slm2>(buf);

            // The raw slm2 is kept on the record in AnyData, besides the derived fields.
            rec.AnyData = total;

            // get detector times-series info

            DetectorTs_t selectedWeightingDetector;
            // RMS weighting picks the A, C or Z detector set. Any other id falls back to A.
            switch (rec.FrequencyWeighting)
            {
                case RmsWeightId.A:
                    selectedWeightingDetector = total.a;
                    break;
                case RmsWeightId.C:
                    selectedWeightingDetector = total.c;
                    break;
                case RmsWeightId.Z:
                    selectedWeightingDetector = total.z;
                    break;
                default:
                    selectedWeightingDetector = total.a;
                    break;
            }

            DetectorTs_t selectedPeakWeightingDetector;
            // The peak weighting is chosen independently of the RMS weighting, so Peak and SEA can
            // come from a different set than Leq.
            switch (rec.PeakWeighting)
            {
                case PeakWeightId.A:
                    selectedPeakWeightingDetector = total.a;
                    break;
                case PeakWeightId.C:
                    selectedPeakWeightingDetector = total.c;
                    break;
                case PeakWeightId.Z:
                    selectedPeakWeightingDetector = total.z;
                    break;
                default:
                    selectedPeakWeightingDetector = total.a;
                    break;
            }

            LevelTs_t mainLevel;

            // The main level comes from the measured detector of the chosen weighting. An unknown
            // detector falls back to Fast, as in LoadSpectraData.
            switch (rec.Detector)
            {
                case DetectorId.Impulse:
                    mainLevel = selectedWeightingDetector.impulse;
                    break;

                case DetectorId.Fast:
                    mainLevel = selectedWeightingDetector.fast;
                    break;

                case DetectorId.Slow:
                    mainLevel = selectedWeightingDetector.slow;
                    break;

                default:
                    mainLevel = selectedWeightingDetector.fast;
                    break;
            }

            // get octave and third octave spectra

            if ((rec.PurOptions&(uint) PurchasedOption.FullOctave) > 0) // full octave support
            {
                // Full octave bands are stored on the third-octave index grid: i starts at 1 and
                // steps by 3, while resultsId counts octave entries. Example: i = 1, 4, 7 fill
                // spectra slots 1, 4 and 7 from octave[0], octave[1] and octave[2].
                const int start = 1;
                const int step = 3;

                var resultsId = 0;
                for (var i = start; i < SlmConstants.ThirdOctaveBins; i += step)
                {
                    var detector = total.octave[resultsId];
                    // The spectra are copied out, filled through ref and written back on each
                    // pass, so every band lands in the record.
                    var spectra = rec.FullOctaveSpectra;
                    LoadSpectraData(ref spectra, rec.Detector, i, detector, rec.Integration);
                    rec.FullOctaveSpectra = spectra;

                    resultsId++;
                }
            }

            // Third octave bands map one to one: slot i comes from third[i].
            if ((rec.PurOptions&(uint) PurchasedOption.ThirdOctave) > 0)
                // third octave support
            {
                const int start = 0;
                const int step = 1;

                var resultsId = 0;
                for (var i = start; i < SlmConstants.ThirdOctaveBins; i += step)
                {
                    var detector = total.third[resultsId];
                    var spectra = rec.ThirdOctaveSpectra;
                    LoadSpectraData(ref spectra, rec.Detector, i, detector, rec.Integration);
                    rec.ThirdOctaveSpectra = spectra;

                    resultsId++;
                }
            }

            // A start time of zero or less in the block keeps the StartTime already on the record.
            rec.StartTime = total.starttime > 0 ? total.starttime : rec.StartTime;
            rec.EndTime = total.endtime;
            // count is divided by 10. Example: a count of 36000 gives a RunTime of 3600.
            rec.RunTime = total.count/10.0f;
            rec.PauseTime = total.pausetime;
            rec.PreampName = " ";
            rec.Peak = selectedPeakWeightingDetector.peak.max.ToDecibels();

            // With linear integration, Leq uses the weighting's linear total; otherwise it uses
            // the level of the selected detector.
            var level = rec.Integration == IntegrationMethod.Linear
                ? selectedWeightingDetector.linear.level
                : mainLevel.level;
            rec.Leq = level.ToDecibels();
            rec.Min = mainLevel.min.ToDecibels();
            rec.Max = mainLevel.max.ToDecibels();
            rec.MaxTime = mainLevel.tmax;
            rec.MinTime = mainLevel.tmin;
            rec.PeakMaxTime = selectedPeakWeightingDetector.peak.tmax;
            rec.SEA = selectedPeakWeightingDetector.peak.level.ToDecibels();
            // LAeq and LCeq always use the A and C sets, whatever RMS weighting was chosen. With
            // non-linear integration, an unknown detector gives InvalidVal for both.
            if (rec.Integration == IntegrationMethod.Linear)
            {
                rec.LAeq = total.a.linear.level.ToDecibels();
                rec.LCeq = total.c.linear.level.ToDecibels();
            }
            else
            {
                switch (rec.Detector)
                {
                    case DetectorId.Impulse:
                        rec.LAeq = total.a.impulse.level.ToDecibels();
                        rec.LCeq = total.c.impulse.level.ToDecibels();
                        break;

                    case DetectorId.Fast:
                        rec.LAeq = total.a.fast.level.ToDecibels();
                        rec.LCeq = total.c.fast.level.ToDecibels();
                        break;

                    case DetectorId.Slow:
                        rec.LAeq = total.a.slow.level.ToDecibels();
                        rec.LCeq = total.c.slow.level.ToDecibels();
                        break;

                    default:
                        rec.LAeq = SlmConstants.InvalidVal;
                        rec.LCeq = SlmConstants.InvalidVal;
                        break;
                }
            }

            // The block's final four bytes hold a float, read by seeking absolutely from the
            // header values. Example: start 1000 and len 512 seek to 1508, and reading 4 bytes
            // leaves the stream at 1512, the block end, regardless of where the skip above left
            // it.
            fs.Seek(bi.start + bi.len - 4, SeekOrigin.Begin);

            byte[] floatBytes = new byte[4];
            fs.Read(floatBytes, 0, floatBytes.Length);
            // BitConverter reads in the machine's byte order.
            var lower5 = BitConverter.ToSingle(floatBytes, 0);
            rec.LTm5 = lower5.ToDecibels();
            rec.LwIeq = selectedWeightingDetector.impulse.level.ToDecibels();
            rec.Lweq = selectedWeightingDetector.linear.level.ToDecibels();
        }

        /// <summary>
        /// Reads overall fft info for BLOCK_TYPE_OVERALL_FFT_SPECTRA
        /// Adds the results to the current SLMRecord
        /// </summary>
        /// <param name="fs"></param>
        /// <param name="dataRec"></param>
        /// <param name="bi"></param>
        public void ProcessBlockOverallFFT(Stream fs, SlmRecord dataRec, BlockInfo bi)
        {
            SlmRecord rec = dataRec;

            // read extra slm2 stuff after baseslmrecord_type_t
            var total = new slm2();

            // Same struct read and skip as ProcessBlockOverall; only the conversion of single
            // values differs.
            var maxCount = Math.Min(Marshal.SizeOf(total), bi.dataLen);
            byte[] buf = new byte[maxCount];
            // read as many bytes from the record as we can before the next record
            fs.Read(buf, 0, maxCount);

            if (bi.dataLen > maxCount)
            {
                fs.Seek(bi.dataLen - maxCount, SeekOrigin.Current);
            }

            // if this is an fft record, it will have had the number of lines and spans 
            // assigned to the measurement data so we can 
            // retrieve them here for conversion
            var unitsConversionFunc = FftCore.GenerateUnitsConversionFunc(rec, -1);

            // The conversion function is built from the record, not from this block. It reflects
            // whatever FFT settings the record holds when this call starts.
            total = TaldeFen.ByteArrayToStruct<slm2>(buf);

            rec.AnyData = total;

            // get detector times-series info

            DetectorTs_t selectedWeightingDetector;
            switch (rec.FrequencyWeighting)
            {
                case RmsWeightId.A:
                    selectedWeightingDetector = total.a;
                    break;
                case RmsWeightId.C:
                    selectedWeightingDetector = total.c;
                    break;
                case RmsWeightId.Z:
                    selectedWeightingDetector = total.z;
                    break;
                default:
                    selectedWeightingDetector = total.a;
                    break;
            }

            DetectorTs_t selectedPeakWeightingDetector;
            switch (rec.PeakWeighting)
            {
                case PeakWeightId.A:
                    selectedPeakWeightingDetector = total.a;
                    break;
                case PeakWeightId.C:
                    selectedPeakWeightingDetector = total.c;
                    break;
                case PeakWeightId.Z:
                    selectedPeakWeightingDetector = total.z;
                    break;
                default:
                    selectedPeakWeightingDetector = total.a;
                    break;
            }

            LevelTs_t mainLevel;

            switch (rec.Detector)
            {
                case DetectorId.Impulse:
                    mainLevel = selectedWeightingDetector.impulse;
                    break;

                case DetectorId.Fast:
                    mainLevel = selectedWeightingDetector.fast;
                    break;

                case DetectorId.Slow:
                    mainLevel = selectedWeightingDetector.slow;
                    break;

                default:
                    mainLevel = selectedWeightingDetector.fast;
                    break;
            }

            // get octave and third octave spectra

            if ((rec.PurOptions&(uint) PurchasedOption.FullOctave) > 0) // full octave support
            {
                const int start = 1;
                const int step = 3;

                var resultsId = 0;
                for (var i = start; i < SlmConstants.ThirdOctaveBins; i += step)
                {
                    var detector = total.octave[resultsId];
                    var spectra = rec.FullOctaveSpectra;
                    LoadSpectraData(ref spectra, rec.Detector, i, detector, rec.Integration);
                    rec.FullOctaveSpectra = spectra;

                    resultsId++;
                }
            }

            if ((rec.PurOptions&(uint) PurchasedOption.ThirdOctave) > 0)
                // third octave support
            {
                const int start = 0;
                const int step = 1;

                var resultsId = 0;
                for (var i = start; i < SlmConstants.ThirdOctaveBins; i += step)
                {
                    var detector = total.third[resultsId];
                    var spectra = rec.ThirdOctaveSpectra;
                    LoadSpectraData(ref spectra, rec.Detector, i, detector, rec.Integration);
                    rec.ThirdOctaveSpectra = spectra;

                    resultsId++;
                }
            }

            rec.StartTime = total.starttime > 0 ? total.starttime : rec.StartTime;
            rec.EndTime = total.endtime;
            rec.RunTime = total.count/10.0f;
            rec.PauseTime = total.pausetime;
            rec.PreampName = " ";

            // Single values here go through unitsConversionFunc instead of ToDecibels. The octave
            // spectra above still use LoadSpectraData and so remain in decibels.
            rec.Peak = unitsConversionFunc(selectedPeakWeightingDetector.peak.max);

            var level = rec.Integration == IntegrationMethod.Linear
                ? selectedWeightingDetector.linear.level
                : mainLevel.level;
            rec.Leq = unitsConversionFunc(level);
            rec.Min = unitsConversionFunc(mainLevel.min);
            rec.Max = unitsConversionFunc(mainLevel.max);
            rec.MaxTime = mainLevel.tmax;
            rec.MinTime = mainLevel.tmin;
            rec.PeakMaxTime = selectedPeakWeightingDetector.peak.tmax;
            rec.SEA = unitsConversionFunc(selectedPeakWeightingDetector.peak.level);
            if (rec.Integration == IntegrationMethod.Linear)
            {
                rec.LAeq = unitsConversionFunc(total.a.linear.level);
                rec.LCeq = unitsConversionFunc(total.c.linear.level);
            }
            else
            {
                switch (rec.Detector)
                {
                    case DetectorId.Impulse:
                        rec.LAeq = unitsConversionFunc(total.a.impulse.level);
                        rec.LCeq = unitsConversionFunc(total.c.impulse.level);
                        break;

                    case DetectorId.Fast:
                        rec.LAeq = unitsConversionFunc(total.a.fast.level);
                        rec.LCeq = unitsConversionFunc(total.c.fast.level);
                        break;

                    case DetectorId.Slow:
                        rec.LAeq = unitsConversionFunc(total.a.slow.level);
                        rec.LCeq = unitsConversionFunc(total.c.slow.level);
                        break;

                    default:
                        rec.LAeq = SlmConstants.InvalidVal;
                        rec.LCeq = SlmConstants.InvalidVal;
                        break;
                }
            }

            // Same trailing float as in ProcessBlockOverall, converted with the FFT units
            // function.
            fs.Seek(bi.start + bi.len - 4, SeekOrigin.Begin);

            byte[] floatBytes = new byte[4];
            fs.Read(floatBytes, 0, floatBytes.Length);
            var lower5 = BitConverter.ToSingle(floatBytes, 0);
            rec.LTm5 = unitsConversionFunc(lower5);
            rec.LwIeq = unitsConversionFunc(selectedWeightingDetector.impulse.level);
            rec.Lweq = unitsConversionFunc(selectedWeightingDetector.linear.level);
        }

        /// <summary>
        /// Reads the dose info for BLOCK_RECORD_DOSE
        /// Adds the results to the current SLMRecord
        /// </summary>
        /// <param name="fs"></param>
        /// <param name="dataRec"></param>
        /// <param name="bi"></param>
        public void ProcessBlockDose(Stream fs, SlmRecord dataRec, BlockInfo bi)
        {
            SlmRecord rec = dataRec;

            // One Twa_t per dose channel, laid out back to back in the block.
            var twaDoses = new Twa_t[SlmConstants.DoseChannels];
            // Create rows of the small stuff
            var twa_size = Marshal.SizeOf(twaDoses[0]);
            // Expected byte count for all channels. Example: 4 channels of 16 bytes give 64.
            var buf_size = twa_size*SlmConstants.DoseChannels;
            var maxCount = Math.Min(buf_size, bi.dataLen);

            byte[] buf = new byte[maxCount];
            fs.Read(buf, 0, maxCount);

            // Bytes beyond the channel table are skipped, so the stream ends at the block end.
            if (bi.dataLen > buf_size)
            {
                fs.Seek(bi.dataLen - buf_size, SeekOrigin.Current);
            }

            // Parse all the Twa_t structures.
            for (var i = 0; i < SlmConstants.DoseChannels; i++)
            {
                // Channel i starts at i × twa_size in the buffer; with 16-byte entries, channel 2
                // starts at byte 32. Each level is stored in decibels.
                twaDoses[i] = TaldeFen.ByteArrayToStruct<Twa_t>(buf, i*twa_size);
                rec.TWA[i] = twaDoses[i].level.ToDecibels();
            }
        }

        /// <summary>
        /// Reads the ln table for Type = BLOCK_RECORD_LN_TABLE
        /// Adds the results to the current SLMRecord
        /// </summary>
        /// <param name="fs"></param>
        /// <param name="dataRec"></param>
        /// <param name="bi"></param>
        public void ProcessBlockLnTable(Stream fs, SlmRecord dataRec, BlockInfo bi)
        {
            // A length that is not a multiple of four is not a table of 32-bit words. The whole
            // block is then skipped and the record left unchanged. Example: dataLen 402 skips 402
            // bytes.
            if (bi.dataLen%4 != 0)
            {
                fs.Seek(bi.dataLen, SeekOrigin.Current);
                return;
            }

            SlmRecord rec = dataRec;
            // A default Ln configuration is created when no LnConfig block came first. It is
            // stored on the record so later Ln readers share the same object.
            var ln = rec.LnStatConfig ?? new LnStatConfig(SlmConstants.LnBinsPerdB, SlmConstants.LnLowerdB, SlmConstants.LnUpperdB);
            rec.LnStatConfig = ln;

            // read ln table structure
            LnTable_t lnt = new LnTable_t();
            var maxCount = Math.Min(Marshal.SizeOf(lnt), bi.dataLen);
            // bins is one less than the number of 4-byte words read. Example: maxCount 804 holds
            // 201 words and gives 200 bins.
            var bins = maxCount/4 - 1;
            byte[] buf = new byte[maxCount];
            fs.Read(buf, 0, maxCount);
            
            lnt = TaldeFen.ByteArrayToStruct<LnTable_t>(buf);

            // Version, bin count and raw table are kept together in one stats value on the record.
            LnStatTable_t m_stats = new LnStatTable_t
                {
                    version = bi.ver,
                    numBins = bins,
                    lnTable = lnt
                };

            rec.LnStats = m_stats;

            var estimatedUpper = Math.Abs(ln.CalculateUpperdB(bins) - ln.UpperdB);

            // save overall ln measure data, copy to a measure structure
            SlmLnInfo_t lni = rec.LnInfo;
            // Only the version of LnInfo changes here; the struct is copied, changed and written
            // back.
            lni.version = bi.ver;
            rec.LnInfo = lni;

            // Overall Ln values are computed through the record only after LnStats and LnInfo are
            // assigned above.
            for (var i = 0; i < SlmConstants.NumLns; i++)
            {
                rec.OverallLns[i] = rec.GetLn(i, false, false);
            }
        }

        // Ln Table for version one and NOT Spectral Ln
        public void ProcessBlockLegacyLnTable(Stream fs, SlmRecord dataRec, BlockInfo bi)
        {
            SlmRecord rec = dataRec;

            var ln = rec.LnStatConfig ?? new LnStatConfig(SlmConstants.LnBinsPerdB, SlmConstants.LnLowerdB, SlmConstants.LnUpperdB);
            rec.LnStatConfig = ln;

            // Block version 2 uses NumLnStatBins words including bin 0. Any other version uses
            // NumStatBins words with bin 0 forced to zero.
            var version2 = bi.ver == 2;
            var bins = version2 ? SlmConstants.NumLnStatBins : SlmConstants.NumStatBins;
            var bufSize = 4 * bins;

            var maxCount = Math.Min(bufSize, bi.dataLen);

            // read ln stats table
            byte[] buffer = new byte[maxCount];

            // dataRemaining is the number of bytes this method reads: a 4-byte sample count plus
            // bufSize, with the extra 4 counted only for version 2. Example with 100 bins: version
            // 2 reads 4 + 400 = 404, and version 1 reads 4 + 396 = 400.
            var dataRemaining = bufSize + (version2 ? 4 : 0);

            SlmLnInfo_t lni = rec.LnInfo;
            lni.version = bi.ver;
            // The first word is the sample count, read into the start of the reused buffer.
            fs.Read(buffer, 0, 4);
            lni.samples = BitConverter.ToInt32(buffer, 0);

            // In version 1 the table starts at bin 1, so one word fewer is read and entries are
            // written from index 1.
            var firstBin = !version2 ? 1 : 0;
            fs.Read(buffer, 0, maxCount - firstBin*4);
            for (var i = 0; i < bins - firstBin; i++)
            {
                lni.lnTable[i + firstBin] = BitConverter.ToInt32(buffer, i*4);
            }

            // Version 1 has no stored bin 0, so it is set to zero; version 2 keeps the value read.
            lni.lnTable[0] = version2 ? lni.lnTable[0] : 0;
            lni.baseDB = SlmConstants.LnLowerdB;
            lni.status = 1;
            rec.LnInfo = lni;
            for (var i = 0; i < SlmConstants.NumLns; ++i)
            {
                // Unlike ProcessBlockLnTable, GetLn is called here with true as its second
                // argument.
                rec.OverallLns[i] = rec.GetLn(i, true, false);
            }

            // Bytes past what was read are skipped. Example: version 2 with 100 bins and dataLen
            // 420 skips 420 - 404 = 16 bytes.
            if (dataRemaining < bi.dataLen)
            {
                fs.Seek(bi.dataLen - dataRemaining, SeekOrigin.Current);
            }
        }

        /// <summary>
        /// Reads the session record for Type = BLOCK_RECORD_SESSIONLOG
        /// Adds the results to the current SLMRecord
        /// </summary>
        /// <param name="fs"></param>
        public void ProcessBlockSession(Stream fs, SlmRecord dataRec, BlockInfo bi)
        {
            SlmRecord rec = dataRec;

            SessionLog_t l = new SessionLog_t();

            // With no records, or fewer data bytes than records, there is no usable stride. The
            // whole block is then skipped and nothing is added.
            if (bi.numRecords <= 0 || bi.dataLen < bi.numRecords)
            {
                if (bi.dataLen > 0)
                {
                    fs.Seek(bi.dataLen, SeekOrigin.Current);
                }
                return;
            }

            var maxCount = Marshal.SizeOf(l);
            // Each record occupies dataLen / numRecords bytes, using integer division. Example:
            // dataLen 400 and 8 records give a 50-byte stride and 8 passes.
            var strideDist = bi.dataLen / bi.numRecords;

            // If we're adding a new field to SessionLog_t, we gotta update the version...
            // Clearly identify stride
            var maxPossibleRunRecords = bi.dataLen / strideDist;
            // Only as much of each stride as the struct holds is read. A longer stride has its
            // tail skipped after parsing; a shorter one yields a partial struct.
            var maxDataCount = Math.Min(maxCount, strideDist);
            byte[] buf = new byte[maxDataCount];
            for (var i = 0; i < maxPossibleRunRecords; i++)
            {
                // Stops early when the stream is exhausted, so a truncated file yields fewer run
                // records.
                if (fs.Position >= fs.Length)
                {
                    break;
                }

                fs.Read(buf, 0, maxDataCount);

                l = TaldeFen.ByteArrayToStruct<SessionLog_t>(buf);

                // The low 8 bits of flags hold the action cause.
                switch ((ActionCause)(l.flags&0xff))
                {
                    // old calibration return value is scaled by 10
                    case ActionCause.ActionCal:
                    {
                        // Blocks older than version 3 store the calibration level in count, scaled
                        // by 10. Example: a count of 940 becomes 94.0.
                        if (bi.ver < 3)
                        {
                            l.data.cal_level = l.count / 10.0f;
                        }

                        break;
                    }

                    // old calibration return value is scaled by 100
                    case ActionCause.ActionCalChange:
                    {
                        // For a calibration change the scale is 100. Example: a count of 9400
                        // becomes 94.0.
                        if (bi.ver < 3)
                        {
                            l.data.cal_level = l.count / 100.0f;
                        }
                        break;
                    }

                    default:
                    {
                        break;
                    }
                }

                // Skipping the rest of the stride keeps each read aligned to the next record.
                if (strideDist > maxDataCount)
                {
                    fs.Seek(strideDist - maxDataCount, SeekOrigin.Current);
                }

                // Every parsed record is added, whatever its cause.
                rec.SessionLog.AddRunRecord(l);
            }
        }

        /// <summary>
        /// Reads the audio sessions for  Type = BLOCK_RECORD_VOICEMEMO
        /// Adds the results to the current SLMRecord
        /// </summary>
        /// <param name="fs"></param>
        /// <param name="bi"></param>
        public void ProcessBlockVoice(Stream fs, SlmRecord dataRec, BlockInfo bi)
        {
            SlmRecord rec = dataRec;

            // read a 44 byte header if that exists, into a wav header structure so we can guess the 
            // data size in the overall record, since older versions of the original slm.c appeared to 
            // record extra data at the end of this record type
            var wordsPerSample = 2;

            // unsigned 16 bit int with 1 channel, PCM standard
            var dataSize = wordsPerSample*bi.numRecords;
            // dataSize is two bytes per sample, and buf_size adds 44. Example: 8000 samples give
            // 16000 data bytes and buf_size 16044. With dataLen 16100, the first 56 bytes are
            // skipped before the sample rate is read.
            var buf_size = dataSize + 44;

            if (buf_size < bi.dataLen)
            {
                fs.Seek(bi.dataLen - buf_size, SeekOrigin.Current);
            }

            // The reader is not disposed here, so it does not close fs.
            BinaryReader reader = new BinaryReader(fs);

            // The sample rate is a 16-bit value read right before the audio. DataOffset is taken
            // after that read, so it points at the first sample. Voice data is recorded as 16-bit
            // mono with a fixed gain of 5.
            var sound = new SoundRecord
                {
                    SampleRate = reader.ReadInt16(),
                    Channels = 1,
                    DataOffset = fs.Position,
                    DataSize = dataSize,
                    Gain = 5.0f,
                    Id = -1,
                    NumBitsPerSample = 16,
                    NumSamples = bi.numRecords,
                    PreRecord = 0,
                    Format = AudioFormat.Wave,
                    Type = AudioType.Voice
                };

            // The playable stream is a generated WAV header followed by a window of dataSize bytes
            // over fs, starting right after the sample rate.
            ConcatenatedStream stream = new ConcatenatedStream();
            stream.Add(WaveAudio.CreateHeader(sound.SampleRate, sound.Channels, sound.NumBitsPerSample, sound.DataSize));
            stream.Add(new SubStream(fs, fs.Position, dataSize));

            sound.DataStream = stream;

            // Voice memos go to VoiceData, separate from the AudioData list filled by
            // ProcessBlockAudio.
            rec.SessionLog.VoiceData.Add(sound);
        }

        /// <summary>
        /// Reads the audio sessions for Type = BLOCK_RECORD_AUDIO
        /// Adds the results to the current SLMRecord
        /// </summary>
        /// <param name="fs"></param>
        /// <param name="dataRec"></param>
        /// <param name="bi"></param>
        public void ProcessBlockAudio(Stream fs, SlmRecord dataRec, BlockInfo bi, ref AudioBlockInfo abi)
        {
            SlmRecord rec = dataRec;

            // Peeking at the format token and building windows over the data need both reading and
            // seeking, so other streams are rejected with ArgumentException.
            if (!fs.CanRead || !fs.CanSeek)
            {
                throw new ArgumentException("The stream must be readable and seekable.", nameof(fs));
            }

            // the GPS records asynchronously add audio records as they are found
            // so we have to "lock" the incoming stream until we determine the incoming 
            // audio format
            var firstAudioRecord = abi.firstRec;

            BinaryReader reader = new BinaryReader(fs);
            var sound = new SoundRecord { Format = AudioFormat.Wave };

            // handle legacy .wav embedded inside .slm files
            // Slm consolidator removes the 4 byte prearm, numsamples, sessiontype, samplerate, gain :4 words

            // peek ahead to the next 4 bytes to see if it RIFF text, seek back to where we started 
            var streamPosition = fs.Position;
            var tokenBytes = reader.ReadBytes(4);
            fs.Seek(streamPosition, SeekOrigin.Begin);
            // Lower-casing lets the checks match the container signatures 'OggS' and 'RIFF' as
            // 'oggs' and 'riff'.
            var firstWord = Encoding.UTF8.GetString(tokenBytes).ToLower();

            // abi carries the format fixed by earlier audio blocks of the same record. The first
            // block sets format and token; a later block may switch format only while the stored
            // token is empty. Example: after a RIFF block (Wave, 'riff'), an Ogg block fails the
            // third test and marks abi invalid. After a raw legacy block (Wave, empty token), it
            // switches abi to Ogg.
            if ("oggs" == firstWord)
            {
                if (abi.firstRec)
                {
                    abi.firstRec = false;
                    abi.format = AudioFormat.Ogg;
                    abi.token = firstWord;
                }

                if (AudioFormat.Ogg != abi.format && string.IsNullOrEmpty(abi.token))
                {
                    abi.format = AudioFormat.Ogg;
                    abi.token = firstWord;
                }

                if (AudioFormat.Ogg != abi.format && firstWord != abi.token)
                {
                    abi.valid = false;
                    return;
                }

                sound.Format = AudioFormat.Ogg;

                // The whole block is treated as Ogg data. The position moves past it, and the
                // sound reads the same bytes through a window starting at the block's first byte.
                fs.Position += bi.dataLen;
                sound.DataStream = new SubStream(fs, streamPosition, bi.dataLen);
            }
            else
            {
                sound.Format = AudioFormat.Wave;

                // An embedded WAV file is used as stored, header included.
                if ("riff" == firstWord)
                {
                    if (abi.firstRec)
                    {
                        abi.firstRec = false;
                        abi.format = AudioFormat.Wave;
                        abi.token = firstWord;
                    }

                    if (AudioFormat.Wave != abi.format && string.IsNullOrEmpty(abi.token))
                    {
                        abi.format = AudioFormat.Wave;
                        abi.token = firstWord;
                    }

                    if (AudioFormat.Wave != abi.format && firstWord != abi.token)
                    {
                        abi.valid = false;
                        return;
                    }

                    // ReadHeader consumes the WAV header through the reader, moving fs past it.
                    WaveAudio.ReadHeader(reader, out var sampleRate, out var channels, out var bitsPerSample, out var dataSize);

                    // Samples are counted over all channels. Example: 32000 data bytes at 16 bits
                    // give 32000 / 16 × 8 = 16000 samples.
                    sound.NumSamples = dataSize / bitsPerSample * 8;
                    sound.Type = AudioType.AllChannels;
                    sound.SampleRate = sampleRate;
                    sound.NumBitsPerSample = bitsPerSample;
                    sound.Channels = channels;
                    sound.DataSize = dataSize;
                    sound.Id = 0;
                    sound.Gain = 1.0f;

                    // The header is taken to be 44 bytes, so the stream is moved to block start +
                    // 44 + data size.
                    fs.Seek(streamPosition + dataSize + 44, SeekOrigin.Begin);

                    // The window covers header and data, exposing the embedded file unchanged.
                    sound.DataStream = new SubStream(fs, streamPosition, dataSize+44);
                }
                else
                {
                    // Raw legacy audio with no container signature is taken as Wave with an empty
                    // token. That lets a later Ogg or RIFF block still set the token.
                    if (abi.firstRec)
                    {
                        // new audio data stream
                        abi.firstRec = false;
                        abi.format = AudioFormat.Wave;
                        abi.token = string.Empty;
                    }

                    // Raw audio following a block that fixed another format with a token is
                    // rejected, and nothing is added.
                    if (AudioFormat.Wave != abi.format && !string.IsNullOrEmpty(abi.token))
                    {
                        abi.valid = false;
                        return;
                    }

                    // Five 32-bit header words follow. nOldPos lets the method rewind to the block
                    // start if they are not usable.
                    var nOldPos = fs.Position;
                    // sometimes the data is invalid; if so, just skip it, since there will be no audio part to hear
                    sound.PreRecord = reader.ReadInt32();
                    sound.NumSamples = reader.ReadInt32();
                    sound.Type = reader.ReadInt32();
                    sound.SampleRate = reader.ReadInt32();
                    sound.Gain = reader.ReadInt32(); // special sampling rate, used to adjust for time compression
                    // Any negative header word marks the block unusable and the stream goes back
                    // to the block start. If this was the first audio block, the shared state is
                    // reset to unknown so the next block can decide the format. abi.valid becomes
                    // false in either case.
                    if (sound.PreRecord < 0 || sound.NumSamples < 0 || sound.Type < 0 || sound.SampleRate < 0 || sound.Gain < 0)
                    {
                        fs.Position = nOldPos;
                        if (firstAudioRecord)
                        {
                            abi.firstRec = true;
                            abi.format = AudioFormat.Unknown;
                            abi.token = null;
                        }
                        abi.valid = false;
                        return;
                    }

                    // Both regions hold 2 bytes per word. Example: PreRecord 1000 and NumSamples
                    // 48000 give 2000 + 96000 = 98000 data bytes and buf_size 98044. With dataLen
                    // 98064, 20 bytes are skipped after the header words.
                    var prerecordBytes = 2*sound.PreRecord;
                    var wordsPerSample = 2;
                    var audioDataSize = wordsPerSample*sound.NumSamples;

                    sound.DataSize = prerecordBytes + audioDataSize;
                    var buf_size = sound.DataSize + 44;

                    if (buf_size < bi.dataLen)
                    {
                        fs.Seek(bi.dataLen - buf_size, SeekOrigin.Current);
                    }

                    ConcatenatedStream stream = new ConcatenatedStream();
                    // The generated header is followed by the pre-record region, which is stored
                    // after the main samples, and then by the main samples. Channels and
                    // NumBitsPerSample passed to CreateHeader are SoundRecord's own values, since
                    // this branch does not set them.
                    stream.Add(WaveAudio.CreateHeader(sound.SampleRate, sound.Channels, sound.NumBitsPerSample, sound.DataSize));
                    stream.Add(new SubStream(fs, fs.Position+ audioDataSize, prerecordBytes));
                    stream.Add(new SubStream(fs, fs.Position, audioDataSize));

                    sound.DataStream = stream;
                }

                // DataOffset is set only for the two WAV branches and points at the block start.
                sound.DataOffset = streamPosition;
            }

            // Ogg and WAV results are both added here. Every rejection above returns before this
            // line, so a rejected block adds nothing.
            rec.SessionLog.AudioData.Add(sound);
        }

        /// <summary>
        /// Reads the event for Type = BLOCK_RECORD_EVENTS
        /// Adds the results to the current SLMRecord
        /// </summary>
        /// <param name="fs"></param>
        /// <param name="bi"></param>
        public void ProcessBlockEvents(Stream fs, SlmRecord dataRec, BlockInfo bi)
        {
            SlmRecord rec = dataRec;

            // One counter per trigger, read as consecutive structs.
            EventCounter_t[] events = new EventCounter_t[SlmConstants.NumEventCounters];

            // Create rows of the small stuff
            var event_size = Marshal.SizeOf(events[0]);
            var eventTotalSize = event_size*SlmConstants.NumEventCounters;
            var maxCount = Math.Min(eventTotalSize, bi.dataLen);

            byte[] buf = new byte[maxCount];
            fs.Read(buf, 0, maxCount);

            if (bi.dataLen > maxCount)
            {
                fs.Seek(bi.dataLen - maxCount, SeekOrigin.Current);
            }

            for (var i = 0; i < SlmConstants.NumEventCounters; i++)
            {
                // Counter i starts at i × event_size in the buffer.
                events[i] = TaldeFen.ByteArrayToStruct<EventCounter_t>(buf, i*event_size);
            }

            // Event counts for Leq triggers #1 and #2
            rec.Trig1Count = events[0].count;
            // Slots 0 and 1 are the two Leq triggers and slots 2 to 4 the peak triggers, matching
            // the EventLevel order in ProcessBlockControls.
            rec.Trig1Duration = events[0].elapsed_time;
            rec.Trig2Count = events[1].count;
            rec.Trig2Duration = events[1].elapsed_time;

            // Event counts for Peak triggers #1, #2 and #3
            rec.Peak1Count = events[2].count;
            rec.Peak1Duration = events[2].elapsed_time;
            rec.Peak2Count = events[3].count;
            rec.Peak2Duration = events[3].elapsed_time;
            rec.Peak3Count = events[4].count;
            rec.Peak3Duration = events[4].elapsed_time;
        }

        /// <summary>
        /// Reads the time histories for Type = BLOCK_TIMEHISTORY
        /// Adds the results to the current SLMRecord
        /// </summary>
        /// <param name="fs"></param>
        /// <param name="bi"></param>
        public bool ProcessBlockTimeHistory(Stream fs, SlmRecord dataRec, BlockInfo bi)
        {
            // Becomes true when a non-spectral value is NaN (except RT60 overall values) or lies
            // outside -1.0e12 to 2.0e12. It is the method's return value.
            var reason = false;
            SlmRecord rec = dataRec;

            // calc total number of floats per time history record
            var numFloats = rec.THMngr.NumFloatVals
                            + rec.THMngr.NumOba11Vals*SlmConstants.FullOctaveBins
                            + rec.THMngr.NumOba13Vals*SlmConstants.ThirdOctaveBins;
            // With no values per record (data logging not purchased or disabled in the controls),
            // the block is not read at all.
            if (numFloats > 0)
            {
                // if the record count is at least 1, then use the stride
                var itemSize = numFloats - 1; // floats (doubles in v >= 3.3.5)
                // The first value of each record lives in the header's level field, so only
                // numFloats - 1 floats follow, 4 bytes each. Example: 5 float values plus one 1/1
                // spectrum of 10 bins give numFloats 15 and 56 trailing bytes.
                itemSize *= sizeof(float);

                TimeHistory_t timeHistory = new TimeHistory_t();

                // Create rows of the small stuff
                var timeHistorySize = Marshal.SizeOf(timeHistory);
                var maxCount = Math.Min(timeHistorySize, bi.dataLen);

                // Each record is one TimeHistory_t plus itemSize bytes. Example: a 24-byte header
                // and a 56-byte tail give an 80-byte stride, so dataLen 8000 holds 100 records.
                // Action records use the same stride.
                byte[] buf = new byte[maxCount];

                // after init the file stream is pointed after the historyInfo struct
                var recordsInStride = bi.dataLen/(timeHistorySize + itemSize); // time history count
                var lengthToRead = itemSize;

                rec.THMngr.NumTHRecords = recordsInStride;
                rec.THMngr.RecLen = timeHistorySize;
                rec.THMngr.THStructVer = bi.ver;
                // THDataOffset records where the first record starts, before any reads.
                rec.THMngr.THDataOffset = fs.Position;

                // In a 32-bit process with the limit on, at most MaxExcelRows records are read.
                // Otherwise every record in the block is read.
                var limitRecordsInStride = Environment.Is64BitProcess || !_limitFor32Bit
                    ? recordsInStride
                    : SlmConstants.MaxExcelRows;
                // Timestamp of the latest data record or Save action, used to keep Restart actions
                // after it.
                var lastTimestamp = 0L;

                // The metric order lists are cleared and rebuilt from the first data record of
                // this block.
                rec.TimeHistOptions.MetricsOrderMapping.Clear();
                rec.TimeHistOptions.MetricsArrayIndexes.Clear();
                var firstRecord = true;
                // The loop also stops when the stream ends, so a truncated file gives fewer
                // records.
                for (var i = 0; i < recordsInStride && i < limitRecordsInStride && fs.Position < fs.Length; i++)
                {
                    // instantiate a record
                    TimeHistoryRecord currentRecord = new TimeHistoryRecord();

                    fs.Read(buf, 0, maxCount);

                    timeHistory = TaldeFen.ByteArrayToStruct<TimeHistory_t>(buf);

                    currentRecord.Flag = timeHistory.flag;
                    currentRecord.TimeStamp = timeHistory.timestamp;

                    // The top bit of flag marks an action record. Its value area is skipped,
                    // because every record, action or data, takes a full stride.
                    var action = timeHistory.flag&0x80000000;
                    if (action > 0) // zero is a history record
                    {
                        currentRecord.Action = timeHistory.action;
                        currentRecord.RecordNum = timeHistory.record;
                        fs.Seek(lengthToRead, SeekOrigin.Current);

                        // A Save action advances lastTimestamp. A Restart whose timestamp is not
                        // after it is moved one past it. Example: lastTimestamp 5000 and a restart
                        // at 4990 becomes 5001, so timestamps stay ascending.
                        if ((int)(MeasureActionCause.Save&currentRecord.Action) > 0)
                        {
                            lastTimestamp = currentRecord.TimeStamp;
                        }
                        else if ((int) (MeasureActionCause.Restart&currentRecord.Action) > 0 &&
                                 lastTimestamp >= currentRecord.TimeStamp)
                        {
                            currentRecord.TimeStamp = lastTimestamp + 1;
                        }
                    }
                    else
                    {
                        lastTimestamp = currentRecord.TimeStamp;
                        // Arrays are sized from the counts set by ProcessBlockControls, so the
                        // controls block must come first.
                        currentRecord.AllocArrays(rec.THMngr.NumFloatVals, rec.THMngr.NumOba11Vals,
                            rec.THMngr.NumOba13Vals);

                        currentRecord.Duration = timeHistory.duration;
                        // RecordNum is the index within the block, counting action records too.
                        currentRecord.RecordNum = i;

                        var tcount = rec.THMngr.NumTimeHistoryItems;
                        var spec11Count = 0;
                        var spec13Count = 0;
                        var flCount = 0;
                        var arrayIndex = 0;

                        // the first value of each record is held in the time history structure itself,
                        // the remaining values follow it as floats
                        float woulmbeValue = SlmConstants.InvalidVal;
                        byte[] floatBytes = new byte[4];
                        for (var j = 0; j < tcount; j++)
                        {
                            // Metric indexes and order are derived from THMngr on the first data
                            // record only, then reused for later records.
                            if (firstRecord)
                            {
                                arrayIndex = TimeHistoryOptions.GetSelectionIndex(rec.THMngr, j + 1);
                                rec.TimeHistOptions.MetricsArrayIndexes.Add(arrayIndex);
                                rec.TimeHistOptions.MetricsOrderMapping.Add(TimeHistoryOptions.GetOrder(arrayIndex));
                            }

                            var metricsBase = TimeHistoryOptions.GetTHOptionType(rec.TimeHistOptions.MetricsArrayIndexes[j]);
                            switch (metricsBase)
                            {
                                // Each metric consumes values in stream order. For j == 0, the
                                // first value comes from the header instead of the stream.
                                case THOptionType.dB:
                                {
                                    // OBA 1/1, Float
                                    if (j == 0)
                                    {
                                        woulmbeValue = timeHistory.level;
                                    }
                                    else
                                    {
                                        fs.Read(floatBytes, 0, 4);
                                        woulmbeValue = BitConverter.ToSingle(floatBytes, 0);
                                    }

                                    // dB metrics are stored after ToDecibels; the default branch
                                    // below stores raw values.
                                    currentRecord.THFloatVals[flCount++] = woulmbeValue.ToDecibels();
                                    break;
                                }

                                // A 1/1 spectrum takes FullOctaveBins consecutive values. Only
                                // when it is the first metric does its first bin come from the
                                // header.
                                case THOptionType.FullOctave:
                                {
                                    // OBA 1/1, Bin Sound Levels
                                    for (var k = 0; k < SlmConstants.FullOctaveBins; k++)
                                    {
                                        if (j == 0 && k == 0)
                                        {
                                            woulmbeValue = timeHistory.level;
                                        }
                                        else
                                        {
                                            fs.Read(floatBytes, 0, 4);
                                            woulmbeValue = BitConverter.ToSingle(floatBytes, 0);
                                        }

                                        currentRecord.THFullOctaveOba[spec11Count, k] = woulmbeValue.ToDecibels();
                                    }
                                    // spec11Count moves to the next row for the next 1/1 spectrum
                                    // in the same record.
                                    spec11Count++;
                                    break;
                                }

                                case THOptionType.ThirdOctave:
                                {
                                    // OBA 1/3, Bin Sound Levels
                                    for (var k = 0; k < SlmConstants.ThirdOctaveBins; k++)
                                    {
                                        if (j == 0 && k == 0)
                                        {
                                            woulmbeValue = timeHistory.level;
                                        }
                                        else
                                        {
                                            fs.Read(floatBytes, 0, 4);
                                            woulmbeValue = BitConverter.ToSingle(floatBytes, 0);
                                        }

                                        currentRecord.THThirdOctaveOba[spec13Count, k] = woulmbeValue.ToDecibels();
                                    }

                                    spec13Count++;
                                    break;
                                }

                                default:
                                {
                                    // some other float value
                                    if (j == 0)
                                    {
                                        woulmbeValue = timeHistory.level;
                                    }
                                    else
                                    {
                                        fs.Read(floatBytes, 0, 4);
                                        woulmbeValue = BitConverter.ToSingle(floatBytes, 0);

                                        // RT60 overall values read from the stream at or below
                                        // -1e11 are replaced by InvalidVal before the checks
                                        // below.
                                        if ((THOptionType.RT60Overall == metricsBase) && woulmbeValue <= -1e11f)
                                        {
                                            woulmbeValue = SlmConstants.InvalidVal;
                                        }
                                    }

                                    // NaN sets reason unless the metric is an RT60 overall value,
                                    // and is stored as InvalidVal either way.
                                    if (float.IsNaN(woulmbeValue))
                                    {
                                        reason = !(THOptionType.RT60Overall == metricsBase) || reason;
                                        woulmbeValue = SlmConstants.InvalidVal;
                                    }

                                    // The exact values -1.0e12 and 2.0e12 become InvalidVal
                                    // without setting reason; only values beyond them set it.
                                    if (-1.0e+12 == woulmbeValue || 2.0e+12 == woulmbeValue)
                                    {
                                        woulmbeValue = SlmConstants.InvalidVal;
                                    }

                                    // Example: 3.0e12 sets reason and is stored as InvalidVal,
                                    // while 85.5 passes unchanged.
                                    if (woulmbeValue < -1.0e+12 || woulmbeValue > 2.0e+12)
                                    {
                                        reason = true;
                                        woulmbeValue = SlmConstants.InvalidVal;
                                    }

                                    if (THOptionType.RT60Overall == metricsBase && woulmbeValue <= -1.0e+11)
                                    {
                                        Console.WriteLine("");
                                        woulmbeValue = SlmConstants.InvalidVal;
                                    }

                                    currentRecord.THFloatVals[flCount++] = woulmbeValue;
                                    break;
                                }
                            }
                        }
                        // Only a data record ends the first-record phase, so action records before
                        // it do not build the metric lists.
                        firstRecord = false;
                    }
                    // Action and data records are both stored, in file order.
                    rec.THMngr.THRecs.Add(currentRecord);
                }

                // Did we skip reading anything?
                if (limitRecordsInStride < recordsInStride || rec.THMngr.THRecs.Count < recordsInStride)
                {
                    rec.TimeHistoryTruncated = limitRecordsInStride < recordsInStride;
                    rec.THMngr.NumTHRecords = rec.THMngr.THRecs.Count;

                    // skip the rest of the records
                    var skippedRecords = (recordsInStride - limitRecordsInStride);
                    var skippedBytes = skippedRecords*(timeHistorySize + itemSize);
                    fs.Seek(skippedBytes, SeekOrigin.Current);
                }
            }

            return reason;
        }

        /// <summary>
        /// Parses Type = BLOCK_RECORD_EVENT_RECORD
        /// Adds the results to the current SLMRecord
        /// </summary>
        /// <param name="fs"></param>
        /// <param name="bi"></param>
        public void ProcessBlockEventRecord(Stream fs, SlmRecord dataRec, BlockInfo bi)
        {
            SlmRecord rec = dataRec;
            EventRecord_t eventRecord = new EventRecord_t();

            var eventRecordSize = Marshal.SizeOf(eventRecord);
            var eventRecordAdditionalOverallsSize = 0;
            var eventRecordAdditionalOctaveSize = 0;
            var eventRecordAdditionalThirdOctaveSize = 0;

            // Full and third octave Leq and Lmax arrays follow each record's struct when the
            // option is purchased and that bandwidth is measured. Each takes two floats per bin.
            if ((rec.PurOptions & (uint)PurchasedOption.FullOctave) > 0)
            {
                if (rec.ObaBandWidth == ObaBandwidth.FullOctave || rec.ObaBandWidth == ObaBandwidth.Both)
                {
                    // the eventRecordSize completely ignores these spectra
                    eventRecordAdditionalOctaveSize = (sizeof(float) * 2 * SlmConstants.FullOctaveBins);
                }
            }
            if ((rec.PurOptions & (uint)PurchasedOption.ThirdOctave) > 0)
            {
                if (rec.ObaBandWidth == ObaBandwidth.ThirdOctave || rec.ObaBandWidth == ObaBandwidth.Both)
                {
                    // the eventRecordSize completely ignores these spectra
                    eventRecordAdditionalThirdOctaveSize = (sizeof(float) * 2 * SlmConstants.ThirdOctaveBins);
                }
            }

            // With no records, or fewer data bytes than records, the whole block is skipped and no
            // event is added.
            if (bi.numRecords <= 0 || bi.dataLen < bi.numRecords)
            {
                if (bi.dataLen > 0)
                {
                    fs.Seek(bi.dataLen, SeekOrigin.Current);
                }
                return;
            }

            // recordSize is the per-record stride, and skipBy is the part before the spectra.
            // Example: recordSize 400, 96 spectrum bytes and a 250-byte struct read 250 bytes,
            // skip 54, then read the 96 spectrum bytes.
            var recordSize = bi.dataLen / bi.numRecords;
            var skipBy = recordSize - (eventRecordAdditionalOverallsSize + eventRecordAdditionalOctaveSize + eventRecordAdditionalThirdOctaveSize);

            var maxDataCount = Math.Min(eventRecordSize, skipBy);
            byte[] buf = new byte[maxDataCount];

            var maxPossibleRunEventRecords = bi.dataLen / recordSize;
            var eventRecordsFound = maxPossibleRunEventRecords;

            EventInfo eventInfo = null;

            for (var i = 0; i < maxPossibleRunEventRecords; i++)
            {
                eventInfo = new EventInfo();

                fs.Read(buf, 0, maxDataCount);

                eventRecord = TaldeFen.ByteArrayToStruct<EventRecord_t>(buf);
                if (skipBy > maxDataCount)
                {
                    fs.Seek(skipBy - maxDataCount, SeekOrigin.Current);
                }

                // Ids are the index within this block.
                eventInfo.Id = i;
                eventInfo.THIndex = eventRecord.THrecord;
                eventInfo.StartTime = eventRecord.timestamp;
                eventInfo.Duration = eventRecord.duration;
                eventInfo.Leq = eventRecord.level.ToDecibels(false);
                eventInfo.MaxSPL = eventRecord.max.ToDecibels(false);
                eventInfo.PeakMax = eventRecord.pkmax.ToDecibels(false);
                eventInfo.MaxSPLTime = eventRecord.tmax;
                eventInfo.NumTHSamples = eventRecord.ExTHcount; // superseded by T2 logic
                eventInfo.NumPreTrigTHSamples = eventRecord.ExTHpretrigger; // superseded by T2 logic
                eventInfo.NumPostTrigTHSamples = eventRecord.ExTHposttrigger;// superseded by T2 logic
                eventInfo.TrigLevel = eventRecord.triglevel.ToDecibels(false); // superseded by EventTriggerInfo, EventLevelInfo, EventWeatherInfo
                eventInfo.TriggerLevel = eventInfo.TrigLevel;
                // Bit 0x800 sets ObaOverLoad and bit 0x400 sets OverLoad. The two time history
                // overload flags are true for any nonzero flag.
                eventInfo.ObaOverLoad = (eventRecord.flag & 0x00000800) != 0;   // superseded by T2 logic ExDataValid
                eventInfo.OverLoad = (eventRecord.flag & 0x00000400) != 0;   // superseded by T2 logic ExDataValid
                eventInfo.THOverLoad = eventRecord.flag != 0;
                eventInfo.ObaTHOverLoad = eventRecord.flag != 0;
                eventInfo.SRNumber = eventRecord.NumSR;
                eventInfo.ExcTHIndex = eventRecord.CurrExTHlocation;  // Direct index into the spectral time history segment for this event measurement.  superseded by T2 logic

                // Errors while copying the version 4+ fields are logged, and the event is still
                // added with the fields set so far.
                try
                {
                    eventInfo.EventRecordVersion = bi.ver;
                    // Microsecond times, trigger, per-weighting levels and weather are read only
                    // for versions above 3.
                    if (bi.ver > 3)
                    {
                        eventInfo.StartTimeMicro = TaldeFen.ConvertMicroToMilliSeconds(eventRecord.timestamp_usec);
                        eventInfo.MaxSPLTimeMicro = TaldeFen.ConvertMicroToMilliSeconds(eventRecord.tmax_usec);

                        eventInfo.EventTriggerInfo = eventRecord.trigger;
                        eventInfo.TriggerSource = eventRecord.trigger.source_id; // alias to eventRecord.trigger.source_id

                        eventInfo.TriggerLevel = eventRecord.trigger.level.ToDecibels(false); //alias to eventRecord.trigger.level

                        eventInfo.EventLevelInfo = eventRecord.levels;
                        eventInfo.LAeq = eventRecord.levels.a_leq.ToDecibels(false);
                        eventInfo.LAmax = eventRecord.levels.a_lmax.ToDecibels(false);
                        eventInfo.LApeak = eventRecord.levels.a_lpeak.ToDecibels(false);

                        eventInfo.LCeq = eventRecord.levels.c_leq.ToDecibels(false);
                        eventInfo.LCmax = eventRecord.levels.c_lmax.ToDecibels(false);
                        eventInfo.LCpeak = eventRecord.levels.c_lpeak.ToDecibels(false);

                        eventInfo.LZeq = eventRecord.levels.z_leq.ToDecibels(false);
                        eventInfo.LZmax = eventRecord.levels.z_lmax.ToDecibels(false);
                        eventInfo.LZpeak = eventRecord.levels.z_lpeak.ToDecibels(false);

                        eventInfo.EventWeatherInfo = eventRecord.weather;
                        eventInfo.LMaxWindSpeed = eventRecord.weather.lmax_wind_speed; // m/sec
                        eventInfo.LMaxWindDir = eventRecord.weather.lmax_wind_dir; // degrees
                        eventInfo.MaxWindSpeed = eventRecord.weather.max_wind_speed; // m/sec
                        eventInfo.MaxWindDir = eventRecord.weather.max_wind_dir; // degrees
                    }
                }
                catch (Exception e)
                {
                    _log?.Error(e, LogLevel.Error);
                }

                byte[] floatBytes = new byte[4];
                float floatValue = 0;

                // Spectra are read straight from the stream after the skip above. They must follow
                // each struct in this order: full octave Leq, full octave Lmax, third octave Leq,
                // third octave Lmax.
                if ((rec.PurOptions & (uint)PurchasedOption.FullOctave) > 0)
                {
                    if (rec.ObaBandWidth == ObaBandwidth.FullOctave || rec.ObaBandWidth == ObaBandwidth.Both)
                    {
                        // these are written directly after the normal record structure
                        eventInfo.FullOctaveLeq = new float[SlmConstants.FullOctaveBins];
                        eventInfo.FullOctaveLMax = new float[SlmConstants.FullOctaveBins];
                        // read Leq[FullOctaveBins]
                        for (var j = 0; j < SlmConstants.FullOctaveBins; j++)
                        {
                            fs.Read(floatBytes, 0, floatBytes.Length);
                            floatValue = BitConverter.ToSingle(floatBytes, 0);
                            eventInfo.FullOctaveLeq[j] = floatValue.ToDecibels(true);
                        }

                        // read Lmax[FullOctaveBins]
                        for (var j = 0; j < SlmConstants.FullOctaveBins; j++)
                        {
                            fs.Read(floatBytes, 0, floatBytes.Length);
                            floatValue = BitConverter.ToSingle(floatBytes, 0);
                            eventInfo.FullOctaveLMax[j] = floatValue.ToDecibels(true);
                        }
                    }
                }

                if ((rec.PurOptions & (uint)PurchasedOption.ThirdOctave) > 0)
                {
                    if (rec.ObaBandWidth == ObaBandwidth.ThirdOctave || rec.ObaBandWidth == ObaBandwidth.Both)
                    {
                        // these are written directly after the normal record structure
                        eventInfo.ThirdOctaveLeq = new float[SlmConstants.ThirdOctaveBins];
                        eventInfo.ThirdOctaveLMax = new float[SlmConstants.ThirdOctaveBins];
                        // read Leq[ThirdOctaveBins]
                        for (var j = 0; j < SlmConstants.ThirdOctaveBins; j++)
                        {
                            fs.Read(floatBytes, 0, floatBytes.Length);
                            floatValue = BitConverter.ToSingle(floatBytes, 0);
                            eventInfo.ThirdOctaveLeq[j] = floatValue.ToDecibels(true);
                        }

                        // read Lmax[ThirdOctaveBins]
                        for (var j = 0; j < SlmConstants.ThirdOctaveBins; j++)
                        {
                            fs.Read(floatBytes, 0, floatBytes.Length);
                            floatValue = BitConverter.ToSingle(floatBytes, 0);
                            eventInfo.ThirdOctaveLMax[j] = floatValue.ToDecibels(true);
                        }
                    }
                }

                rec.Events.Add(eventInfo);
            }
        }

        /// <summary>
        /// Reads the exceedance time history begin and end time for
        /// Type= BLOCK_RECORD_TIMEHISTORY_EVENT
        /// Adds the results to the current SLMRecord
        /// </summary>
        /// <param name="fs"></param>
        /// <param name="bi"></param>
        public void ProcessBlockEventTimeHistory(Stream fs, SlmRecord dataRec, BlockInfo bi, long ethOffset)
        {
            SlmRecord rec = dataRec;

            for (var i = 0; i < rec.Events.Count; i++)
            {
                var ev = rec.Events[i];

                // only events whose exceedance index lies near this offset belong to this block
                if (Math.Abs(ev.ExcTHIndex - ethOffset)<30)
                {
                    // An event belongs to this block when its exceedance index is less than 30
                    // away from ethOffset. Example: index 1000 with offset 1020 differs by 20 and
                    // is read; offset 1030 is not. Each matching event reads its own samples, in
                    // list order.
                    ev.ETHData.EventTHRecordVersion = bi.ver;

                    // sanity check this data
                    if (ev.NumPreTrigTHSamples < 0)
                    {
                        // A negative pre-trigger count is clamped to zero so it cannot shrink the
                        // sample count below.
                        ev.NumPreTrigTHSamples = 0;
                    }

                    var bandWidth = rec.ExcdTHSpectra;
                    var octaveFilterNdx = (int) rec.ObaBandWidth;

                    // if this is T2 data, calculate the state of these two variables with T2 data instead of ObaMngr/Settings/ExcdSpecTH
                    if (InstrumentMode.RT60 == rec.Mode)
                    {
                        // In RT60 mode the exceedance spectra flag is forced on, and the RT60
                        // bandwidth decides the band count.
                        bandWidth = 1; // this isn't a real bandwidth just the state of ObaMngr/Settings/ExcdSpecTH
                        octaveFilterNdx = (int) rec.Rt60Bandwidth; // this is the real T2 Octave Filter Index
                    }

                    // CalcNumSpectra gives 0 when either argument is 0 or less, FullOctaveBins for
                    // bandwidth 1, and ThirdOctaveBins otherwise.
                    var numSpecRecs = CalcNumSpectra(bandWidth, octaveFilterNdx);
                    // Samples are the sum of main, pre-trigger and post-trigger counts. Example:
                    // 100 + 20 + 30 gives 150.
                    var countRecs = (int) (ev.NumTHSamples + ev.NumPreTrigTHSamples + ev.NumPostTrigTHSamples);
                    ev.ETHData.SetNumVals(countRecs, numSpecRecs);

                    ev.T2.SampleCount = ev.ETHData.NumSamples;

                    byte[] floatBytes = new byte[4];

                    // RT60 is detected here from the raw InstrumentMode in MeasProperties, not
                    // from rec.Mode.
                    var iIsRT = rec.MeasProperties.InstrumentMode.data == (int) InstrumentMode.RT60;
                    if (iIsRT && !ev.T2.ByTimeAverageInitialized)
                    {
                        // maths will explode without size data
                        ev.T2.InitByTimeAverage();
                    }

                    var rt60 = ev.T2.Rt60ByTime;

                    var floatValue = 0.0f;
                    // Each sample is one level float, ObaSize band floats and, for record versions
                    // above 1 with weather on, two wind floats. Example: 12 bands plus wind take 4
                    // × 13 + 8 = 60 bytes.
                    for (var j = 0; j < ev.ETHData.NumSamples; j++)
                    {
                        // this level is the A-weighted Fast-AVG measure, SPL in dB
                        fs.Read(floatBytes, 0, floatBytes.Length);
                        floatValue = BitConverter.ToSingle(floatBytes, 0);
                        ev.ETHData.ETHRecs[j].level = floatValue.ToDecibels(false);

                        for (var k = 0; k < ev.ETHData.ObaSize; k++)
                        {
                            fs.Read(floatBytes, 0, floatBytes.Length);
                            floatValue = BitConverter.ToSingle(floatBytes, 0);
                            ev.ETHData.ETHRecs[j].oba[k] = floatValue.ToDecibels(false);

                            if (iIsRT)
                            {
                                // RT60 keeps the raw linear band values for the decay calculation
                                // below; the copy in ETHRecs is in decibels.
                                rt60.freq[k].sample[j] = floatValue;
                            }
                        }

                        // read wind speed and direction
                        if (ev.ETHData.EventTHRecordVersion > 1 && (int) rec.WeatherOption > 0)
                        {
                            fs.Read(floatBytes, 0, floatBytes.Length);
                            floatValue = BitConverter.ToSingle(floatBytes, 0);
                            ev.ETHData.ETHRecs[j].wind.max_speed = floatValue;

                            fs.Read(floatBytes, 0, floatBytes.Length);
                            floatValue = BitConverter.ToSingle(floatBytes, 0);
                            ev.ETHData.ETHRecs[j].wind.direction = floatValue;
                        }
                    }

                    // calculate the decay curves and regression lines
                    if (iIsRT)
                    {
                        var rt60Record = ev.T2.Rt60;
                        var rt60Calc = ev.T2.Rt60CalcLines;

                        var stSlopes = new DataLimitsEDT_t[SlmConstants.ThirdOctaveBins];
                        var data = new Rt60Data_t[SlmConstants.ThirdOctaveBins];

                        // bw is 1 for third octave RT60 and 3 otherwise, mapping the frequency
                        // limits to band indexes. Example: limits 5 and 29 give bands 3 to 27 with
                        // bw 1, and 1 to 9 with bw 3.
                        var bw = rec.MeasProperties.RT60_Bandwidth.data == (int) Rt60Bandwidth.ThirdOctave ? 1 : 3;
                        var lftS = (rec.MeasProperties.LowestFrequency.data - 2)/bw;
                        var rtS = (rec.MeasProperties.HighestFrequency.data - 2)/bw;

                        for (var band = lftS; band <= rtS; band++)
                        {
                            var limits = rt60Record.stSpl.stLim[band];
                            var stopPoint = limits.stopPoint;
                            // The Schroeder curve is built only when both limit points are
                            // positive and inside the sample count. Otherwise the slope step below
                            // works on whatever the curve already holds.
                            if (stopPoint < ev.ETHData.NumSamples && limits.startPoint < ev.ETHData.NumSamples && stopPoint > 0 && limits.startPoint > 0)
                            {
                                // schroeder reverse integration of the decay curve, done in dB
                                if (rec.Rt60TriggerMethod == Rt60Method.Impulse)
                                {
                                    // Impulse decay is a running sum from stopPoint back to 0,
                                    // stored in decibels at each step. Example: samples 1, 2, 3
                                    // with stopPoint 2 start at 3 and give sums 6, 8, 9 at indexes
                                    // 2, 1, 0.
                                    var immediateResult = rt60.freq[band].sample[limits.stopPoint];
                                    for (var floatJ = stopPoint; floatJ >= 0; floatJ--)
                                    {
                                        immediateResult += rt60.freq[band].sample[floatJ];
                                        rt60Calc.schroederByFreq[band].sample[floatJ] = immediateResult.ToDecibels(false);
                                    }
                                }
                                else
                                {
                                    // Other trigger methods use the samples themselves in
                                    // decibels, for indexes below stopPoint.
                                    stopPoint = 0;
                                    for (; stopPoint < limits.stopPoint; stopPoint++)
                                    {
                                        rt60Calc.schroederByFreq[band].sample[stopPoint] = rt60.freq[band].sample[stopPoint].ToDecibels(false);
                                    }
                                }
                            }

                            // T20 and T30 slopes and intercepts come from rt60_calc_slopes on the
                            // record.
                            rec.rt60_calc_slopes(rt60Calc.schroederByFreq[band].sample, limits,
                                ref stSlopes[band], (int) rec.Rt60TriggerMethod, ref data[band]);

                            // Regression slots 0 to 3 hold T20 slope, T20 intercept, T30 slope and
                            // T30 intercept.
                            rt60Calc.regressionLineByFreq[band].sample[0] = data[band].slopeT20;
                            rt60Calc.regressionLineByFreq[band].sample[1] = data[band].interceptT20;
                            rt60Calc.regressionLineByFreq[band].sample[2] = data[band].slopeT30;
                            rt60Calc.regressionLineByFreq[band].sample[3] = data[band].interceptT30;

                            //convert log->lin integrated curves into logarithmic(dB) SPL measures
                            for (var j = 0; j < ev.ETHData.NumSamples; j++)
                            {
                                // Raw samples are turned into decibels only after the Schroeder
                                // sums, which need linear values.
                                rt60.freq[band].sample[j] = rt60.freq[band].sample[j].ToDecibels(false);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads the interval records for Type = BLOCK_RECORD_INTERVAL (each record starts with the
        /// full slm2 levels) and BLOCK_RECORD_MH_SIMPLE (SlmLevels_t, then the 1/1 and 1/3 octave
        /// Level_t bands of the measured bandwidth, expanded into slm2 by ExpandSimple).
        /// Adds one IntervalInfo per record to the current SLMRecord
        /// </summary>
        /// <param name="fs"></param>
        /// <param name="dataRec"></param>
        /// <param name="bi"></param>
        public void ProcessBlockIntervals(Stream fs, SlmRecord dataRec, BlockInfo bi)
        {
            SlmRecord rec = dataRec;

            // With no records, or fewer data bytes than records, the block is skipped and no
            // interval is added.
            if (bi.numRecords <= 0 || bi.dataLen < bi.numRecords)
            {
                if (bi.dataLen > 0)
                {
                    fs.Seek(bi.dataLen, SeekOrigin.Current);
                }
                return;
            }

            var recordSize = bi.dataLen / bi.numRecords;
            var levelSize = Marshal.SizeOf(typeof(Level_t));
            // One buffer of a full stride, reused for each record.
            byte[] buf = new byte[recordSize];

            for (var i = 0; i < bi.numRecords; i++)
            {
                fs.Read(buf, 0, recordSize);

                slm2 total = new slm2();
                if (bi.type == BlockTag.MHSimple)
                {
                    var levSize = Marshal.SizeOf(typeof(SlmLevels_t));
                    // A record too short for SlmLevels_t is skipped. Its bytes were already read,
                    // so the next record stays aligned.
                    if (recordSize < levSize)
                    {
                        continue;
                    }
                    var lev = TaldeFen.ByteArrayToStruct<SlmLevels_t>(buf);
                    var offset = levSize;
                    Level_t[] lev11 = new Level_t[SlmConstants.FullOctaveBins];
                    Level_t[] lev13 = new Level_t[SlmConstants.ThirdOctaveBins];
                    // Band levels follow SlmLevels_t, 1/1 first and then 1/3, only for the
                    // measured bandwidths. Each loop stops at the record end, and bands not
                    // present keep default values.
                    if (rec.ObaBandWidth == ObaBandwidth.FullOctave || rec.ObaBandWidth == ObaBandwidth.Both)
                    {
                        for (var j = 0; j < lev11.Length && offset + levelSize <= recordSize; j++, offset += levelSize)
                        {
                            lev11[j] = TaldeFen.ByteArrayToStruct<Level_t>(buf, offset);
                        }
                    }
                    if (rec.ObaBandWidth == ObaBandwidth.ThirdOctave || rec.ObaBandWidth == ObaBandwidth.Both)
                    {
                        for (var j = 0; j < lev13.Length && offset + levelSize <= recordSize; j++, offset += levelSize)
                        {
                            lev13[j] = TaldeFen.ByteArrayToStruct<Level_t>(buf, offset);
                        }
                    }
                    ExpandSimple(dataRec, ref total, lev, lev11, lev13);
                }
                else
                {
                    var totalSize = Marshal.SizeOf(total);
                    var data = buf;
                    // A short record is copied into a zero-filled buffer of slm2's size, so
                    // missing fields read as zero. Example: recordSize 300 and slm2 400 leave the
                    // last 100 bytes zero.
                    if (recordSize < totalSize)
                    {
                        data = new byte[totalSize];
                        Array.Copy(buf, data, recordSize);
                    }
                    total = TaldeFen.ByteArrayToStruct<slm2>(data);
                }

                // Each record becomes one interval, using the same selection rules as the overall
                // levels.
                rec.Intervals.Add(CreateInterval(rec, total));
            }

            // Bytes lost to the integer division of the stride are skipped. Example: dataLen 1003
            // and 4 records give 250-byte records and a 3-byte skip.
            if (bi.dataLen > recordSize * bi.numRecords)
            {
                fs.Seek(bi.dataLen - recordSize * bi.numRecords, SeekOrigin.Current);
            }
        }

        /// <summary>
        /// Reads the noise floors for Type = BLOCK_NOISE_FLOORS
        /// Adds the results to the current SLMRecord
        /// </summary>
        /// <param name="fs"></param>
        /// <param name="dataRec"></param>
        /// <param name="bi"></param>
        public unsafe void ProcessBlockNoiseFloor(Stream fs, SlmRecord dataRec, BlockInfo bi)
        {
            SlmRecord rec = dataRec;

            Noisefloor_t nf = new Noisefloor_t();

            var maxCount = Math.Min(Marshal.SizeOf(nf), bi.dataLen);
            // The buffer has the full struct size even when fewer bytes are read, so fields past
            // the block end are zero.
            byte[] buf = new byte[Marshal.SizeOf(nf)];
            fs.Read(buf, 0, maxCount);

            if (bi.dataLen > maxCount)
            {
                fs.Seek(bi.dataLen - maxCount, SeekOrigin.Current);
            }

            nf = TaldeFen.ByteArrayToStruct<Noisefloor_t>(buf);

            rec.NFPreampType = (PreampType)nf.PreampType;
            rec.NFWeighting = nf.Weighting;
            rec.NFOverload = nf.fOverload;
            // Each loop is capped both by the constant and by a fixed count (3, 12, 36), so the
            // copy stops at the smaller of the two.
            for (var i = 0; i < SlmConstants.NumWeights && i < 3; i++)
            {
                rec.NFUnderRangeLimitsRms[i] = nf.fUnderRangeLimitsRms[i];
                rec.NFUnderRangeLimitsPeak[i] = nf.fUnderRangeLimitsPeak[i];
                rec.NFUnderNoiseFloor[i] = nf.fUnderNoiseFloor[i];
            }
            for (var i = 0; i < SlmConstants.FullOctaveBins && i < 12; i++)
            {
                rec.UnderRangeLimitsOctave[i] = nf.fUnderRangeLimitsOctave[i];
                rec.NoiseFloorOctave[i] = nf.fUnderNoiseFloorOctave[i];
            }
            for (var i = 0; i < SlmConstants.ThirdOctaveBins && i < 36; i++)
            {
                rec.UnderRangeLimitsThirdOctave[i] = nf.fUnderRangeLimitsThirdOctave[i];
                rec.NoiseFloorThirdOctave[i] = nf.fUnderNoiseFloorThirdOctave[i];
            }
        }

        /// <summary>
        /// Reads the overload statistics for Type = BLOCK_RECORD_OVERLOADS
        /// Adds the results to the current SLMRecord
        /// </summary>
        /// <param name="fs"></param>
        /// <param name="dataRec"></param>
        /// <param name="bi"></param>
        public void ProcessBlockOverload(Stream fs, SlmRecord dataRec, BlockInfo bi)
        {
            SlmRecord rec = dataRec;

            Overload_t ol = new Overload_t();

            var maxCount = Math.Min(Marshal.SizeOf(ol), bi.dataLen);
            byte[] buf = new byte[maxCount];
            fs.Read(buf, 0, maxCount);

            if (bi.dataLen > maxCount)
            {
                fs.Seek(bi.dataLen - maxCount, SeekOrigin.Current);
            }

            ol = TaldeFen.ByteArrayToStruct<Overload_t>(buf);

            rec.OverLoads = ol;
        }

        /// <summary>
        /// Reads the daily noise stats for Type = BLOCK_DAILY_NOISE
        /// Adds the results to the current SLMRecord
        /// </summary>
        /// <param name="fs"></param>
        /// <param name="dataRec"></param>
        /// <param name="bi"></param>
        public void ProcessBlockDailyNoise(Stream fs, SlmRecord dataRec, BlockInfo bi)
        {
            SlmRecord rec = dataRec;

            DailyNoise_t dn = new DailyNoise_t();

            var maxCount = Math.Min(Marshal.SizeOf(dn), bi.dataLen);
            byte[] buf = new byte[maxCount];
            fs.Read(buf, 0, maxCount);

            if (bi.dataLen > maxCount)
            {
                fs.Seek(bi.dataLen - maxCount, SeekOrigin.Current);
            }

            dn = TaldeFen.ByteArrayToStruct<DailyNoise_t>(buf);

            rec.DailyNoise = dn;
        }

        /// <summary>
        /// Reads the GPS data for Type = BLOCK_GPS
        ///  Adds the results to the current SLMRecord
        /// </summary>
        /// <param name="fs"></param>
        /// <param name="bi"></param>
        public void ProcessBlockGPS(Stream fs, SlmRecord dataRec, BlockInfo bi)
        {
            SlmRecord rec = dataRec;

            Gps_t gd = new Gps_t();

            var maxCount = Math.Min(Marshal.SizeOf(gd), bi.dataLen);
            byte[] buf = new byte[maxCount];
            fs.Read(buf, 0, maxCount);

            if (bi.dataLen > maxCount)
            {
                fs.Seek(bi.dataLen - maxCount, SeekOrigin.Current);
            }

            gd = TaldeFen.ByteArrayToStruct<Gps_t>(buf);

            rec.GPSData = gd;
        }

        /// <summary>
        /// Reads the spectral ln for Type = BLOCK_RECORD_SPECTRAL_LN
        /// Adds the results to the current SLMRecord
        /// </summary>
        /// <param name="fs"></param>
        /// <param name="bi"></param>
        public void ProcessBlockSpectralLn(Stream fs, SlmRecord dataRec, BlockInfo bi)
        {
            // Same multiple-of-four check as the Ln table reader.
            if (bi.dataLen%4 != 0)
            {
                fs.Seek(bi.dataLen, SeekOrigin.Current);
                return;
            }

            SlmRecord rec = dataRec;
            var ln = rec.LnStatConfig ?? new LnStatConfig(SlmConstants.LnBinsPerdB, SlmConstants.LnLowerdB, SlmConstants.LnUpperdB);

            // The spectrum count comes from the spectral Ln mode and the bandwidth set by the
            // controls block; 0 means nothing is read.
            rec.NumOBA = CalcNumSpectra(rec.MeasSpectralLn, (int) rec.ObaBandWidth);
            if (rec.NumOBA != ln.NumSpectra)
            {
                ln.NumSpectra = rec.NumOBA;
            }

            if (rec.NumOBA > 0)
            {
                // stride is the bytes per spectrum. Example: dataLen 4012 and 12 spectra give
                // 334-byte strides, and the 4-byte tail is skipped at the end.
                var stride = bi.dataLen/rec.NumOBA;

                // read ln table structure
                var bins = rec.LnInfo.version == SlmConstants.NewCalcLnVersion
                    ? SlmConstants.NumLnStatBins + 1
                    : SlmConstants.NumStatBins;
                // The word count depends on the LnInfo version left by an earlier Ln table block:
                // NumLnStatBins + 1 for the new calculation, NumStatBins otherwise.
                var maxCount = Math.Min(bins*4, stride);
                var bytesRead = stride*rec.NumOBA;
                byte[] buf = new byte[maxCount];

                // numBins is stored one below the words read, as in ProcessBlockLnTable.
                bins--;

                var dataRemaining = bytesRead;

                LnStatTable_t[] lnt = new LnStatTable_t[rec.NumOBA];
                for (var j = 0; j < rec.NumOBA; j++)
                {
                    fs.Read(buf, 0, maxCount);
                    lnt[j].lnTable = TaldeFen.ByteArrayToStruct<LnTable_t>(buf);
                    lnt[j].version = bi.ver;
                    lnt[j].numBins = bins;

                    // The rest of each stride is skipped so the next spectrum starts aligned.
                    if (stride > maxCount)
                    {
                        fs.Seek(stride - maxCount, SeekOrigin.Current);
                    }
                }

                rec.ObaSpectraLn = lnt;

                if (bi.dataLen > dataRemaining)
                {
                    // Bytes after the last full stride are skipped.
                    fs.Seek(bi.dataLen - dataRemaining, SeekOrigin.Current);
                }
            }
        }

        /// <summary>
        /// Parses spectral Ln for Type = BLOCK_RECORD_SPECTRAL_LN, version 1
        /// Adds the results to the current SLMRecord
        /// </summary>
        /// <param name="fs"></param>
        /// <param name="bi"></param>
        public void ProcessBlockLegacySpectralLn(Stream fs, SlmRecord dataRec, BlockInfo bi)
        {
            SlmRecord rec = dataRec;

            // Legacy spectral Lns are stored as a plain int matrix, one row per spectrum.
            rec.NumOBA = CalcNumSpectra(rec.MeasSpectralLn, (int) rec.ObaBandWidth);
            if (rec.NumOBA > 0)
            {
                // read ln table structure
                var bins = rec.LnInfo.version == SlmConstants.NewCalcLnVersion
                    ? SlmConstants.NumLnStatBins + 1
                    : SlmConstants.NumStatBins;
                // Each spectrum is 4 × bins bytes with no per-spectrum skip. The tail after NumOBA
                // × bufSize bytes is skipped below.
                var bufSize = 4*bins;

                var maxCount = Math.Min(bufSize, bi.dataLen);

                var bytesRead = bufSize*rec.NumOBA;
                byte[] buf = new byte[maxCount];

                // save results in temporary table
                rec.SpectralLns = new int[rec.NumOBA, bins];

                var dataRemaining = bytesRead;
                for (var i = 0; i < rec.NumOBA; i++)
                {
                    fs.Read(buf, 0, maxCount);
                    for (var j = 0; j < bins; j++)
                    {
                        rec.SpectralLns[i, j] = BitConverter.ToInt32(buf, j*4);
                    }
                }

                if (bi.dataLen > dataRemaining)
                {
                    fs.Seek(bi.dataLen - dataRemaining, SeekOrigin.Current);
                }
            }
        }

        /// <summary>
        /// Reads the weather counters for Type = BLOCK_RECORD_WEATHER
        /// Adds the results to the current SLMRecord
        /// </summary>
        /// <param name="fs"></param>
        /// <param name="dataRec"></param>
        /// <param name="bi"></param>
        public void ProcessBlockWeather(Stream fs, SlmRecord dataRec, BlockInfo bi)
        {
            SlmRecord rec = dataRec;

            WeatherData_t wd = new WeatherData_t();

            var maxCount = Math.Min(Marshal.SizeOf(wd), bi.dataLen);
            byte[] buf = new byte[maxCount];
            fs.Read(buf, 0, maxCount);

            if (bi.dataLen > maxCount)
            {
                fs.Seek(bi.dataLen - maxCount, SeekOrigin.Current);
            }

            wd = TaldeFen.ByteArrayToStruct<WeatherData_t>(buf);

            // When WindSpeedMax is at or below -1e12, WindSpeedAvg is given the same value.
            if(wd.WindSpeedMax <= -1e+12)
            {
                // WindSpeedMax and WindSpeedAvg should have the same value
                wd.WindSpeedAvg = wd.WindSpeedMax;
            }

            rec.Weather = wd;
        }

        /// <summary>
        /// Reads the calibration history records for Type = BLOCK_RECORD_CAL_HISTORY
        /// Adds the results to the current SLMRecord
        /// </summary>
        /// <param name="fs"></param>
        /// <param name="dataRec"></param>
        /// <param name="bi"></param>
        public void ProcessBlockCalHistory(Stream fs, SlmRecord dataRec, BlockInfo bi)
        {
            SlmRecord rec = dataRec;

            CalHistory2_t ch = new CalHistory2_t();

            var maxCount = Math.Min(Marshal.SizeOf(ch), bi.dataLen);
            byte[] buf = new byte[maxCount];
            fs.Read(buf, 0, maxCount);

            if (bi.dataLen > maxCount)
            {
                fs.Seek(bi.dataLen - maxCount, SeekOrigin.Current);
            }

            ch = TaldeFen.ByteArrayToStruct<CalHistory2_t>(buf);

            rec.CalHistory = ch;
            // InitCalHistoryData is called only after CalHistory holds this block's values.
            rec.InitCalHistoryData();
        }

        /// <summary>
        /// Parses Type = BLOCK_RECORD_CAL_CHECK_HISTORY
        /// Adds the results to the current SLMRecord
        /// </summary>
        /// <param name="fs"></param>
        /// <param name="dataRec"></param>
        /// <param name="bi"></param>
        public void ProcessBlockCalCheckHistory(Stream fs, SlmRecord dataRec, BlockInfo bi,
            bool createUnitTestData = false)
        {
            SlmRecord rec = dataRec;

            CalCheckHistory_t cc = new CalCheckHistory_t();

            var maxCount = Math.Min(Marshal.SizeOf(cc), bi.dataLen);
            byte[] buf = new byte[maxCount];
            fs.Read(buf, 0, maxCount);

            if (bi.dataLen > maxCount)
            {
                fs.Seek(bi.dataLen - maxCount, SeekOrigin.Current);
            }

            cc = TaldeFen.ByteArrayToStruct<CalCheckHistory_t>(buf);

            rec.CalCheckHistory = cc;
        }

        /// <summary>
        /// Reads the passive environmental meter history for Type = BLOCK_RECORD_ENV_PREAMP_INFO
        /// Adds the results to the current SLMRecord
        /// </summary>
        /// <param name="fs"></param>
        /// <param name="dataRec"></param>
        /// <param name="bi"></param>
        public void ProcessBlockEnvPreampInfo(Stream fs, SlmRecord dataRec, BlockInfo bi)
        {
            SlmRecord rec = dataRec;

            EnvPreampInfo_t epi = new EnvPreampInfo_t();

            var maxCount = Math.Min(Marshal.SizeOf(epi), bi.dataLen);
            byte[] buf = new byte[maxCount];
            fs.Read(buf, 0, maxCount);

            if (bi.dataLen > maxCount)
            {
                fs.Seek(bi.dataLen - maxCount, SeekOrigin.Current);
            }

            epi = TaldeFen.ByteArrayToStruct<EnvPreampInfo_t>(buf);

            rec.EnvPreampInfo = epi;
        }

        /// <summary>
        /// Reads the environmental meter history for Type = BLOCK_RECORD_ENV_PREAMP_DATA
        /// Adds the results to the current SLMRecord
        /// only exists in >= 4.2.X
        /// </summary>
        /// <param name="fs"></param>
        /// <param name="dataRec"></param>
        /// <param name="bi"></param>
        public void ProcessBlockEnvPreampData(Stream fs, SlmRecord dataRec, BlockInfo bi)
        {
            SlmRecord rec = dataRec;

            EnvPreampData_t ed = new EnvPreampData_t();

            var maxCount = Math.Min(Marshal.SizeOf(ed), bi.dataLen);
            byte[] buf = new byte[maxCount];
            fs.Read(buf, 0, maxCount);

            if (bi.dataLen > maxCount)
            {
                fs.Seek(bi.dataLen - maxCount, SeekOrigin.Current);
            }

            ed = TaldeFen.ByteArrayToStruct<EnvPreampData_t>(buf);

            rec.EnvPreampData = ed;
        }

        /// <summary>
        /// This is an informational record, already parsed in ManifestMetaInformation,
        /// Parses Type= LD_RECORD_RAT2
        /// Adds the results to the current SLMRecord
        /// </summary>
        /// <param name="fs"></param>
        /// <param name="dataRec"></param>
        /// <param name="bi"></param>
        public void ProcessBlockRaT2(Stream fs, SlmRecord dataRec, BlockInfo bi)
        {
            SlmRecord rec = dataRec;

            Rt60_AverageT2_t at2 = new Rt60_AverageT2_t();

            var maxCount = Math.Min(Marshal.SizeOf(at2), bi.dataLen);
            byte[] buf = new byte[maxCount];
            fs.Read(buf, 0, maxCount);

            if (bi.dataLen > maxCount)
            {
                fs.Seek(bi.dataLen - maxCount, SeekOrigin.Current);
            }

            at2 = TaldeFen.ByteArrayToStruct<Rt60_AverageT2_t>(buf);

            rec.P1.Rx.T2.TotalCount = at2.com.totalCount;
            rec.P1.Rx.T2.AverageCount = at2.com.averageCount;
            rec.P1.Rx.T2.Positions = at2.com.positions;
            Rt60Bandwidth bandwidth = 0;

            // A band count equal to ThirdOctaveBins or FullOctaveBins selects the bandwidth; any
            // other count leaves it 0. SetMaxBins runs after Bandwidth is set.
            if (SlmConstants.ThirdOctaveBins == (long) at2.com.numFreqBands)
            {
                bandwidth = Rt60Bandwidth.ThirdOctave;
            }
            else if (SlmConstants.FullOctaveBins == (long) at2.com.numFreqBands)
            {
                bandwidth = Rt60Bandwidth.FullOctave;
            }

            rec.P1.Rx.T2.Bandwidth = (int) bandwidth;
            rec.P1.Rx.T2.SetMaxBins();
            rec.P1.Rx.T2.IncludeInAvg = at2.T2.includedInAvg != 0;
            rec.P1.Rx.T2.Position = at2.T2.position;
            rec.P1.Rx.T2.SubType = MeasureSubType.Average;

            var rt60 = rec.P1.Rx.T2.Rt60;
            rt60.recType = MeasureSubType.Average;
            // Each result array goes to a fixed slot of the average sample table; Cu is written to
            // both slots 8 and 14.
            Array.Copy(at2.T2.Leq, rt60.stAvg.stSam.data[1].sample, SlmConstants.ThirdOctaveBins);
            Array.Copy(at2.T2.Lmax, rt60.stAvg.stSam.data[2].sample, SlmConstants.ThirdOctaveBins);
            Array.Copy(at2.T2.Lbk, rt60.stAvg.stSam.data[3].sample, SlmConstants.ThirdOctaveBins);
            Array.Copy(at2.T2.EDT, rt60.stAvg.stSam.data[16].sample, SlmConstants.ThirdOctaveBins);
            Array.Copy(at2.T2.T20, rt60.stAvg.stSam.data[4].sample, SlmConstants.ThirdOctaveBins);
            Array.Copy(at2.T2.T30, rt60.stAvg.stSam.data[10].sample, SlmConstants.ThirdOctaveBins);
            Array.Copy(at2.T2.Cu, rt60.stAvg.stSam.data[8].sample, SlmConstants.ThirdOctaveBins);
            Array.Copy(at2.T2.Cu, rt60.stAvg.stSam.data[14].sample, SlmConstants.ThirdOctaveBins);
            Array.Copy(at2.T2.NL_T20, rt60.stAvg.stSam.data[7].sample, SlmConstants.ThirdOctaveBins);
            Array.Copy(at2.T2.NL_T30, rt60.stAvg.stSam.data[13].sample, SlmConstants.ThirdOctaveBins);
            Array.Copy(at2.T2.SD_T20, rt60.stAvg.stSam.data[9].sample, SlmConstants.ThirdOctaveBins);
            Array.Copy(at2.T2.SD_T30, rt60.stAvg.stSam.data[15].sample, SlmConstants.ThirdOctaveBins);

            // copy member values
            Array.Copy(at2.decaysPerPosition, rt60.stAvg.decaysPerPosition, SlmConstants.MaxDecaysPerPosition);

            // The RT60 structure is assigned back so the changes reach T2.
            rec.P1.Rx.T2.Rt60 = rt60; // copy structure
        }

        /// <summary>
        /// Parses a Rt60 record for Type = BLOCK_RECORD_RA_RT60_RECORD
        /// Expected to Add the results to the current SLMRecord
        /// </summary>
        /// <param name="fs"></param>
        /// <param name="dataRec"></param>
        /// <param name="bi"></param>
        public void ProcessBlockRaRt60Record(Stream fs, SlmRecord dataRec, BlockInfo bi)
        {
            SlmRecord rec = dataRec;

            Exceedance_t ex = new Exceedance_t();

            var exceedanceSize = Marshal.SizeOf(ex);
            var maxExceedanceCount = Math.Min(exceedanceSize, bi.dataLen);
            byte[] buf = new byte[maxExceedanceCount];

            Rt60_SampleT2WithLimits_t at2 = new Rt60_SampleT2WithLimits_t();
            var at2size = Marshal.SizeOf(at2);
            var maxCount = exceedanceSize + at2size;

            // Each event is an exceedance struct followed by an RT60 sample struct. Example: 200 +
            // 800 bytes per event with dataLen 3000 give 3 events.
            var possibleEvents = bi.dataLen/maxCount;

            // We're using event info to hold all this RT60 info.
            // So we lose the code that allows multiple "events" in a measurement.
            // Modern code doesn't ever make more than one event, so I don't think this
            // is a concern.
            EventInfo eventInfo = null;

            for (var i = 0; i < possibleEvents; i++)
            {
                eventInfo = new EventInfo();

                fs.Read(buf, 0, maxExceedanceCount);

                ex = TaldeFen.ByteArrayToStruct<Exceedance_t>(buf);

                eventInfo.Id = i;
                eventInfo.THIndex = ex.THrecord;
                eventInfo.StartTime = ex.timestamp;
                eventInfo.Duration = ex.duration;
                eventInfo.Leq = ex.level.ToDecibels(false);
                eventInfo.MaxSPL = ex.max.ToDecibels(false);
                eventInfo.PeakMax = ex.pkmax.ToDecibels(false);
                eventInfo.MaxSPLTime = ex.tmax;
                eventInfo.NumTHSamples = ex.ExTHcount;
                eventInfo.NumPreTrigTHSamples = ex.ExTHpretrigger;
                eventInfo.NumPostTrigTHSamples = ex.ExTHposttrigger;
                eventInfo.TrigLevel = ex.triglevel.ToDecibels(false);
                eventInfo.ObaOverLoad = (ex.flag & 0x00000800) != 0;
                eventInfo.OverLoad = (ex.flag & 0x00000400) != 0;
                eventInfo.THOverLoad = ex.flag != 0;
                eventInfo.ObaTHOverLoad = ex.flag != 0;
                eventInfo.SRNumber = ex.NumSR;
                eventInfo.ExcTHIndex = ex.CurrExTHlocation;

                byte[] rt60Bytes = new byte[at2size];
                fs.Read(rt60Bytes, 0, at2size);

                at2 = TaldeFen.ByteArrayToStruct<Rt60_SampleT2WithLimits_t>(rt60Bytes);

                // Bandwidth comes from the controls setting on the record, not from this block.
                eventInfo.T2.Bandwidth = (int) rec.Rt60Bandwidth;
                eventInfo.T2.SetMaxBins();
                eventInfo.T2.IncludeInAvg = at2.T2.includedInAvg != 0;
                eventInfo.T2.Position = at2.T2.position;
                eventInfo.T2.SubType = MeasureSubType.Sample;

                var rt60 = eventInfo.T2.Rt60;
                rt60.recType = MeasureSubType.Sample;
                Array.Copy(at2.T2.Leq, rt60.stSpl.stSam.data[1].sample, SlmConstants.ThirdOctaveBins);
                Array.Copy(at2.T2.Lmax, rt60.stSpl.stSam.data[2].sample, SlmConstants.ThirdOctaveBins);
                Array.Copy(at2.T2.Lbk, rt60.stSpl.stSam.data[3].sample, SlmConstants.ThirdOctaveBins);
                Array.Copy(at2.T2.EDT, rt60.stSpl.stSam.data[16].sample, SlmConstants.ThirdOctaveBins);
                Array.Copy(at2.T2.T20, rt60.stSpl.stSam.data[4].sample, SlmConstants.ThirdOctaveBins);
                Array.Copy(at2.T2.T30, rt60.stSpl.stSam.data[10].sample, SlmConstants.ThirdOctaveBins);
                Array.Copy(at2.T2.Cu, rt60.stSpl.stSam.data[8].sample, SlmConstants.ThirdOctaveBins);
                Array.Copy(at2.T2.Cu, rt60.stSpl.stSam.data[14].sample, SlmConstants.ThirdOctaveBins);
                Array.Copy(at2.T2.NL_T20, rt60.stSpl.stSam.data[7].sample, SlmConstants.ThirdOctaveBins);
                Array.Copy(at2.T2.NL_T30, rt60.stSpl.stSam.data[13].sample, SlmConstants.ThirdOctaveBins);
                Array.Copy(at2.T2.SD_T20, rt60.stSpl.stSam.data[9].sample, SlmConstants.ThirdOctaveBins);
                Array.Copy(at2.T2.SD_T30, rt60.stSpl.stSam.data[15].sample, SlmConstants.ThirdOctaveBins);
                // Decay limit points are copied for every third-octave bin.
                // ProcessBlockEventTimeHistory later reads them from stSpl.stLim.
                for (var j = 0; j < SlmConstants.ThirdOctaveBins; ++j)
                {
                    rt60.stSpl.stLim[j].startPoint = at2.idxPts[j].startPoint;
                    rt60.stSpl.stLim[j].twentydBPoint = at2.idxPts[j].twentydBPoint;
                    rt60.stSpl.stLim[j].thirtydBPoint = at2.idxPts[j].thirtydBPoint;
                    rt60.stSpl.stLim[j].stopPoint = at2.idxPts[j].stopPoint;
                }

                eventInfo.T2.Rt60 = rt60;

                // Each event is appended to rec.Events, where ProcessBlockEventTimeHistory finds
                // it by its exceedance index.
                rec.Events.Add(eventInfo);
            }
        }

        /// <summary>
        /// Reads the RT60 by-time spectra levels and calculates the decay curves and regression lines
        /// Adds the results to the current SLMRecord
        /// </summary>
        /// <param name="fs"></param>
        /// <param name="dataRec"></param>
        /// <param name="bi"></param>
        public void ProcessBlockRaAbtsLevel(Stream fs, SlmRecord dataRec, BlockInfo bi)
        {
            SlmRecord rec = dataRec;

            ByTimeSpectraLevel_t bt = new ByTimeSpectraLevel_t();

            var maxCount = Math.Min(Marshal.SizeOf(bt), bi.dataLen);
            byte[] buf = new byte[maxCount];
            //read as many bytes as we can store in the struct and dont skip
            fs.Read(buf, 0, maxCount);

            if (bi.dataLen > maxCount)
            {
                fs.Seek(bi.dataLen - maxCount, SeekOrigin.Current);
            }

            bt = TaldeFen.ByteArrayToStruct<ByTimeSpectraLevel_t>(buf);

            Rt60Bandwidth bandwidth = 0;

            if (SlmConstants.ThirdOctaveBins == (long)bt.numFreqBands)
            {
                bandwidth = Rt60Bandwidth.ThirdOctave;
            }
            else if (SlmConstants.FullOctaveBins == (long)bt.numFreqBands)
            {
                bandwidth = Rt60Bandwidth.FullOctave;
            }

            rec.P1.Rx.T2.Bandwidth = (int)bandwidth;
            rec.P1.Rx.T2.SetMaxBins();

            // The sample count is capped at NumRt60TimeSamples before the arrays are set up.
            rec.P1.Rx.T2.SampleCount = Math.Min(SlmConstants.NumRt60TimeSamples, bt.sampleCount);
            rec.P1.Rx.T2.InitByTimeAverage();
            // Nothing further is done if the by-time arrays were not initialised.
            if (rec.P1.Rx.T2.ByTimeAverageInitialized)
            {
                var rt60ByTime = rec.P1.Rx.T2.Rt60ByTime;
                var tCalc = rec.P1.Rx.T2.Rt60CalcLines;

                var maxBins = rec.P1.Rx.T2.MaxBins;
                var stSlopes = new DataLimitsEDT_t[SlmConstants.ThirdOctaveBins];
                var data = new Rt60Data_t[maxBins];

                // For each band: copy samples and limit points, then build the decay curve and
                // regression lines as in ProcessBlockEventTimeHistory.
                for (var lftS = 0; lftS < maxBins; lftS++)
                {
                    var dataSampleCount = -10.0f;
                    for (var i = 0; i < bt.sampleCount && i < SlmConstants.NumRt60TimeSamples; i++)
                    {
                        var value = bt.freq[lftS].sample[i];
                        rt60ByTime.freq[lftS].sample[i] = value;

                        if (dataSampleCount < value)
                        {
                            dataSampleCount = value;
                        }
                    }
                    rec.P1.Rx.T2.Rt60ByTime.stLim[lftS].startPoint = bt.idxPts[lftS].startPoint;
                    rec.P1.Rx.T2.Rt60ByTime.stLim[lftS].twentydBPoint = bt.idxPts[lftS].twentydBPoint;
                    rec.P1.Rx.T2.Rt60ByTime.stLim[lftS].thirtydBPoint = bt.idxPts[lftS].thirtydBPoint;
                    rec.P1.Rx.T2.Rt60ByTime.stLim[lftS].stopPoint = bt.idxPts[lftS].stopPoint;

                    var stopPoint = rec.P1.Rx.T2.Rt60ByTime.stLim[lftS].stopPoint;
                    // The curve is built only for 0 < stopPoint < sampleCount.
                    if (stopPoint > 0 && stopPoint < bt.sampleCount)
                    {
                        int rt60Method = (int) rec.Rt60TriggerMethod;
                        var j = stopPoint;
                        if (rt60Method == (int) Rt60Method.Impulse)
                        {
                            var immediateResult = rt60ByTime.freq[lftS].sample[stopPoint];
                            // Same backward running sum as the event reader. Example: samples 1,
                            // 2, 3 with stopPoint 2 give 6, 8, 9 at indexes 2, 1, 0.
                            for (; j >= 0 && j <= stopPoint; j--)
                            {
                                immediateResult += rt60ByTime.freq[lftS].sample[j];
                                tCalc.schroederByFreq[lftS].sample[j] = immediateResult.ToDecibels(false);
                            }
                        }
                        else
                        {
                            j = 0;
                            for (; j < stopPoint; j++)
                            {
                                tCalc.schroederByFreq[lftS].sample[j] = rt60ByTime.freq[lftS].sample[j].ToDecibels(false);
                            }
                        }
                    }

                    rec.rt60_calc_slopes(tCalc.schroederByFreq[lftS].sample,
                        rec.P1.Rx.T2.Rt60ByTime.stLim[lftS], ref stSlopes[lftS], (int) rec.Rt60TriggerMethod,
                        ref data[lftS]);

                    tCalc.regressionLineByFreq[lftS].sample[0] = data[lftS].slopeT20;
                    tCalc.regressionLineByFreq[lftS].sample[1] = data[lftS].interceptT20;
                    tCalc.regressionLineByFreq[lftS].sample[2] = data[lftS].slopeT30;
                    tCalc.regressionLineByFreq[lftS].sample[3] = data[lftS].interceptT30;
                }
            }
        }

        /// <summary>
        /// Parses Type=BLOCK_RECORD_FFT_OVERALL_SPECTRA_DATA
        /// Adds the results to the current SLMRecord
        /// </summary>
        /// <param name="fs"></param>
        /// <param name="dataRec"></param>
        /// <param name="bi"></param>
        public void ProcessBlockFftOverallSpectraData(Stream fs, SlmRecord dataRec, BlockInfo bi)
        {
            SlmRecord rec = dataRec;

            FftRecord_t r = new FftRecord_t();

            // Reads the FftInfo_t header, whose arrSize gives the number of average and maximum
            // levels that follow.
            var maxCount = Math.Min(Marshal.SizeOf(r.stInfo), bi.dataLen);
            var dataRead = maxCount;
            byte[] buf = new byte[maxCount];
            fs.Read(buf, 0, maxCount);
            r.stInfo = TaldeFen.ByteArrayToStruct<FftInfo_t>(buf);

            // r is re-read from rec.FftOverall after InitLevelArrays, so the loops below write
            // into the arrays that call prepared.
            rec.FftOverall.Fft = r;

            var arr = r.stInfo.arrSize;
            if (arr > 0)
            {
                rec.FftOverall.InitLevelArrays(arr);
                r = rec.FftOverall.Fft;

                // Two arrays of arrSize floats follow. Example: arrSize 400 reads 1600 bytes of
                // averages, then 1600 of maxima; dataRead counts the header plus 3200.
                var bufSize = 4*(int) arr;
                buf = new byte[bufSize];
                fs.Read(buf, 0, bufSize);
                dataRead += bufSize;

                for (uint i = 0; i < arr; i++)
                {
                    r.stLevels.levelAvg[i] = BitConverter.ToSingle(buf, (int) i*4);
                }

                fs.Read(buf, 0, bufSize);
                dataRead += bufSize;

                for (uint i = 0; i < arr; i++)
                {
                    r.stLevels.levelMax[i] = BitConverter.ToSingle(buf, (int) i*4);
                }
            }

            // Any tail after the two arrays is skipped so the stream ends at the block end.
            if (bi.dataLen > dataRead)
            {
                fs.Seek(bi.dataLen - dataRead, SeekOrigin.Current);
            }

            // Span, lines and window come from the controls block.
            rec.FftOverall.FrequencySpan = rec.FftFreqSpan;
            rec.FftOverall.NumLines = rec.FftLines;
            rec.FftOverall.Window = rec.FftWindow;
        }

        /// <summary>
        /// Parses Type=BLOCK_RECORD_FFT_OVERALL_TRIGGER_INFO_DATA
        /// Adds the results to the current SLMRecord
        /// </summary>
        /// <param name="fs"></param>
        /// <param name="dataRec"></param>
        /// <param name="bi"></param>
        public void ProcessBlockFftOverallTriggerData(Stream fs, SlmRecord dataRec, BlockInfo bi)
        {
            SlmRecord rec = dataRec;

            FftTriggerInfo_t r = new FftTriggerInfo_t();

            var maxCount = Math.Min(Marshal.SizeOf(r), bi.dataLen);
            byte[] buf = new byte[maxCount];
            fs.Read(buf, 0, maxCount);

            if (bi.dataLen > maxCount)
            {
                fs.Seek(bi.dataLen - maxCount, SeekOrigin.Current);
            }

            r = TaldeFen.ByteArrayToStruct<FftTriggerInfo_t>(buf);

            rec.FftOverall.TriggerInfo = r;
        }

        /// <summary>
        /// Parses Type=BLOCK_RECORD_FFT_MEASUREMENT_HISTORY_DATA
        /// Adds the results to the current SLMRecord
        /// </summary>
        /// <param name="fs"></param>
        /// <param name="dataRec"></param>
        /// <param name="bi"></param>
        public bool ProcessBlockFftMeasurementHistoryData(Stream fs, SlmRecord dataRec, BlockInfo bi)
        {
            var moreRecordsNeeded = true;
            SlmRecord rec = dataRec;

            FftRecord_t r = new FftRecord_t();
            var maxCount = Math.Min(Marshal.SizeOf(r.stInfo), bi.dataLen);

            var dataRead = maxCount;
            byte[] buf = new byte[maxCount];
            fs.Read(buf, 0, maxCount);

            r.stInfo = TaldeFen.ByteArrayToStruct<FftInfo_t>(buf);

            MeasureFft fft = new MeasureFft
                {
                    Fft = r
                };

            var arr = r.stInfo.arrSize;
            if (arr > 0)
            {
                fft.InitLevelArrays(arr);
                r = fft.Fft;
                var floatBytes = 4*(int) arr;
                buf = new byte[floatBytes];
                fs.Read(buf, 0, floatBytes);
                dataRead += floatBytes;

                // In a 32-bit process with the limit on and 500 histories kept, the bytes are
                // still read so the stream stays aligned, but they are not copied into the arrays.
                if (Environment.Is64BitProcess || rec.FftHistory.Count < 500 || !_limitFor32Bit)
                {
                    for (uint i = 0; i < arr; i++)
                    {
                        r.stLevels.levelAvg[i] = BitConverter.ToSingle(buf, (int) i*4);
                    }
                }

                fs.Read(buf, 0, floatBytes);
                dataRead += floatBytes;

                if (Environment.Is64BitProcess || rec.FftHistory.Count < 500 || !_limitFor32Bit)
                {
                    for (uint i = 0; i < arr; i++)
                    {
                        r.stLevels.levelMax[i] = BitConverter.ToSingle(buf, (int) i*4);
                    }
                }
            }

            if (bi.dataLen > dataRead)
            {
                fs.Seek(bi.dataLen - dataRead, SeekOrigin.Current);
            }

            fft.FrequencySpan = rec.FftFreqSpan;
            fft.NumLines = rec.FftLines;

            // Example with the limit on in a 32-bit process: the 501st block finds Count 500, is
            // not added, raises the excess count to 1 and returns false.
            if (Environment.Is64BitProcess || rec.FftHistory.Count < 500 || !_limitFor32Bit)
            {
                _excessFftHistories = 0;
                rec.FftHistory.Add(fft);
            }
            else if (rec.FftHistory.Count == 500)
            {
                _excessFftHistories++;
                moreRecordsNeeded = false;
            }

            return moreRecordsNeeded;
        }

        /// <summary>
        /// Parses Type = BLOCK_RECORD_SYSTEM_METRICS
        /// Adds the results to the current SLMRecord
        /// </summary>
        /// <param name="fs"></param>
        /// <param name="dataRec"></param>
        /// <param name="bi"></param>
        public void ProcessBlockSystemMetricsData(Stream fs, SlmRecord dataRec, BlockInfo bi)
        {
            SlmRecord rec = dataRec;

            SystemMetrics_t block = new SystemMetrics_t();

            var maxCount = Math.Min(Marshal.SizeOf(block), bi.dataLen);
            byte[] buf = new byte[maxCount];
            fs.Read(buf, 0, maxCount);
            if (bi.dataLen > maxCount)
            {
                //skip any extra data that might be in the data block
                fs.Seek(bi.dataLen - maxCount, SeekOrigin.Current);
            }

            block = TaldeFen.ByteArrayToStruct<SystemMetrics_t>(buf);

            rec.SystemMetrics = block;
        }

        /// <summary>
        /// Parses >=2.x.x.x Type = BLOCK_RECORD_EVENT_TRIGGERS
        /// Adds the results to the current SLMRecord
        /// </summary>
        /// <param name="fs"></param>
        /// <param name="dataRec"></param>
        /// <param name="bi"></param>
        public void ProcessBlockEventTriggers(Stream fs, SlmRecord dataRec, BlockInfo bi)
        {
            SlmRecord rec = dataRec;

            EventTriggerConfig_t etc = new EventTriggerConfig_t();

            // With no records, or fewer data bytes than records, the block is skipped and no
            // trigger is added.
            if (bi.numRecords <= 0 || bi.dataLen < bi.numRecords)
            {
                if (bi.dataLen > 0)
                {
                    fs.Seek(bi.dataLen, SeekOrigin.Current);
                }
                return;
            }

            var dataTypeSize = Marshal.SizeOf(etc);
            // Stride per trigger. Example: dataLen 120 and 3 records give 40 bytes each; with a
            // 32-byte struct, 8 bytes are skipped per record.
            var strideSize = bi.dataLen/bi.numRecords;

            var maxCount = Math.Min(dataTypeSize, strideSize);
            byte[] buf = new byte[maxCount];

            for (var i = 0; i < bi.numRecords; i++)
            {
                fs.Read(buf, 0, maxCount);

                etc = TaldeFen.ByteArrayToStruct<EventTriggerConfig_t>(buf);

                // Triggers are appended in file order.
                rec.EventTriggers.Add(etc);

                if (strideSize > maxCount)
                {
                    fs.Seek(strideSize - maxCount, SeekOrigin.Current);
                }
            }
        }

        /// <summary>
        /// Processes Type = BLOCK_PTBINFO
        /// Adds the results to the current SLMRecord
        /// </summary>
        /// <param name="fs"></param>
        /// <param name="dataRec"></param>
        /// <param name="bi"></param>
        public void ProcessBlockPTBInfo(Stream fs, SlmRecord dataRec, BlockInfo bi)
        {
            SlmRecord rec = dataRec;

            PTBInfo_t info = new PTBInfo_t();

            var maxCount = Math.Min(Marshal.SizeOf(info), bi.dataLen);
            byte[] buf = new byte[maxCount];
            fs.Read(buf, 0, maxCount);

            if (bi.dataLen > maxCount)
            {
                fs.Seek(bi.dataLen - maxCount, SeekOrigin.Current);
            }

            info = TaldeFen.ByteArrayToStruct<PTBInfo_t>(buf);

            rec.PTBInfo = info;
        }

        /// <summary>
        /// This is an informational record, already parsed in C#
        /// Parses Type = BLOCK_LN_CONFIG
        /// Adds the results to the current SLMRecord
        /// </summary>
        /// <param name="fs"></param>
        /// <param name="bi"></param>
        public void ProcessBlockLnConfig(FileStream fs, SlmRecord rec, BlockInfo bi)
        {
            LnStatConfig_t lnConfig = new LnStatConfig_t();
            var maxCount = Math.Min(Marshal.SizeOf(lnConfig), bi.dataLen);
            byte[] buf = new byte[maxCount];

            fs.Read(buf, 0, maxCount);

            if (bi.dataLen > maxCount)
            {
                fs.Seek(bi.dataLen - maxCount, SeekOrigin.Current);
            }

            lnConfig = TaldeFen.ByteArrayToStruct<LnStatConfig_t>(buf);
            // Fills rec.LnStatConfig, which the Ln table readers reuse instead of their defaults
            // when this block comes first.
            rec.LnStatConfig = new LnStatConfig(lnConfig);

            var bins = rec.LnStatConfig.NumLnStatBins;
            var newBins = lnConfig.numBins;
        }

        /// <summary>
        /// This is an informational record, already parsed in RoomAcoustics.raOBA, but can be used to come to the same conclusion
        /// for file's generate from the LxT (the sqlite.db RoomAcoustics.raOba already has this information in a denormalized manner)
        /// Parses Type = BLOCK_ROOMS_OBA
        /// Adds the results to the current SLMRecord
        /// </summary>
        /// <param name="fs"></param>
        /// <param name="bi"></param>
        public void ProcessBlockRoomsOba(FileStream fs, SlmRecord rec, BlockInfo bi, bool createUnitTestData = false)
        {
            RaObaResult_t oba = new RaObaResult_t();
            var maxCount = Math.Min(Marshal.SizeOf(oba), bi.dataLen);
            byte[] buf = new byte[maxCount];
            fs.Read(buf, 0, maxCount);

            if (bi.dataLen > maxCount)
            {
                fs.Seek(bi.dataLen - maxCount, SeekOrigin.Current);
            }

            oba = TaldeFen.ByteArrayToStruct<RaObaResult_t>(buf);

            // A new RoomAcoustics replaces the old one but carries over Nc and Rc, so the three
            // rooms blocks may arrive in any order.
            RoomAcoustics obaResults = new RoomAcoustics(oba)
                {
                    Nc = rec.Rooms?.Nc ?? new NoiseCriteria(),
                    Rc = rec.Rooms?.Rc ?? new RoomCriteria()
                };

            rec.Rooms = obaResults;
        }

        /// <summary>
        /// This is an informational record, already parsed in RoomAcoustics.raNC, but can be used to come to the same conclusion
        /// for file's generate from the LxT (the sqlite.db RoomAcoustics.raBandNC[] already has this information in a denormalized manner)
        /// Parses Type = BLOCK_ROOMS_NC
        /// Adds the results to the current SLMRecord
        /// </summary>
        /// <param name="fs"></param>
        /// <param name="bi"></param>
        public void ProcessBlockRoomsNc(FileStream fs, SlmRecord rec, BlockInfo bi,
            bool createUnitTestData = false)
        {
            RaNcResult_t nc = new RaNcResult_t();
            var maxCount = Math.Min(Marshal.SizeOf(nc), bi.dataLen);
            byte[] buf = new byte[maxCount];
            fs.Read(buf, 0, maxCount);

            if (bi.dataLen > maxCount)
            {
                fs.Seek(bi.dataLen - maxCount, SeekOrigin.Current);
            }

            nc = TaldeFen.ByteArrayToStruct<RaNcResult_t>(buf);

            // Creates the rooms object if missing and changes only Nc.
            var item = rec.Rooms ?? new RoomAcoustics();
            item.Nc = new NoiseCriteria(nc);
            rec.Rooms = item;
        }

        /// <summary>
        /// This is an informational record, already parsed in RoomAcoustics.raRC, but can be used to come to the same conclusion
        /// for file's generate from the LxT (the sqlite.db RoomAcoustics.raBandRC[] already has this information in a denormalized manner)
        /// Parses Type = BLOCK_ROOMS_RC
        /// Adds the results to the current SLMRecord
        /// </summary>
        /// <param name="fs"></param>
        /// <param name="bi"></param>
        public void ProcessBlockRoomsRc(FileStream fs, SlmRecord rec, BlockInfo bi,
            bool createUnitTestData = false)
        {
            RaRcResult_t rc = new RaRcResult_t();
            var maxCount = Math.Min(Marshal.SizeOf(rc), bi.dataLen);
            byte[] buf = new byte[maxCount];
            fs.Read(buf, 0, maxCount);

            if (bi.dataLen > maxCount)
            {
                fs.Seek(bi.dataLen - maxCount, SeekOrigin.Current);
            }

            rc = TaldeFen.ByteArrayToStruct<RaRcResult_t>(buf);

            // Creates the rooms object if missing and changes only Rc.
            var item = rec.Rooms ?? new RoomAcoustics();
            item.Rc = new RoomCriteria(rc);
            rec.Rooms = item;
        }

        /// <summary>
        /// Refactored file reads for all metablocks
        /// </summary>
        /// <param name="fs"></param>
        /// <param name="dataRec"></param>
        /// <param name="bi"></param>
        public void ProcessMetaBlock(Stream fs, SlmRecord dataRec, BlockInfo bi)
        {
            SlmRecord rec = dataRec;
            // never allocate more than what is left in the stream
            var count = (int)Math.Max(0L, Math.Min((long)bi.dataLen, fs.Length - fs.Position));
            byte[] buf = new byte[count];
            fs.Read(buf, 0, count);

            // The bytes are read as a string and parsed as JSON according to the block tag.
            var json = TaldeFen.ByteArrayToString(buf);
            try
            {
                switch (bi.type)
                {
                    case BlockTag.GeneralInfo:
                        {
                            rec.MetaRec.GeneralBlock = JsonConvert.DeserializeObject<GeneralMetaBlock>(json);
                            rec.User = rec.MetaRec.GeneralBlock.GeneralInfo.User;
                            rec.Location = rec.MetaRec.GeneralBlock.GeneralInfo.Location;
                            rec.JobDescription = rec.MetaRec.GeneralBlock.GeneralInfo.JobDescription;
                            // The JSON note is put in front of any note already on the record, and
                            // the result is trimmed. Example: 'a ' and 'b' give 'a b'.
                            rec.GenInfoNote = (rec.MetaRec.GeneralBlock.GeneralInfo.Note + rec.GenInfoNote).Trim();
                            break;
                        }
                    case BlockTag.EditBands:
                        {
                            var ebBlock = JsonConvert.DeserializeObject<EditBandMetaBlock>(json);
                            // Edit bands are renumbered against the manifest. ManifestBlock must
                            // already be set; otherwise the call throws and the catch below
                            // installs an empty block.
                            rec.MetaRec.EditBandBlock = FixKeysAndIDs (ebBlock, rec.MetaRec.ManifestBlock);
                            break;
                        }
                    case BlockTag.Comments:
                        {
                            rec.MetaRec.MarkersBlock = JsonConvert.DeserializeObject<CommentMetaBlock>(json);
                            break;
                        }
                    case BlockTag.Rt60Decay:
                        {
                            rec.MetaRec.Rt60DecayBlock = JsonConvert.DeserializeObject<Rt60DecayMetaBlock>(json);
                            break;
                        }
                    case BlockTag.ChartInfo:
                        {
                            rec.MetaRec.ChartBlock = JsonConvert.DeserializeObject<ChartMetaBlock>(json);
                            break;
                        }
                    case BlockTag.SoundRecords:
                        {
                            rec.MetaRec.SoundRecordBlock = JsonConvert.DeserializeObject<SoundRecordMetaBlock>(json);
                            break;
                        }
                    case BlockTag.Manifest:
                        {
                            // A manifest block moves the stream to its end, leaving no bytes after
                            // it.
                            fs.Position = fs.Length;
                            break;
                        }
                    default:
                        {
                            break;
                        }
                }
            }
            catch (Exception ex)
            {                             
                ex.ToFullExceptionString();                                        
                // On a parse failure, each handled tag gets an empty instance of its block, and a
                // manifest still moves the stream to its end.
                switch (bi.type)
                {
                    case BlockTag.GeneralInfo:
                        {
                            rec.MetaRec.GeneralBlock = new GeneralMetaBlock();
                            rec.User = rec.MetaRec.GeneralBlock.GeneralInfo.User;
                            rec.Location = rec.MetaRec.GeneralBlock.GeneralInfo.Location;
                            rec.JobDescription = rec.MetaRec.GeneralBlock.GeneralInfo.JobDescription;
                            rec.GenInfoNote = (rec.MetaRec.GeneralBlock.GeneralInfo.Note + rec.GenInfoNote).Trim();
                            break;
                        }
                    case BlockTag.EditBands:
                        {
                            rec.MetaRec.EditBandBlock = new EditBandMetaBlock();
                            break;
                        }
                    case BlockTag.Comments:
                        {
                            rec.MetaRec.MarkersBlock = new CommentMetaBlock();
                            break;
                        }
                    case BlockTag.ChartInfo:
                        {
                            rec.MetaRec.ChartBlock = new ChartMetaBlock();
                            break;
                        }
                    case BlockTag.SoundRecords:
                        {
                            rec.MetaRec.SoundRecordBlock = new SoundRecordMetaBlock();
                            break;
                        }
                    case BlockTag.Manifest:
                        {
                            fs.Position = fs.Length;
                            break;
                        }
                    default:
                        {
                            break;
                        }
                }
            }
        }


        /// <summary>
        /// With unique true, every existing manifest entry with this tag is removed first, so one
        /// entry for the tag remains. With false, duplicates are kept. The entry records the
        /// block's start offset and total length.
        /// </summary>
        public void AddManifestMetaBlock(Stream fs, SlmRecord dataRec, BlockInfo bi, bool unique = true)
        {
            SlmRecord rec = dataRec;
            MetaBlockInfo manifest_block = null;

            if(unique)
            {
                var list = rec.MetaRec.ManifestBlock.BlockList;
                do
                {
                    manifest_block = list.FirstOrDefault(x => x.BlockTag == bi.type);
                    if(manifest_block != null)
                    {
                        list.Remove(manifest_block);
                    }
                }while(manifest_block != null);
            }
            manifest_block = new MetaBlockInfo { 
                BlockTag = bi.type,
                Offset = bi.start,
                Length = bi.len
            };

            rec.MetaRec.ManifestBlock.BlockList.Add(manifest_block);
        }

        /// <summary>
        /// The test uses the model string only; the firmware version is not consulted.
        /// </summary>
        private void CorrectControlsForModel(SlmRecord dataRec, ref MeasControls_t controls)
        {
            SlmRecord rec = dataRec;

            // Getting by model, because there's nothing in
            // the binary that distinguishes LxT from LxT2
            if (rec.Model == "LxT1" || rec.Model == "LxT2" || rec.Model == "LxT SE" ||
                rec.Model == TaldeFen.GetModelFromMeterType(MeterType.LxT) || rec.Model == TaldeFen.GetModelFromMeterType(MeterType.LxT))
            {
                // LxT/LxT2 4.6.x and below.  The "LxT" types only had one mode for the fft accummulator
                // so we need to fake it.
                controls.SpectralLnMode.data = 0;
            }
        }
        /// <summary>
        /// Transducer units are remapped only for firmware from 4.6 up to, but not including,
        /// 4.9.5.
        /// </summary>
        private void CorrectSystemSettingsForVersionNumber(SlmRecord dataRec, ref SystemSettings_t settings)
        {
            if (!dataRec.FwVersion.VersionGreaterOrEqualTo("4.9.5") && dataRec.FwVersion.VersionGreaterOrEqualTo("4.6"))
            {
                var corrected = (XducerUnitsList)settings.XducerUnits.data;
                corrected = CorrectXducerUnits(corrected);
                settings.XducerUnits.data = (int)corrected;
            }
        }

        /// <summary>
        /// Corrects the fft transducer units for firmware versions from 4.6 up to 4.9.5
        /// </summary>
        /// <param name="dataRec"></param>
        /// <param name="preferences"></param>
        private void CorrectUserPreferencesForVersionNumber(SlmRecord dataRec, ref UserPreferences_t preferences)
        {
            if (!(dataRec.FwVersion).VersionGreaterOrEqualTo("4.9.5") && dataRec.FwVersion.VersionGreaterOrEqualTo("4.6"))
            {
                var corrected = (XducerUnitsList)preferences.FftUserXducerUnits.data;
                corrected = CorrectXducerUnits(corrected);
                preferences.FftUserXducerUnits.data = (int)corrected;
            }
        }

        /// <summary>
        /// We found some situations in the fft data where the xducer units were not "correct"
        /// as in: they did not appear to follow the expected order established in the 
        /// XducerUnitsList enum. This is corrected at load time.
        /// </summary>
        /// <returns></returns>
        private XducerUnitsList CorrectXducerUnits(XducerUnitsList corrected)
        {
            // Each input is mapped once: Acceleration_g becomes Acceleration_fts2, not
            // Acceleration_ins2, because the switch does not chain. Values not listed are returned
            // unchanged.
            switch ((int)corrected)
            {
                // Linear to U-Pa
                case (int)XducerUnitsList.Acceleration_g:
                    corrected = XducerUnitsList.Acceleration_fts2;
                    break;
                // Pa to Linear
                case (int)XducerUnitsList.Acceleration_fts2:
                    corrected = XducerUnitsList.Acceleration_ins2;
                    break;
                // P-Ref to U-Pascal-A
                case (int)XducerUnitsList.Acceleration_ins2:
                    corrected = XducerUnitsList.Acceleration_ms2;
                    break;
                // Pascal-A to Pa-A
                case (int)XducerUnitsList.Acceleration_ms2:
                    corrected = XducerUnitsList.Acceleration_cms2;
                    break;
                // Pa-A to P-Ref-A
                case (int)XducerUnitsList.Acceleration_cms2:
                    corrected = XducerUnitsList.Acceleration_mms2;
                    break;
                // Feet/Sec to Feet/Sec2
                case (int)XducerUnitsList.Velocity_ft_s:
                    corrected = XducerUnitsList.Velocity_in_s;
                    break;
                // Meters/Sec to Un-Count
                case (int)XducerUnitsList.Velocity_m_s:
                    corrected = XducerUnitsList.Velocity_cm_s;
                    break;
            }

            return corrected;
        }

        /// <summary>
        /// Builds a full slm2 from a reduced interval record. Times and flags are copied, the peak
        /// set goes under the peak weighting, the level set under the RMS weighting and detector,
        /// and bands under the measured bandwidths. Everything else keeps default values.
        /// </summary>
        private void ExpandSimple(SlmRecord dataRec, ref slm2 allData, SlmLevels_t lev, Level_t[] lev11, Level_t[] lev13)
        {
            SlmRecord rec = dataRec;

            DetectorTs_t timeSeries;
            Detector_t detector;
            Level_t levelt;

            // Band arrays are allocated when missing so the loops below can index them.
            allData.octave = allData.octave ?? new Detector_t[SlmConstants.FullOctaveBins];
            allData.third = allData.third ?? new Detector_t[SlmConstants.ThirdOctaveBins];

            allData.flags = lev.flags;
            allData.runtime = lev.runtime;
            allData.pausetime = lev.pausetime;
            allData.count = lev.count;
            allData.starttime = lev.starttime;
            allData.endtime = lev.endtime;

            // get detector times-series info
            var peakWeightId = rec.PeakWeighting;
            // An unknown peak weighting falls back to A, as in the overall readers.
            switch (peakWeightId)
            {
                case PeakWeightId.A:
                    allData.a.peak = lev.MHpeak;
                    break;
                case PeakWeightId.C:
                    allData.c.peak = lev.MHpeak;
                    break;
                case PeakWeightId.Z:
                    allData.z.peak = lev.MHpeak;
                    break;
                default:
                    allData.a.peak = lev.MHpeak;
                    break;
            }

            timeSeries = new DetectorTs_t();
            var rmsWeightId = rec.FrequencyWeighting;
            switch (rmsWeightId)
            {
                case RmsWeightId.A:
                    timeSeries = allData.a;
                    // The chosen weighting's detector set is copied out, filled and written back.
                    ExtractDetectorTs(dataRec, lev, ref timeSeries);
                    allData.a = timeSeries;
                    break;
                case RmsWeightId.C:
                    timeSeries = allData.c;
                    ExtractDetectorTs(dataRec, lev, ref timeSeries);
                    allData.c = timeSeries;
                    break;
                case RmsWeightId.Z:
                    timeSeries = allData.z;
                    ExtractDetectorTs(dataRec, lev, ref timeSeries);
                    allData.z = timeSeries;
                    break;
                default:
                    timeSeries = allData.a;
                    ExtractDetectorTs(dataRec, lev, ref timeSeries);
                    allData.a = timeSeries;
                    break;
            }

            detector = new Detector_t();
            levelt = new Level_t();
            // get fullOctave and third octave spectras
            if (rec.ObaBandWidth == ObaBandwidth.FullOctave || rec.ObaBandWidth == ObaBandwidth.Both)
            {
                // lev11[i] goes straight into octave[i]; CreateInterval later places these entries
                // on the third-octave grid.
                for (var i = 0; i < SlmConstants.FullOctaveBins; i++)
                {
                    levelt = lev11[i];
                    detector = allData.octave[i];
                    ExtractDetector(dataRec, levelt, ref detector);
                    allData.octave[i] = detector;
                }
            }

            if (rec.ObaBandWidth == ObaBandwidth.ThirdOctave || rec.ObaBandWidth == ObaBandwidth.Both)
            {
                for (var i = 0; i < SlmConstants.ThirdOctaveBins; i++)
                {
                    levelt = lev13[i];
                    detector = allData.third[i];
                    ExtractDetector(dataRec, levelt, ref detector);
                    allData.third[i] = detector;
                }
            }
        }

        /// <summary>
        /// One interval from its levels, read the way ProcessBlockOverall reads the overall levels.
        /// </summary>
        private IntervalInfo CreateInterval(SlmRecord rec, slm2 total)
        {
            var ii = new IntervalInfo();

            // Same selection as ProcessBlockOverall, written as conditional expressions: C or Z
            // when chosen, A otherwise; Impulse or Slow when chosen, Fast otherwise.
            DetectorTs_t weighted = rec.FrequencyWeighting == RmsWeightId.C ? total.c
                : rec.FrequencyWeighting == RmsWeightId.Z ? total.z : total.a;
            DetectorTs_t peakWeighted = rec.PeakWeighting == PeakWeightId.C ? total.c
                : rec.PeakWeighting == PeakWeightId.Z ? total.z : total.a;
            LevelTs_t mainLevel = rec.Detector == DetectorId.Impulse ? weighted.impulse
                : rec.Detector == DetectorId.Slow ? weighted.slow : weighted.fast;

            // Band spectra are filled only when the arrays exist and the bandwidth was measured.
            // The loops are also bounded by the array lengths.
            if (total.octave != null && (rec.ObaBandWidth == ObaBandwidth.FullOctave || rec.ObaBandWidth == ObaBandwidth.Both))
            {
                var spectra = ii.FullOctaveSpectra;
                for (int i = 1, resultsId = 0; i < SlmConstants.ThirdOctaveBins && resultsId < total.octave.Length; i += 3, resultsId++)
                {
                    LoadSpectraData(ref spectra, rec.Detector, i, total.octave[resultsId], rec.Integration);
                }
                ii.FullOctaveSpectra = spectra;
            }
            if (total.third != null && (rec.ObaBandWidth == ObaBandwidth.ThirdOctave || rec.ObaBandWidth == ObaBandwidth.Both))
            {
                var spectra = ii.ThirdOctaveSpectra;
                for (var i = 0; i < SlmConstants.ThirdOctaveBins && i < total.third.Length; i++)
                {
                    LoadSpectraData(ref spectra, rec.Detector, i, total.third[i], rec.Integration);
                }
                ii.ThirdOctaveSpectra = spectra;
                // NumOba is set only when third octave bands are loaded.
                ii.NumOba = SlmConstants.ThirdOctaveBins;
            }

            ii.StartTime = total.starttime;
            ii.EndTime = total.endtime;
            ii.RunTime = total.count / 10.0f;
            ii.PauseTime = total.pausetime;
            ii.Flags = total.flags;
            ii.Leq = (rec.Integration == IntegrationMethod.Linear ? weighted.linear.level : mainLevel.level).ToDecibels();
            ii.Min = mainLevel.min.ToDecibels();
            ii.Max = mainLevel.max.ToDecibels();
            ii.MaxTime = mainLevel.tmax;
            ii.MinTime = mainLevel.tmin;
            ii.Peak = peakWeighted.peak.max.ToDecibels();
            ii.PeakMaxTime = peakWeighted.peak.tmax;
            ii.SEA = peakWeighted.peak.level.ToDecibels();
            ii.LAeq = (rec.Integration == IntegrationMethod.Linear ? total.a.linear.level
                : rec.Detector == DetectorId.Impulse ? total.a.impulse.level
                : rec.Detector == DetectorId.Slow ? total.a.slow.level : total.a.fast.level).ToDecibels();
            ii.LCeq = (rec.Integration == IntegrationMethod.Linear ? total.c.linear.level
                : rec.Detector == DetectorId.Impulse ? total.c.impulse.level
                : rec.Detector == DetectorId.Slow ? total.c.slow.level : total.c.fast.level).ToDecibels();
            ii.LwIeq = weighted.impulse.level.ToDecibels();
            ii.Lweq = weighted.linear.level.ToDecibels();

            // SEL stays InvalidVal unless Leq is above InvalidVal and RunTime is positive. In that
            // case the decibel form of RunTime from SlmConvert.ToDecibels is added to Leq.
            ii.SEL = SlmConstants.InvalidVal;
            if ((ii.Leq > SlmConstants.InvalidVal) && (ii.RunTime > 0F))
            {
                ii.SEL = ii.Leq + SlmConvert.ToDecibels(ii.RunTime, true);
            }
            return ii;
        }

        private void ExtractDetectorTs(SlmRecord dataRec, SlmLevels_t lev, ref DetectorTs_t Dets)
        {
            SlmRecord rec = dataRec;

            // With linear integration, the reduced level gives max, min and their times to the
            // active detector, and the whole level becomes the linear total. Otherwise the whole
            // level is stored as the active detector's level.
            if (rec.Integration == IntegrationMethod.Linear)
            {
                switch (rec.Detector) // now use the activeDetector for the slm data
                {
                    case DetectorId.Impulse:
                    {                                                        // minimum levels are there but not meaningful in the impulse case
                        Dets.impulse.max = lev.MHslm.max;                    // maximum level in the measurement time
                        Dets.impulse.min = lev.MHslm.min;                    // minimum level
                        Dets.impulse.tmax = lev.MHslm.tmax;                    // maximum time
                        Dets.impulse.tmin = lev.MHslm.tmin;                    // minimum time
                        break;
                    }
                    case DetectorId.Fast:
                    {
                        Dets.fast.max = lev.MHslm.max;                    // maximum level in the measurement time
                        Dets.fast.min = lev.MHslm.min;                    // minimum level
                        Dets.fast.tmax = lev.MHslm.tmax;                    // maximum time
                        Dets.fast.tmin = lev.MHslm.tmin;                    // minimum time
                        break;
                    }
                    case DetectorId.Slow:
                    {
                        Dets.slow.max = lev.MHslm.max;                    // maximum level in the measurement time
                        Dets.slow.min = lev.MHslm.min;                    // minimum level
                        Dets.slow.tmax = lev.MHslm.tmax;                    // maximum time
                        Dets.slow.tmin = lev.MHslm.tmin;                    // minimum time
                        break;
                    }
                    default:
                    {
                        Dets.fast.max = lev.MHslm.max;                    // maximum level in the measurement time
                        Dets.fast.min = lev.MHslm.min;                    // minimum level
                        Dets.fast.tmax = lev.MHslm.tmax;                    // maximum time
                        Dets.fast.tmin = lev.MHslm.tmin;                    // minimum time
                        break;
                    }
                }

                Dets.linear = lev.MHslm;                                    // linear total is usual the primary results (no min/max here, except for the impulse)
            }
            else // accumulating this detectors results
            {
                switch (rec.Detector) // now use the activeDetector for the slm data
                {
                    case DetectorId.Impulse:
                        Dets.impulse = lev.MHslm;
                        break;

                    case DetectorId.Fast:
                        Dets.fast = lev.MHslm;
                        break;

                    case DetectorId.Slow:
                        Dets.slow = lev.MHslm;
                        break;

                    default:
                        Dets.fast = lev.MHslm;
                        break;
                }
            }
        }

        private void ExtractDetector(SlmRecord dataRec, Level_t lev, ref Detector_t Det)
        {
            SlmRecord rec = dataRec;

            // Same split as ExtractDetectorTs, applied to band levels and without times.
            if (rec.Integration == IntegrationMethod.Linear)
            {
                switch (rec.Detector) // now use the activeDetector for the slm data
                {
                    case DetectorId.Impulse:
                    {                                                                                        // minimum levels are there but not meaningful in the impulse case
                        Det.impulse.max = lev.max;                                                        // maximum level in the measurement time
                        Det.impulse.min = lev.min;                                                        // minimum level
                        break;
                    }
                    case DetectorId.Fast:
                    {
                        Det.fast.max = lev.max;                                                        // maximum level in the measurement time
                        Det.fast.min = lev.min;                                                        // minimum level
                        break;
                    }
                    case DetectorId.Slow:
                    {
                        Det.slow.max = lev.max;                                                        // maximum level in the measurement time
                        Det.slow.min = lev.min;                                                        // minimum level
                        break;
                    }
                    default:
                    {
                        Det.fast.max = lev.max;                                                        // maximum level in the measurement time
                        Det.fast.min = lev.min;                                                        // minimum level
                        break;
                    }
                }
                Det.linear = lev;                                                                                        // linear total is usual the primary results (no min/max here, except for the impulse)
            }
            else // accumulating this detectors results
            {
                switch (rec.Detector) // now use the activeDetector for the slm data
                {
                    case DetectorId.Impulse:
                        Det.impulse = lev;
                        break;

                    case DetectorId.Fast:
                        Det.fast = lev;
                        break;

                    case DetectorId.Slow:
                        Det.slow = lev;
                        break;

                    default:
                        Det.fast = lev;
                        break;
                }
            }
        }

        private void LoadSpectraData(ref SpectraInfo_t Spectra, DetectorId detector, int nDx, Detector_t Det,
                                     IntegrationMethod integration)
        {
            // Writes one index of the min, overall and max arrays. Min and max come from the
            // selected detector (Fast when unknown); overall comes from the linear total under
            // linear integration.
            Level_t lev1;
            switch (detector) //now use the activeDetector for the slm data
            {
                case DetectorId.Impulse:
                    lev1 = Det.impulse;
                    break;
                case DetectorId.Fast:
                    lev1 = Det.fast;
                    break;
                case DetectorId.Slow:
                    lev1 = Det.slow;
                    break;
                default:
                    lev1 = Det.fast;
                    break;
            }

            Level_t lev2 = (integration == IntegrationMethod.Linear) ? Det.linear : lev1;
            Spectra.minSpectra[nDx] = lev1.min.ToDecibels();
            Spectra.overallSpectra[nDx] = lev2.level.ToDecibels();
            Spectra.maxSpectra[nDx] = lev1.max.ToDecibels();
        }

        private int CalcNumSpectra(int spectra, int bandwidth)
        {
            var num_ll = 0;
            // Example: (1, 1) gives FullOctaveBins, (1, 2) or (1, 3) gives ThirdOctaveBins, and a
            // zero or negative argument gives 0.
            if (spectra > 0 && bandwidth > 0)
            {
                num_ll = bandwidth == 1 ? SlmConstants.FullOctaveBins : SlmConstants.ThirdOctaveBins;
            }
            return num_ll;
        }

        /// <summary>
        /// Seems like there's weirdness with the header file for some legacy files.
        /// Seems we copying back in the version from the manifest for these versions of files.
        /// </summary>
        /// <param name="ebBlock">The eb block.</param>
        /// <returns>IEditBandMetaBlock.</returns>
        private IEditBandMetaBlock FixKeysAndIDs(IEditBandMetaBlock ebBlock, ManifestMetaBlock manifestBlock)
        {
            int newKeyVal = 0;

            // The patch applies only when the manifest version is known, below 4.0.8, and the
            // block is not yet adjusted; a null version means no patch.
            var newEB = new EditBandMetaBlock();

            // patch old bugs
            var doPatch = (manifestBlock.Version != null && !manifestBlock.Version.VersionGreaterOrEqualTo(4, 0, 8) && !ebBlock.EndAdjusted);

            // fix ID and Key disconnect
            foreach (var val in ebBlock.EditBands)
            {
                // Keys are renumbered from 0 in enumeration order, and each band's Id is set to
                // its new key. Example: keys 5 and 9 become 0 and 1.
                val.Value.Id = newKeyVal;

                // if an eb region ends at history n, for legacy units, the last second needs to get included to go before the trigger (we include this in the records to end)
                if (doPatch)
                {
                    // Each band end moves one step later. Example: End 120 becomes 121.
                    val.Value.End = val.Value.End + 1;
                }

                newEB.EditBands.Add(newKeyVal++, val.Value);
            }

            // this is a patch but not with JSON, we are adding a variable for us that is missing from the legacy records
            if (doPatch)
            {
                // EndAdjusted marks the result, so a block already through this step is not
                // shifted again.
                newEB.EndAdjusted = true;
            }

            return newEB;
        }
    }

}
