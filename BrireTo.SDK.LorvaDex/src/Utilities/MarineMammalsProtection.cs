/*
 * Detects sound events in recorded audio and turns each one into level figures stored on the SLM
 * record. ProcessMarineMammalsSoundRecords reads the trigger and window settings and converts them
 * to sample counts and raw amplitude thresholds held in instance fields. It then feeds every audio
 * record to ProcessMarineMammalsSoundRecord, which streams calibrated, rectified samples through a
 * 15-second ring buffer and, after each detected peak, hands a window around that peak to
 * ProcessTheEvent for energy and duration figures. GetMethod decides whether this processing
 * applies to a record, and the single-event methods apply the same energy math to one snapshot
 * loaded into an array.
 */
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LDDialogServiceStd;
using BrireTo.SDK.LDDialogServiceStd.ViewModels;
using BrireTo.SDK.MimeMex.Properties;
using System;
using System.Collections.Generic;
using System.IO;
using LDMessageBoxResult = BrireTo.SDK.LDDialogServiceStd.LDMessageBoxResult;

namespace BrireTo.SDK.LorvaDex.Utilities;

public class MarineMammalsProtection
{
    /// <summary>
    /// May be null; every settings read then falls back to its SlmConstants default, and GetMethod
    /// never enables processing.
    /// </summary>
    private IPersistenceManager? _cache;
    private readonly IAudioStreamFactory? _factory;
    private readonly ILogFile? _log;
    /// <summary>
    /// These sample counts and thresholds are shared state. ProcessMarineMammalsSoundRecords or the
    /// public setters must fill them before ProcessMarineMammalsSoundRecord runs, because it reads
    /// them for the buffer size, the trigger tests and the event window.
    /// </summary>
    private int _samples15seconds;
    /// <summary>
    /// Amplitude, not power: a level L in dB becomes sqrt(10^(L/10)) = 10^(L/20), in the same units
    /// as the calibrated samples. For L = 120 this is 1,000,000, and the minus-40 dB threshold is
    /// 10,000.
    /// </summary>
    private double _rawEventTriggerLevel;
    private double _rawTriggerMinus40dB;
    private double _rawFishSELThreshold;
    private int _sampleRate;
    private int _prePeakSamples;
    private int _postPeakSamples;
    private readonly string _cr = Environment.NewLine ?? "";


    public MarineMammalsProtection(IPersistenceManager? options, IAudioStreamFactory? factory, ILogProvider logProvider)
    {
        _cache = options;
        _factory = factory;
        _log = logProvider.GetLog(LogType.MarineMammals);
    }

    /// <summary>
    /// Static, so it is shared by all instances; GetMethod refuses to enable processing while it is
    /// true.
    /// </summary>
    public static bool CancelProcessing { get; set; }

    public ProcessingType ProcessingMethod { get; set; }


    public double RawEventTriggerLevel
    {
        get => _rawEventTriggerLevel;
        set => _rawEventTriggerLevel = value;
    }

    public double RawTriggerMinus40dB
    {
        get => _rawTriggerMinus40dB;
        set => _rawTriggerMinus40dB = value;
    }

    public double RawFishSELThreshold
    {
        get => _rawFishSELThreshold;
        set => _rawFishSELThreshold = value;
    }

    public int Samples15seconds
    {
        get => _samples15seconds;
        set => _samples15seconds = value;
    }

    public int PrePeakSamples
    {
        get => _prePeakSamples;
        set => _prePeakSamples = value;
    }

    public int PostPeakSamples
    {
        get => _postPeakSamples;
        set => _postPeakSamples = value;
    }

