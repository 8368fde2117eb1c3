/*
 * Describes how sound levels are binned for Ln statistics, from bins per dB and lower and upper dB
 * limits. The main constructor sets up ReactiveUI subscriptions before it assigns the base values,
 * so each assignment runs down a chain. BinsPerdB sets BinResolutiondB, the limits set SpandB,
 * span and density set NumStatBins, that sets NumLnStatBins, and that sets OverBin. The other
 * methods clamp levels to the range and count samples into an LnTable_t whose array size comes
 * from NumLnStatBins.
 */
#nullable enable

namespace BrireTo.SDK.LorvaDex.Core;

using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using ReactiveUI;
using System;
using System.Reactive.Linq;

public class LnStatConfig : ReactiveObject, ILnStatConfig
{
    private int _binsPerdB;
    private float _binResolutiondB;

    private float _lowerdB;
    private float _upperdB;
    private float _spandB;
    private int _numStatBins;
    private int _numLnStatBins;
    private int _underBin;
    private int _overBin;
    private float _minPercent;
    private float _maxPercent;

    private int _numSpectra;

    private LnStatConfig_t _lnStatConfig;

    public LnStatConfig() : this(SlmConstants.LnBinsPerdB, SlmConstants.LnLowerdB, SlmConstants.LnUpperdB)
    {

    }


    public LnStatConfig(ILDRecord record)
    {
        // Only certain meters have stat ln configs
        MeterType meterType = record.MeterType;

        switch (meterType)
        {
            case MeterType.M831C:
            case MeterType.M821SE:
                {
                    break;
                }
        }
    }

    /// <summary>
    /// Only numSpectra and the struct are kept as given. The derived bin values are recomputed from
    /// the three inputs rather than copied.
    /// </summary>
    public LnStatConfig(LnStatConfig_t lnConfig) : this(lnConfig.binsPerdB, lnConfig.lowerdB, lnConfig.upperdB)
    {
        _lnStatConfig = lnConfig;
        _numSpectra = lnConfig.numSpectra;
    }

    public LnStatConfig(int binsPerdB, float lowerdB, float upperdB)
    {
        // WhenAnyValue emits the current value on subscribing. The Where drops zero and negative
        // densities, so BinResolutiondB never becomes infinite.
        this.WhenAnyValue(x => x.BinsPerdB).Where(y => (y > 0)).Select(y => (1f / y)).Subscribe(z => this.BinResolutiondB = z);
        {
            // SpandB updates only for 0 <= LowerdB < UpperdB <= 200, so an invalid pair leaves the
            // previous span in place. LowerdB is assigned before UpperdB, so the span is computed
            // once both are known.
            this.WhenAnyValue(x => x.UpperdB, x => x.LowerdB).Where(y => (this.UpperdB > 0 && this.UpperdB > this.LowerdB && this.UpperdB <= 200f && this.LowerdB >= 0f && this.LowerdB < this.UpperdB))
                .Select(y => (this.UpperdB - this.LowerdB))
                .Subscribe(z => this.SpandB = z);
        }
        {
            // The product is truncated to int and capped at SlmConstants.NumStatBins. For example,
            // 2 bins per dB over 20 to 120 dB gives a span of 100 and 200 stat bins, if that is
            // below the cap.
            this.WhenAnyValue(x => x.BinsPerdB, x => x.SpandB)
                .Select(y => Math.Min((int)(this.SpandB * this.BinsPerdB), SlmConstants.NumStatBins))
                .Subscribe(z => this.NumStatBins = z);
        }
        {
            // Adds the under and over bins, so 200 stat bins give 202 Ln bins, again capped.
            // OverBin then becomes 201, the last index.
            this.WhenAnyValue(x => x.NumStatBins)
                .Select(y => Math.Min((this.NumStatBins + 2), SlmConstants.NumLnStatBins))
                .Subscribe(z => this.NumLnStatBins = z);
        }
        {
            this.WhenAnyValue(x => x.NumLnStatBins)
                .Select(y => (y - 1))
                .Subscribe(z => this.OverBin = z);
        }

        // These assignments must follow the subscriptions, or the derived properties would never
        // be computed.
        this.BinsPerdB = binsPerdB;
        this.LowerdB = lowerdB;
        this.UpperdB = upperdB;

        this.MinPercent = SlmConstants.LnMinPercent;
        this.MaxPercent = SlmConstants.LnMaxPercent;

        this.UnderBin = 0;
    }

    public int BinsPerdB
    {
        get { return _binsPerdB; }
        set { this.RaiseAndSetIfChanged(ref _binsPerdB, value); }
    }

