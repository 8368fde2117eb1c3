/*
 * Turns a record's FFT spectra (the overall spectrum and each history entry) into lists of
 * detected tones, using the tonality standard chosen by rec.FftTonality. The public entry point
 * either reads tone lists already stored on the record or recomputes them. To recompute, each
 * spectrum's linear average levels are converted to decibels and passed to a native tonality
 * routine, and the returned tones are mapped into ToneInfo objects. Results are keyed by spectrum
 * id (0 for overall, then 1, 2 and so on for history) in a sorted dictionary, so the returned list
 * keeps that order. Each computed list is also written back onto its spectrum, and recomputation
 * errors are returned rather than thrown.
 */
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.Windows;

public class TonalityUtility
{
    /// <summary>
    /// Get the tones from analysis.
    /// </summary>
    public (Exception?, IList<IList<ToneInfo>>) GetTonalityData(SlmRecord rec, bool forceUpdate = false)
    {
        // This overload takes the seek delta and regression range from the record's own settings.
        float toneSeekDelta = rec.GetFftToneSeekDelta();
        float range = rec.GetFftRegressionRange();
        return GetTonalityData(rec, toneSeekDelta, range, forceUpdate);
    }

    /// <summary>
    /// Get the tones from analysis.
    /// </summary>
    public (Exception?, IList<IList<ToneInfo>>) GetTonalityData(SlmRecord rec, float toneSeekDelta,
        float range, bool forceUpdate = false)
    {
        Exception? err = null;
        Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.FFF") + " - " + "Getting Tonality");
        // Because the dictionary is sorted by id, Values yields the overall list first, then the
        // history lists in order.
        IDictionary<int, IList<ToneInfo>> result = new SortedDictionary<int, IList<ToneInfo>>();
        // A null record yields an empty list and a null error.
        if (rec != null)
        {
            // Only the overall spectrum's stored list is checked; when it is set, the history
            // lists are read as they are, without recomputation.
            if (rec.FftOverall.ToneInfo == null || forceUpdate)
            {
                var histCount = rec.FftHistory.Count;
                uint lineCount = (uint)(rec.GetFftNumLines()+1);
                try
                {
                    if (lineCount > 0)
                    {
                        if (rec.FftTonality == FftTonalityStandard.Tone1996_2)
                        {
                            this.GetTones1996_2(rec, toneSeekDelta,
                                range, result, histCount);
                        }
                        else
                        {
                            this.GetTones20065(rec, toneSeekDelta,
                                range, result, histCount);
                        }                       
                    }
                }
                catch (Exception ex)
                {
                    // Lists added before the exception stay in result, so the caller can receive a
                    // partial list together with the error.
                    err = ex;
                }
            }
            else
            {
                // Ids come from the running count: overall 0, then history entries 1, 2, and so
                // on. A history entry whose ToneInfo is null is added as null.
                result.Add(0, rec.FftOverall.ToneInfo);
                foreach (var fftToneInfo in rec.FftHistory.Select(h => h.ToneInfo))
                {
                    result.Add(result.Count, fftToneInfo);
                }
            }
        }

        Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.FFF") + " - " + "Got Tonality");

        return (err, result.Values.ToList());
    }

    private void GetTones1996_2(SlmRecord rec, float toneSeekDelta,
        float range, IDictionary<int, IList<ToneInfo>> result, int histCount)
    {
        // Only this standard initializes the native routine with the window correction, seek delta
        // and range before the per-spectrum calls.
        UnmanagedUtils.Tonality.Init1996_2(rec.GetFftWindowCorrection(),toneSeekDelta, range);
        FftToToneInfo(rec, rec.FftOverall, 0, result, true);
        for (int i = 0; i < histCount; i++)
        {
            FftToToneInfo(rec, rec.FftHistory[i], i + 1, result);
        }
    }
    
    /// <summary>
    /// toneSeekDelta and range are received here but not passed on.
    /// </summary>
    private void GetTones20065(SlmRecord rec, float toneSeekDelta,
        float range, IDictionary<int, IList<ToneInfo>> result, int histCount)
    {
        FftToToneInfo(rec, rec.FftOverall, 0, result, true);
        for (int i = 0; i < histCount; i++)
        {
            FftToToneInfo(rec, rec.FftHistory[i], i + 1, result);
        }
    }