    /// <summary>
    /// Does nothing unless method is ExtractEvents. Settings come from the Options section of the
    /// persistence manager, or from the SlmConstants defaults when there is no manager.
    /// </summary>
    public  void ProcessMarineMammalsSoundRecords(SlmRecord rec, ProcessingType method)
    {
        if (method == ProcessingType.ExtractEvents)
        {
            var triggerLevelResult = _cache?.Get<int>("Options", "MarineMammalsEventTriggerLevel", SlmConstants.MarineMammalsEventTriggerLevel);
            var eventTriggerLevel = triggerLevelResult.HasValue ? triggerLevelResult.Value : SlmConstants.MarineMammalsEventTriggerLevel;

            var prePeakTimeResult = _cache?.Get<int>("Options", "MarineMammalsPrePeakTime", SlmConstants.MarineMammalsPrePeakTime);
            var prePeakTime = prePeakTimeResult.HasValue ? prePeakTimeResult.Value : SlmConstants.MarineMammalsPrePeakTime;

            var postPeakTimeResult = _cache?.Get<int>("Options", "MarineMammalsPostPeakTime", SlmConstants.MarineMammalsPostPeakTime);
            var postPeakTime = postPeakTimeResult.HasValue ? postPeakTimeResult.Value : SlmConstants.MarineMammalsPostPeakTime;

            var audioRecNum = 1;

            // Existing summary and result lists are kept, so repeated calls add to earlier results
            // and counts.
            if (rec.MarineMammalsSummary == null)
            {
                rec.MarineMammalsSummary = new MarineMammalsSummaryData();
                rec.MarineMammalsSummary.Count = 0;
            }

            if (rec.MarineMammalsResults == null)
                rec.MarineMammalsResults = new List<MarineMammalsData>();

            var audioCalFactor = GetMeterAudioCalConstant(rec);

            // The first audio record's sample rate sets the buffer size and window sample counts
            // used for every record; with no audio the fields keep whatever values they had.
            // Example: 48000 Hz and a 100 ms pre-peak time give 15 × 48000 = 720000 buffer slots
            // and 4800 pre-peak samples.
            if (rec.SessionLog.AudioData.Count > 0)
            {
                var soundRecord = rec.SessionLog.AudioData[0];
                _samples15seconds = 15 * soundRecord.SampleRate;
                _sampleRate = soundRecord.SampleRate;
                _prePeakSamples = (int)((double)prePeakTime / 1000 * _sampleRate);
                _postPeakSamples = (int)((double)postPeakTime / 1000 * _sampleRate);
            }

            _rawEventTriggerLevel = Math.Sqrt(Math.Pow(10, eventTriggerLevel / 10.0));
            _rawTriggerMinus40dB = Math.Sqrt(Math.Pow(10, (eventTriggerLevel - 40) / 10.0));
            _rawFishSELThreshold = Math.Sqrt(Math.Pow(10, SlmConstants.FishSELThreshold / 10));

            // Records are numbered from 1 in list order, and that number is stored with each event
            // found in the record.
            foreach (var audioRec in rec.SessionLog.AudioData)
            {
                ProcessMarineMammalsSoundRecord(rec, audioRec, audioCalFactor, audioRecNum);
                audioRecNum++;
            }

            // The settings used are stored on the summary after processing, alongside the results
            // they produced.
            rec.MarineMammalsSummary.EventTriggerLevel = eventTriggerLevel;
            rec.MarineMammalsSummary.PrePeakTime = prePeakTime;
            rec.MarineMammalsSummary.PostPeakTime = postPeakTime;
        }
    }