    public float BinResolutiondB
    {
        get { return _binResolutiondB; }
        set { this.RaiseAndSetIfChanged(ref _binResolutiondB, value); }
    }

    public float LowerdB
    {
        get { return _lowerdB; }
        set { this.RaiseAndSetIfChanged(ref _lowerdB, value); }
    }

    public float UpperdB
    {
        get { return _upperdB; }
        set { this.RaiseAndSetIfChanged(ref _upperdB, value); }
    }

    public float SpandB
    {
        get { return _spandB; }
        set { this.RaiseAndSetIfChanged(ref _spandB, value); }
    }

    public int NumStatBins
    {
        get { return _numStatBins; }
        set { this.RaiseAndSetIfChanged(ref _numStatBins, value); }
    }

    public int NumLnStatBins
    {
        get { return _numLnStatBins; }
        set { this.RaiseAndSetIfChanged(ref _numLnStatBins, value); }
    }

    public int UnderBin
    {
        get { return _underBin; }
        set { this.RaiseAndSetIfChanged(ref _underBin, value); }
    }

    public int OverBin
    {
        get { return _overBin; }
        set { this.RaiseAndSetIfChanged(ref _overBin, value); }
    }

    public float MinPercent
    {
        get { return _minPercent; }
        set { this.RaiseAndSetIfChanged(ref _minPercent, value); }
    }

    public float MaxPercent
    {
        get { return _maxPercent; }
        set { this.RaiseAndSetIfChanged(ref _maxPercent, value); }
    }

    public int NumSpectra
    {
        get { return _numSpectra; }
        set { this.RaiseAndSetIfChanged(ref _numSpectra, value); }
    }

    // ILnStatConfig Implementation
    public float CalculateUpperdB(int numBins, bool hasOverUnder = true)
    {
        // over/under bin counts in num bins so add count if it exists, but subtract resolution from max
        return ((numBins - (hasOverUnder ? 2 : 0)) / (float)this.BinsPerdB) + this.LowerdB;
    }

    public (float lowerGraph, float upperGraph) GetRange()
    {
        return (this.LowerdB, this.UpperdB);
    }

    public string GetFormattedLevelWithinRange(float level)
    {
        // The bound checks run only for levels that are not below LowerdB, or that are at or below
        // SlmConstants.InvalidVal, so invalid markers skip the lower limit. With limits of 20 and
        // 140 dB, 15 gives <20, 150 gives >140 and 55.26 gives 55.3.
        if ((Math.Abs(SlmConstants.InvalidVal - level) < SlmConstants.FloatFudgeFactor) || (level < SlmConstants.InvalidVal) || !(level < this.LowerdB))
        {
            if (level >= this.UpperdB)
                return $">{this.UpperdB}";

            return $"{level:F1}";
        }
        return $"<{this.LowerdB}";
    }

    public (float level, bool lower, bool upper) GetLevelWithinRange(float level)
    {
        // Uses the same test as the formatter. The returned level is clamped to LowerdB or
        // UpperdB, and the two flags tell which side was hit.
        bool lower = ((Math.Abs(SlmConstants.InvalidVal - level) < SlmConstants.FloatFudgeFactor) || (level < SlmConstants.InvalidVal) || !(level < this.LowerdB)) ? false : true;
        bool upper = (level >= this.UpperdB) ? true : false;
        float newLevel = lower ? this.LowerdB : upper ? this.UpperdB : level;
        return (newLevel, lower, upper);
    }

    public (bool success, LnTable_t lnTable) UpdateLnTableBin(LnTable_t lnTable, int bin)
    {
        (bool success, LnTable_t data) response = (false, lnTable);
        if (lnTable.table != null)
        {
            // A bin is counted only if it lies between UnderBin and OverBin and inside the array.
            // Otherwise nothing changes and success is false, and a null table also gives false.
            response.success = ((bin >= UnderBin) && (bin <= OverBin) && (bin >= 0) && (bin < lnTable.table.Length));
            if (response.success)
            {
                // The sample count is raised on the returned value while the bin count is raised
                // in the array itself, so callers should keep the returned table.
                response.data.samples++;
                lnTable.table[bin]++;
            }
        }
        return response;
    }

    public LnTable_t ResetLnTable(LnTable_t lnTable)
    {
        LnTable_t newTable = lnTable;
        newTable.samples = 0;
        // A new zeroed array sized by the current NumLnStatBins, so the table follows any change
        // to the bin layout. Other fields of the input are kept.
        newTable.table = new int[this.NumLnStatBins];
        return newTable;
    }
}