    private unsafe void FftToToneInfo(SlmRecord rec, MeasureFft fft, int id,
        IDictionary<int, IList<ToneInfo>> result, bool isOverall = false)
    {
        // A null spectrum, empty levels, or more than MAX_FFT_LINES lines skips the spectrum, and
        // it gets no entry in result. The returned list is then shorter, and positions no longer
        // match ids.
        var numLines = fft?.Fft.stLevels.levelAvg?.Length ?? 0;
        if (numLines > 0 && numLines <= UnmanagedUtils.Tonality.MAX_FFT_LINES)
        {
            var arrayDb = new float[numLines];

            // Both arrays are pinned so that each linear level can be converted to decibels
            // through raw pointers.
            fixed (float* pLin = fft.Fft.stLevels.levelAvg)
            fixed (float* pDb = arrayDb)
            {
                for (int i = 0; i < numLines; i++)
                    pDb[i] = SlmConvert.ToDecibels(pLin[i]);
            }

            var fftHorizontalUnits = rec.UserProperties.FftHorizontalUnits.data;
            uint frequencySpan = (uint)rec.GetFftFrequencySpan();
            IList<ToneInfo> resultToneInfoList;
            if (rec.FftTonality == FftTonalityStandard.Tone1996_2)
            {
                var tones = UnmanagedUtils.Tonality.GetTonality1996_2(arrayDb, frequencySpan);
                resultToneInfoList = this.Tone1996ListToToneInfoList(tones, fftHorizontalUnits, isOverall);
            }
            else
            {
                var tones = UnmanagedUtils.Tonality.GetTonality20065Db(arrayDb, frequencySpan);
                resultToneInfoList = this.Tone20065ListToToneInfoList(tones, fftHorizontalUnits, isOverall);
            }

            fft.ToneInfo = resultToneInfoList;
            // The dictionary is locked around Add. Adding an id that is already present throws.
            lock (result)
            {
                result.Add(id, resultToneInfoList);
            }
        }
    }

    private IList<ToneInfo> Tone1996ListToToneInfoList(IList<UnmanagedUtils.Tone1996_2> tones, int fftHorizontalUnits, bool isOverall)
    {
        IList<ToneInfo> result = new List<ToneInfo>(tones.Count);
        // Any horizontal-units value above zero makes the frequency fields scale by 60.
        var cpm = fftHorizontalUnits > 0;
        // Select is lazy, so each tone is projected after the previous one was added. result.Count
        // therefore gives tones ToneNum values of 0, 1, 2 in order.
        foreach (var toneInfo in tones.Select(tone => this.Tone1996ToToneInfo(tone, result.Count, isOverall, cpm)))
        {
            result.Add(toneInfo);
        }

        return result;
    }

    private IList<ToneInfo> Tone20065ListToToneInfoList(IList<UnmanagedUtils.Tone20065> tones, int fftHorizontalUnits, bool isOverall)
    {
        IList<ToneInfo> result = new List<ToneInfo>(tones.Count);
        var cpm = fftHorizontalUnits > 0;
        foreach (var toneInfo in tones.Select(tone => this.Tone20065ToToneInfo(tone, result.Count, isOverall, cpm)))
        {
            result.Add(toneInfo);
        }

        return result;
    }

    private ToneInfo Tone1996ToToneInfo(UnmanagedUtils.Tone1996_2 tone, int count,
        bool isOverall, bool cpm = false)
    {
        // Only the frequency-axis values (frequency, critical bandwidth, regression line and
        // critical band bounds) are multiplied. For example, a 25 Hz tone becomes 1500. Level,
        // audibility, Bw3dB, BwEff, slope and intercept are copied unchanged.
        int cpmMultiplier = cpm ? 60: 1;
        return new ToneInfo
        {
            ToneNum = count,
            ToneFreq = tone.ToneFreq * cpmMultiplier,
            ToneLevel = tone.ToneLevel,
            MaskingNoise = tone.MaskingNoise,
            CriticalBw = tone.CriticalBw * cpmMultiplier,
            Audibility = tone.Audibility,
            Adjustment = tone.Adjustment,
            Bw3dB = tone.Bw3db,
            BwEff = tone.BwEff,
            Is3dBBwOk = tone.b3DbBwOk,
            IsEffBwOk = tone.bEffBwOk,
            IsRegLineValid = tone.bRegLineValid,
            RegLineStart = (float)(tone.RegLineStart * cpmMultiplier),
            RegLineEnd = (float)(tone.RegLineEnd * cpmMultiplier),
            Slope = tone.Slope,
            Intercept = tone.Intercept,
            ToneIndex = tone.ToneIndex,
            CritBandStart = (float)(tone.CritBandStart * cpmMultiplier),
            CritBandEnd = (float)(tone.CritBandEnd * cpmMultiplier),
            IsOverall = isOverall
        };
    }

    private ToneInfo Tone20065ToToneInfo(UnmanagedUtils.Tone20065 tone, int count,
        bool isOverall, bool cpm = false)
    {
        // CriticalBw is derived from the band bounds: a band from 90 to 110 gives 20, or 1200 when
        // the multiplier is 60. RegLineStart and RegLineEnd come from CbNoise and are not scaled.
        int cpmMultiplier = cpm ? 60: 1;
        return new ToneInfo
        {
            ToneNum = count,
            ToneFreq = tone.Frequency * cpmMultiplier,
            ToneLevel = tone.Level,
            Audibility = tone.Audibility,
            Uncertainty = tone.Uncertainty,
            MaskingNoise = tone.MaskingNoise,
            CriticalBw = (tone.CB.End - tone.CB.Start) * cpmMultiplier,
            CritBandStart = tone.CB.Start * cpmMultiplier,
            CritBandEnd = tone.CB.End * cpmMultiplier,
            RegLineStart = tone.CbNoise.Start,
            RegLineEnd = tone.CbNoise.End,
            Consolidated = tone.Consolidated,
            LevelCB = tone.LevelCB,
            IsOverall = isOverall
        };
    }
}