    // This is the main marine mammals algorithm
    public void ProcessMarineMammalsSoundRecord(SlmRecord rec, SoundRecord soundRec, double audioCalFactor, int audioRecNum)
    {
        // Event detection is a small state machine over the sample stream. belowThreshold becomes
        // true once a sample reaches the trigger level, after which the largest sample and its
        // buffer slot are tracked. peaked becomes true once a sample drops below the trigger minus
        // 40 dB. posAfterPeak counts samples since the latest maximum, and once it exceeds the
        // post-peak count the event is emitted and all state is reset.
        var compressed = false;
        var doneReading = false;
        // Holds the last 15 seconds of calibrated samples, so a window reaching back before the
        // peak can still be read after detection.
        var circBuffer = new MMCircularBuffer<double>(_samples15seconds);
        var beginOfEventIndex = 0;
        var lastPushIndex = 0;
        var belowThreshold = false;
        var peaked = false;
        var peak = 0.0;

        var posAfterPeak = 0;

        // A missing factory or a failing stream yields null, and the record is then skipped
        // without adding events.
        var source = GetSourceFromAudioFile(soundRec, ref compressed);
        if (source is null)
            return;
        double newPoint = 0;

        var bytesPerSample = source.SampleSize;

        // Despite the name, this counts bytes taken from the stream length; each chunk decrements
        // it until it reaches zero.
        var totalSamples = (int)source.Length;

        var totalSamplesPushed = 0;

        while (!doneReading)
        {
            try
            {
                // Reads at most 320000 bytes per pass; for example, a 1,000,000-byte stream is
                // read as 320000, 320000, 320000 and 40000.
                var bufferSize = totalSamples < 320000 ? totalSamples : 320000;
                var data = new byte[bufferSize];
                source.Read(data, 0, bufferSize);

                totalSamples -= bufferSize;

                var totalNumSamples = data.Length / bytesPerSample;
                for (var i = 0; i < totalNumSamples; i++)
                {

                    // Compressed streams hold floats, which are scaled by 32768 into the 16-bit
                    // range; otherwise each sample is an Int16 in machine byte order.
                    if (compressed)
                        newPoint = 32768f * BitConverter.ToSingle(data, i * bytesPerSample);
                    else
                        newPoint = BitConverter.ToInt16(data, i * bytesPerSample);

                    // Rectified and calibrated, so the thresholds compare against magnitude
                    // regardless of sign.
                    newPoint = Math.Abs(newPoint) * audioCalFactor;

                    // An exception for one sample is logged, and the loop moves on to the next
                    // sample.
                    try
                    {
                        // Push the sample onto our circular buffer
                        circBuffer.Push(newPoint);
                        totalSamplesPushed++;

                        if (newPoint >= _rawEventTriggerLevel)
                            belowThreshold = true;

                        if (belowThreshold && !peaked)
                        {
                            // Only a new maximum before the 40 dB drop moves the remembered buffer
                            // slot, so the window is placed around that sample.
                            if (newPoint > peak)
                            {
                                peak = newPoint;
                                lastPushIndex = circBuffer.LastPushIndex();
                                posAfterPeak = 0;
                            }
                            else
                            {
                                posAfterPeak++;
                            }

                            if (newPoint < _rawTriggerMinus40dB)
                            {
                                peaked = true;
                            }
                        }
                        else if (peaked)
                        {
                            // After the drop, a larger sample raises the reported peak value but
                            // does not move the window.
                            if (newPoint > peak)
                                peak = newPoint;

                            posAfterPeak++;
                        }

                        if (posAfterPeak > _postPeakSamples)
                        {
                            // The window starts pre-peak samples before the peak, whether or not the
                            // level fell 40 dB; it wraps to the buffer end when that runs before index 0.
                            beginOfEventIndex = lastPushIndex - _prePeakSamples >= 0 ? lastPushIndex - _prePeakSamples : circBuffer.Length + (lastPushIndex - _prePeakSamples) - 1;
                            // The window covers the pre-peak samples, the peak and the post-peak
                            // samples: with 4800 and 24000 its length is 28801. A peak in slot 100
                            // of a 720000-slot buffer begins at 720000 + (100 − 4800) − 1 =
                            // 715299.
                            var lengthOfEvent = _prePeakSamples + _postPeakSamples + 1;

                            // totalSamplesPushed is the count so far in this record;
                            // ProcessTheEvent derives the event's time offset from it.
                            ProcessTheEvent(rec, circBuffer, beginOfEventIndex, soundRec.SampleRate, peak, _rawFishSELThreshold, totalSamplesPushed, lengthOfEvent, audioRecNum);

                            // Reset everything
                            peak = 0;
                            lastPushIndex = 0;
                            belowThreshold = false;
                            peaked = false;
                            beginOfEventIndex = 0;
                            posAfterPeak = 0;
                        }
                    }
                    catch (Exception ex)
                    {
                        _log.Error(ex, LogLevel.Error);
                    }
                }

                // Stops once the byte count reaches zero; a read or allocation failure in the
                // outer try also ends the loop after logging.
                doneReading = totalSamples <= 0;
            }
            catch (Exception ex)
            {
                _log.Error(ex, LogLevel.Error);
                doneReading = true;
            }
        }
    }

    /// <summary>
    /// Sets compressed from the stream only when one is obtained; otherwise the caller's value is
    /// left as it was.
    /// </summary>
    private IAudioStream? GetSourceFromAudioFile(SoundRecord soundRec, ref bool compressed)
    {
        IAudioStream? source = null;   

        if (_factory is not null)
        {
            try
            {
                source = _factory.GetStream(soundRec.DataStream);
                compressed = source.Compressed;
            }
            catch (Exception ex)
            {
                _log.Error(ex, LogLevel.Error);
            }
        }

        return source;
    }

    /// <summary>
    /// Pops len samples starting at beginIndex, builds their running sum of squares, and derives
    /// from it the event figures added to the record. Example: with dt × total energy = 10^12 the
    /// SEL is 120 dB; if the energy between the 5% and 95% points spans 0.01 s, the stored result
    /// is 120 − 10·log10(0.01) = 140.
    /// </summary>
    private static void ProcessTheEvent(SlmRecord rec, MMCircularBuffer<double> dataBuffer, int beginIndex, int sampleRate, double peak, double rawFishSELThreshold, int sampleCnt, int len, int recNum)
    {

        double sel = 0, SELfivePercent, SELninetyfivePercent, refEnergy = 0;

        var dt = 1.0 / sampleRate;

        var eventBuffer = new double[len];

        // Setting the pop index here ignores any prior pop position; the window is read straight
        // out of the ring and wraps at its end.
        dataBuffer.SetPopIndex(beginIndex);

        eventBuffer[0] = Math.Pow(dataBuffer.Pop(), 2);
        for (var j = 1; j < len; j++)
        {
            // eventBuffer[j] is the cumulative energy through sample j, so it never decreases,
            // which FindIndexOfPercentSEL relies on.
            eventBuffer[j] = Math.Pow(dataBuffer.Pop(), 2) + eventBuffer[j - 1];
        }

        // we need to store the sel for the entire event so that we can take a percentile of the entire event to find 5% and 95% of energy

        refEnergy = eventBuffer[eventBuffer.Length - 1];

        // find where the 5% and 95% of energy thresholds are in the event
        var SELerefEnergyPercent = refEnergy * .05;
        SELninetyfivePercent = refEnergy * .95;

        var lIndexfiveperc = FindIndexOfPercentSEL(SELerefEnergyPercent, eventBuffer, true);
        var lIndexninetyfiveperc = FindIndexOfPercentSEL(SELninetyfivePercent, eventBuffer, false);

        // 10·log10(peak²) equals 20·log10(peak): a peak of 1,000,000 gives 120 dB.
        peak = 10 * Math.Log10(peak * peak);
        sel = 10 * Math.Log10(dt * refEnergy);

        // Despite its name, this holds a duration in seconds: the time between the 5% and 95%
        // energy points, rounded to 4 decimal places.
        SELfivePercent = dt * lIndexninetyfiveperc - dt * lIndexfiveperc;
        SELfivePercent = System.Math.Round(SELfivePercent, 4);

        // Spreads the event energy over that duration; a zero duration makes the log negative
        // infinity, so the result becomes positive infinity.
        var result = sel - (10 * Math.Log10(SELfivePercent));

        // We have found a MM event, so add it to the summary data and the results list
        rec.MarineMammalsSummary.MammalSelSummation += SlmConvert.ToLinearSquared((float)sel);

        // Every event adds to the mammal sum; only events whose SEL is above the fish threshold
        // also add to the fish sum.
        if (sel > SlmConstants.FishSELThreshold)
        {
            rec.MarineMammalsSummary.FishSelSummation += SlmConvert.ToLinearSquared((float)sel);
        }

        // The time argument is (sampleCnt − len) × dt seconds from the start of the record: 96001
        // samples pushed with a 28801-sample window at 48000 Hz gives 1.4 s.
        var mmd = new MarineMammalsData(result, sel, peak, SELfivePercent, (sampleCnt - len) * dt, recNum);
        rec.MarineMammalsResults.Add(mmd);
        rec.MarineMammalsSummary.Count++;
    }

    /// <summary>
    /// Loads the whole stream, finds the sample of largest magnitude, and returns a calibrated
    /// slice from 0.1 s before it to 0.5 s after it, clipped to the data. peak receives the largest
    /// magnitude times calFactor. With no stream, the method returns a one-element array and a peak
    /// of 0.
    /// </summary>
    public double[] LoadSingleEventSoundRecIntoArray(SoundRecord soundRec, double calFactor, out double peak)
    {
        var compressed = false;

        var soundStreamSource = GetSourceFromAudioFile(soundRec, ref compressed);

        byte[]? data = null;

        if (soundStreamSource is not null)
        {
            data = new byte[soundStreamSource.Length];
            soundStreamSource.Read(data, 0, (int)soundStreamSource.Length);
        }
        else
        {
            peak = 0;
            return new double[1];
        }

        var newSamples = new double[data.Length / soundStreamSource.SampleSize];
        var maxIndex = 0;
        var peakVal = 0.0;

        for (var ii = 0; ii < data.Length / soundStreamSource.SampleSize; ii++)
        {
            if (compressed)
                newSamples[ii] = 32768f * BitConverter.ToSingle(data, ii * soundStreamSource.SampleSize);
            else
                newSamples[ii] = BitConverter.ToInt16(data, ii * soundStreamSource.SampleSize);

            try
            {
                if (Math.Abs(newSamples[ii]) > peakVal)
                {
                    peakVal = Math.Abs(newSamples[ii]);
                    maxIndex = ii;
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex, LogLevel.Error);
            }
        }

        var sampleRate = soundRec.SampleRate;
        var tenth = (int)(0.1 * sampleRate);
        var before = tenth;
        var after = 5 * tenth; // 0.1 second before the peak, 0.5 second after it

        // Example at 48000 Hz: tenth is 4800, so a maximum at sample 2000 starts the slice at 0
        // and ends it at 2000 + 24000 = 26000.
        var start = maxIndex - before > 0 ? maxIndex - before : 0; // Seek back 1/10 second from the peak of the array
        var finish = maxIndex + after <= newSamples.Length ? maxIndex + after : newSamples.Length; // Seek forward 1/2 second from the peak of the array

        var event5SecondRec = new double[finish - start + 1];
        var nSample = 0;
        for (var ii = start; ii < finish; ii++)
        {
            event5SecondRec[nSample++] = (newSamples[ii] * calFactor);
        }

        _log.Write(LogLevel.Info, $"    Buffer Length: {event5SecondRec.Length}", LogOutputType.LogFile);

        peak = peakVal * calFactor;

        return event5SecondRec;
    }

    /// <summary>
    /// Applies the ProcessTheEvent math to an already calibrated array without touching any record
    /// and without rounding the duration. The array must hold at least one sample, because vals[0]
    /// is read directly.
    /// </summary>
    public static (double result, double sel, double peak, double SELfivePercent) ProcessMarineMammalsSingleEventSoundRecords(double[] soundRecArray, double dt, double peak)
    {
        double sel = 0, SELfivePercent, SELninetyfivePercent, refEnergy = 0;
        var vals = new double[soundRecArray.Length];

        vals[0] = Math.Pow(soundRecArray[0], 2);
        for (var j = 1; j < vals.Length; j++)
        {
            vals[j] = Math.Pow(soundRecArray[j], 2) + vals[j - 1];
        }

        refEnergy = vals[vals.Length - 1];

        // find where the 5% and 95% of energy thresholds are in the event
        var SELerefEnergyPercent = refEnergy * .05;
        SELninetyfivePercent = refEnergy * .95;

        var lIndexfiveperc = FindIndexOfPercentSEL(SELerefEnergyPercent, vals, true);
        var lIndexninetyfiveperc = FindIndexOfPercentSEL(SELninetyfivePercent, vals, false);

        peak = 10 * Math.Log10(peak * peak);
        sel = 10 * Math.Log10(dt * refEnergy);
        SELfivePercent = dt * lIndexninetyfiveperc - dt * lIndexfiveperc;

        var result = sel - (10 * Math.Log10(SELfivePercent));

        return (result, sel, peak, SELfivePercent);
    }

    public ProcessingType GetMethod(ISlmRecord rec, bool quietly = false)
    {
        ProcessingMethod = ProcessingType.NotEnabled;
        var cr = Environment.NewLine;

        if (rec.Mode == InstrumentMode.Slm)
        {
            var enableMM = _cache?.Get<bool>("Options", "UnderwaterMammalProtection", false);
            if (enableMM == true)        // also implies that it's enabled
            {
                // This logic inverted so that we highlight at the false
                var purchasedELA = ((PurchasedOption)rec.PurOptions & PurchasedOption.Events) == PurchasedOption.Events;
                var userELARequest = ((PurchasedOption)rec.UserProperties.OptionsMask.data & PurchasedOption.Events) == PurchasedOption.Events;
                var enabledELA = true; // ELA is always on for MM
                var validFirmware = rec.FwVersion.VersionGreaterOrEqualTo(4, 6, 3, 202);

                // split this up because of MeasSnapShotEnable
                var snapShotEnabled = rec.MeasSnapShotEnable || rec.EnableExceedAudioSnapshot;

                if (validFirmware && purchasedELA && userELARequest && snapShotEnabled && !CancelProcessing)
                {
                    if (enabledELA)
                    {
                        ProcessingMethod = ProcessingType.ExtractEvents;
                    }
                    else if (rec.MeasSnapShotEnable)
                    {
                        // process using standard snapshot audio with transient flag
                        ProcessingMethod = ProcessingType.ExtractEvents;
                    }
                    else if (rec.EnableExceedAudioSnapshot)
                    {
                        // process single result from the single excursion above threshold audio snapshot
                        ProcessingMethod = ProcessingType.SingleStrikeEvents;
                    }
                }
                else
                {
                    // This next logic preassembles all of the error cases, but then filters them according the which ones need to show
                    // up in the dialog.   Consolidated all in one place.
                    var reasons = Resources.GIDS_marineMammalsNotAvailable ?? "";

                    // Each failed condition adds its own bullet; when only CancelProcessing
                    // blocked processing, the message holds just the header.
                    if (!validFirmware) reasons += cr + cr + "  • " + Resources.GIDS_marineMammalsFirmwareTooOld;
                    if (!purchasedELA || !userELARequest) reasons += cr + cr + "  • " + Resources.GIDS_marineMammalsMustHaveELAOption;
                    if (!snapShotEnabled) reasons += cr + cr + "  • " + Resources.GIDS_marineMammalsMustEnableSaveMeasSound;
                    if (!snapShotEnabled) reasons += cr + "      ◦ " + Resources.GIDS_marineMammalsSetSnapshotTime;
                    reasons += cr;

                    // When quietly is set, the same text goes to the log file instead of a dialog;
                    // the dialog call is not awaited.
                    if (!quietly)
                        DialogService.InvokeDialog<MessageDialogViewModel>(new MessageDialogViewModel {Button = LDMessageBoxButton.OK, Title = Resources.GIDS_marineMammalsInvalidFile ?? "", Message = reasons}).SafeFireAndForget();
                    else
                        _log.Write(LogLevel.Info, reasons, LogOutputType.LogFile);
                }
            }
        }

        return ProcessingMethod;
    }


    // Search through an array doing a binary seach locating 5% of 95% SELs
    public static int FindIndexOfPercentSEL(double target, double[] array, bool fivePercent)
    {
        // Bisects a non-decreasing cumulative array. The 5% search returns the index where the
        // running total first reaches target; the 95% search returns the last index whose value
        // does not exceed it. The loop stops once fewer than three entries remain between left and
        // right, and returns 0 if no match was seen by then. Example: in {1,2,3,4,5}, a target of
        // 0.25 narrows right to 1 and returns 0.
        var left = 0;
        var right = array.Length - 1;
        var mid = 0;
        var retVal = 0;

        while (right - left >= 2)
        {
            mid = (right - left) / 2 + left;

            if (fivePercent && target > array[mid - 1] && target <= array[mid])
            {
                retVal = mid;
                break;
            }

            if (fivePercent && target == array[mid - 1])
            {
                retVal = mid - 1;
                break;
            }

            if (!fivePercent && target >= array[mid - 1] && target < array[mid])
            {
                retVal = mid - 1;
                break;
            }

            if (!fivePercent && target == array[mid])
            {
                retVal = mid;
                break;
            }

            if (target < array[mid])
            {
                right = mid;
            }
            else
            {
                left = mid;
            }
        }
        return retVal;
    }

    /// <summary>
    /// Decodes the whole stream without calibration and writes the raw sample values through
    /// WriteBuffer; does nothing when no stream can be obtained.
    /// </summary>
    public void WriteAudioDataToFile(SoundRecord soundRec)
    {
        var compressed = false;

        var source = GetSourceFromAudioFile(soundRec, ref compressed);

        byte[] data = null;

        if (source != null)
        {
            data = new byte[source.Length];
            source.Read(data, 0, (int)source.Length);

            var newSamples = new double[data.Length / source.SampleSize];

            double peak = 0;

            for (var ii = 0; ii < data.Length / source.SampleSize; ii++)
            {
                if (compressed)
                    newSamples[ii] = 32768f * BitConverter.ToSingle(data, ii * source.SampleSize);
                else
                    newSamples[ii] = BitConverter.ToInt16(data, ii * source.SampleSize);

                try
                {
                    if (Math.Abs(newSamples[ii]) > peak)
                        peak = Math.Abs(newSamples[ii]);
                }
                catch (Exception ex)
                {
                    _log.Error(ex, LogLevel.Error);
                }
            }

            WriteBuffer(newSamples);
        }
    }

    /// <summary>
    /// Builds the amplitude scale applied to raw samples. It multiplies the root of a fixed
    /// constant by the root of the meter's voltage calibration, divides by 10^(offset/20) from the
    /// pre-calibration data (an offset of 20 dB divides by 10), then multiplies by the range and
    /// gain corrections and by 65536. Non-SLM records get 0, which zeroes every calibrated sample.
    /// </summary>
    public float GetMeterAudioCalConstant(ILDRecord rec)
    {
        const double microPascals = 1.4282500160334166E-07;
        var num = 0.0f;

        if (rec is not SlmRecord slmRec)
            return num;

        var obaRange = slmRec.MeasProperties.SRRange.data; // 0, 20Hz-20kHz; 1, 10Hz-10kHz
        var gain = slmRec.MeasProperties.SlmGain.data;     // 0, Low(16dB); 1, High(26dB)

        var calvalue = slmRec.GetPreCalData(true).CalibrationOffset;

        var Sc = Math.Sqrt(microPascals);
        var Vca = Math.Sqrt(slmRec.SysProperties.VoltageCalibration);
        var Ai = Math.Pow(10, calvalue / 20f);
        // The range and gain corrections apply only for range 0 and for high gain (1)
        // respectively; any other setting leaves a factor of 1.
        var Cob = obaRange == 0 ? Math.Sqrt(slmRec.SysProperties.ObaLowRangeCalibration * 0.000864423f) : 1; // +0 dB (0.000864423 sensitivity factor)
        var Cg = gain == 1 ? Math.Sqrt(slmRec.SysProperties.GainCalibration * 0.01f) : 1; // We only enable high gain postively since we know firmware is there

        num = (float)((Sc * Vca / Ai) * Cob * Cg) * 65536f;

        return num;
    }

    /// <summary>
    /// Writes one value per line to a fixed text file under the user's Documents folder, creating
    /// the folder first and overwriting any earlier file. Failures are logged, not thrown.
    /// </summary>
    public void WriteBuffer(double[] buffer)
    {
        try
        {
            var tag = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "PCB Lornetro", "Marine Mammals", "Wav.txt");

            Directory.CreateDirectory(Path.GetDirectoryName(tag));
            using (var stream = File.Create(tag))
            using (var file = new StreamWriter(stream))
            {
                for (var i = 0; i < buffer.Length; i++)
                {
                    file.WriteLine(buffer[i]);
                }

                stream.Flush();
            }
        }
        catch (Exception ex)
        {
            _log.Error(ex, LogLevel.Error);
        }
    }

    /// <summary>
    /// Fixed-size ring: Push writes at the next slot and wraps, overwriting the oldest value once
    /// the ring is full. Pop reads from a separately positioned index that starts at -1, so
    /// SetPopIndex must be called before popping, as ProcessTheEvent does.
    /// </summary>
    private class MMCircularBuffer<T>
    {
        private T[] buffer;
        private int nextPushIndex;

        private int nextPopIndex;

        public int Length { get; }

        public MMCircularBuffer(int length)
        {
            buffer = new T[length];
            nextPushIndex = 0;
            nextPopIndex = -1;

            Length = length;
        }

        public void Push(T o)
        {
            buffer[nextPushIndex] = o;
            nextPushIndex = (nextPushIndex + 1) % buffer.Length;

            if (nextPopIndex == nextPushIndex)
                nextPopIndex++; // This will "slough off" the bottom of the buffer
        }

        public T Pop()
        {
            var ret = default(T);       // if we don't have anything in the buffer, don't return a bogus value

            // When the pop index has caught up with the push index, default(T) is returned, but
            // the index still advances.
            if (nextPopIndex != nextPushIndex)
                ret = buffer[nextPopIndex];

            nextPopIndex = (nextPopIndex + 1) % buffer.Length;
            return ret;
        }

        public T PeekLastValuePushed()
        {
            var ret = default(T);

            var indexBookmark = nextPopIndex;

            nextPopIndex = nextPushIndex - 1 < 0 ? buffer.Length - 1 : nextPushIndex - 1;
            SetPopIndex(nextPushIndex - 1);

            if (nextPopIndex != nextPushIndex)
                ret = buffer[nextPopIndex];

            // Reset the bookmark location
            nextPopIndex = indexBookmark;

            return ret;
        }

        /// <summary>
        /// Returns the slot of the most recent push; right after the push index wraps to 0, this is
        /// -1.
        /// </summary>
        public int LastPushIndex()
        {
            return nextPushIndex - 1;
        }

        public void SetPopIndex(int index)
        {
            nextPopIndex = index % buffer.Length;
        }
    }
}
