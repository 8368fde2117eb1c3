/*
 * Fills the modified SLM record's LCeq, LAeq, CminusA and its AnyData level block from a list of
 * time-history metrics, in one of two ways. Get831MandMs reads a fixed set of metrics, one per
 * weighting and detector (A, C and Z for slow, fast, impulse and peak). GetLxTMandMs reads the
 * generic Leq, Lmax, Lmin and Lpeak metrics and places each one only in the weighting and detector
 * slot chosen by SlmRec's RMS weight, peak weight, integration and detector settings. Both look
 * metrics up through FindMetricInList, write LDConstants.InvalidVal where a metric is absent, fill
 * a local copy of AnyData and store it back at the end. CalculateMetrics turns a start and end
 * time into time-history indexes and hands them to the index-based overload.
 */
using LDConstants = BrireTo.SDK.LorvaDex.Core.SlmConstants;
using System;
using System.Collections.Generic;
using System.Runtime.Versioning;
using CommunityToolkit.Mvvm.ComponentModel;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using SpreadsheetGear;
using SpreadsheetGear.Windows.Controls;

namespace BrireTo.SelmeVex.DrasaVex;

public partial class DrasaVex : ObservableObject, IDrasaVex, IDisposable
{
    #region _8_3_1_and_Ms

    /// <summary>
    /// Each metric is looked up on its own by its specific THOptionId, so a missing metric affects
    /// only its own field. A found metric supplies its Value as a float, and for max, min and peak
    /// fields also its Time. A missing one gives InvalidVal for the level and 0 for the time.
    /// </summary>
    private void Get831MandMs(List<TimeHistoryMetric> thMetricList)
    {
        var mindex = FindMetricInList(thMetricList, THOptionId.LeqC);
        // LCeq is set before LAeq, and both must be set before CminusA is derived from them below.
        ModifiedSlmRecord.LCeq = mindex >= 0 ? (float)thMetricList[mindex].Value : LDConstants.InvalidVal;

        mindex = FindMetricInList(thMetricList, THOptionId.LeqA);
        ModifiedSlmRecord.LAeq = mindex >= 0 ? (float)thMetricList[mindex].Value : LDConstants.InvalidVal;

        mindex = FindMetricInList(thMetricList, THOptionId.CMinusA);
        // CminusA is computed from the two levels set above, not read from the list. For example,
        // LCeq 85.0 and LAeq 80.0 give 5.0.
        ModifiedSlmRecord.CminusA = ModifiedSlmRecord.LCeq - ModifiedSlmRecord.LAeq;

        // The level block is read into a local, filled field by field, and assigned back to
        // ModifiedSlmRecord.AnyData at the end of the method. Edits to the local only reach the
        // record through that final assignment.
        var slm = ModifiedSlmRecord.AnyData;
        // The A and C linear levels mirror the LAeq and LCeq values just stored, including
        // InvalidVal when the metric was absent.
        slm.a.linear.level = ModifiedSlmRecord.LAeq;
        slm.c.linear.level = ModifiedSlmRecord.LCeq;

        mindex = FindMetricInList(thMetricList, THOptionId.LeqZ);
        slm.z.linear.level = mindex >= 0 ? (float)thMetricList[mindex].Value : LDConstants.InvalidVal;

        mindex = FindMetricInList(thMetricList, THOptionId.SlowLmaxA);
        slm.a.slow.max = mindex >= 0 ? (float)thMetricList[mindex].Value : LDConstants.InvalidVal;
        // Time is cast to int and then stored as uint. An absent metric stores 0 here rather than
        // an invalid marker.
        slm.a.slow.tmax = (uint)(mindex >= 0 ? (int)thMetricList[mindex].Time : 0);
        mindex = FindMetricInList(thMetricList, THOptionId.SlowLmaxC);
        slm.c.slow.max = mindex >= 0 ? (float)thMetricList[mindex].Value : LDConstants.InvalidVal;
        slm.c.slow.tmax = (uint)(mindex >= 0 ? (int)thMetricList[mindex].Time : 0);
        mindex = FindMetricInList(thMetricList, THOptionId.SlowLmaxZ);
        slm.z.slow.max = mindex >= 0 ? (float)thMetricList[mindex].Value : LDConstants.InvalidVal;
        slm.z.slow.tmax = (uint)(mindex >= 0 ? (int)thMetricList[mindex].Time : 0);

        // Fast maxima follow the same pattern as the slow block: one lookup per weighting, with
        // value and time taken from the same entry.
        mindex = FindMetricInList(thMetricList, THOptionId.FastLmaxA);
        slm.a.fast.max = mindex >= 0 ? (float)thMetricList[mindex].Value : LDConstants.InvalidVal;
        slm.a.fast.tmax = (uint)(mindex >= 0 ? (int)thMetricList[mindex].Time : 0);
        mindex = FindMetricInList(thMetricList, THOptionId.FastLmaxC);
        slm.c.fast.max = mindex >= 0 ? (float)thMetricList[mindex].Value : LDConstants.InvalidVal;
        slm.c.fast.tmax = (uint)(mindex >= 0 ? (int)thMetricList[mindex].Time : 0);
        mindex = FindMetricInList(thMetricList, THOptionId.FastLmaxZ);
        slm.z.fast.max = mindex >= 0 ? (float)thMetricList[mindex].Value : LDConstants.InvalidVal;
        slm.z.fast.tmax = (uint)(mindex >= 0 ? (int)thMetricList[mindex].Time : 0);

        // Impulse maxima for A, C and Z, each with its own THOptionId.
        mindex = FindMetricInList(thMetricList, THOptionId.ImpLmaxA);
        slm.a.impulse.max = mindex >= 0 ? (float)thMetricList[mindex].Value : LDConstants.InvalidVal;
        slm.a.impulse.tmax = (uint)(mindex >= 0 ? (int)thMetricList[mindex].Time : 0);
        mindex = FindMetricInList(thMetricList, THOptionId.ImpLmaxC);
        slm.c.impulse.max = mindex >= 0 ? (float)thMetricList[mindex].Value : LDConstants.InvalidVal;
        slm.c.impulse.tmax = (uint)(mindex >= 0 ? (int)thMetricList[mindex].Time : 0);
        mindex = FindMetricInList(thMetricList, THOptionId.ImpLmaxZ);
        slm.z.impulse.max = mindex >= 0 ? (float)thMetricList[mindex].Value : LDConstants.InvalidVal;
        slm.z.impulse.tmax = (uint)(mindex >= 0 ? (int)thMetricList[mindex].Time : 0);

        // Minima fill min and tmin, mirroring the max blocks above for each detector.
        mindex = FindMetricInList(thMetricList, THOptionId.SlowLminA);
        slm.a.slow.min = mindex >= 0 ? (float)thMetricList[mindex].Value : LDConstants.InvalidVal;
        slm.a.slow.tmin = (uint)(mindex >= 0 ? (int)thMetricList[mindex].Time : 0);
        mindex = FindMetricInList(thMetricList, THOptionId.SlowLminC);
        slm.c.slow.min = mindex >= 0 ? (float)thMetricList[mindex].Value : LDConstants.InvalidVal;
        slm.c.slow.tmin = (uint)(mindex >= 0 ? (int)thMetricList[mindex].Time : 0);
        mindex = FindMetricInList(thMetricList, THOptionId.SlowLminZ);
        slm.z.slow.min = mindex >= 0 ? (float)thMetricList[mindex].Value : LDConstants.InvalidVal;
        slm.z.slow.tmin = (uint)(mindex >= 0 ? (int)thMetricList[mindex].Time : 0);

        mindex = FindMetricInList(thMetricList, THOptionId.FastLminA);
        slm.a.fast.min = mindex >= 0 ? (float)thMetricList[mindex].Value : LDConstants.InvalidVal;
        slm.a.fast.tmin = (uint)(mindex >= 0 ? (int)thMetricList[mindex].Time : 0);
        mindex = FindMetricInList(thMetricList, THOptionId.FastLminC);
        slm.c.fast.min = mindex >= 0 ? (float)thMetricList[mindex].Value : LDConstants.InvalidVal;
        slm.c.fast.tmin = (uint)(mindex >= 0 ? (int)thMetricList[mindex].Time : 0);
        mindex = FindMetricInList(thMetricList, THOptionId.FastLminZ);
        slm.z.fast.min = mindex >= 0 ? (float)thMetricList[mindex].Value : LDConstants.InvalidVal;
        slm.z.fast.tmin = (uint)(mindex >= 0 ? (int)thMetricList[mindex].Time : 0);

        mindex = FindMetricInList(thMetricList, THOptionId.ImpLminA);
        slm.a.impulse.min = mindex >= 0 ? (float)thMetricList[mindex].Value : LDConstants.InvalidVal;
        slm.a.impulse.tmin = (uint)(mindex >= 0 ? (int)thMetricList[mindex].Time : 0);
        mindex = FindMetricInList(thMetricList, THOptionId.ImpLminC);
        slm.c.impulse.min = mindex >= 0 ? (float)thMetricList[mindex].Value : LDConstants.InvalidVal;
        slm.c.impulse.tmin = (uint)(mindex >= 0 ? (int)thMetricList[mindex].Time : 0);
        mindex = FindMetricInList(thMetricList, THOptionId.ImpLminZ);
        slm.z.impulse.min = mindex >= 0 ? (float)thMetricList[mindex].Value : LDConstants.InvalidVal;
        slm.z.impulse.tmin = (uint)(mindex >= 0 ? (int)thMetricList[mindex].Time : 0);

        // Peak entries fill only max and tmax. The peak slot has no minimum here.
        mindex = FindMetricInList(thMetricList, THOptionId.PeakA);
        slm.a.peak.max = mindex >= 0 ? (float)thMetricList[mindex].Value : LDConstants.InvalidVal;
        slm.a.peak.tmax = (uint)(mindex >= 0 ? (int)thMetricList[mindex].Time : 0);
        mindex = FindMetricInList(thMetricList, THOptionId.PeakC);
        slm.c.peak.max = mindex >= 0 ? (float)thMetricList[mindex].Value : LDConstants.InvalidVal;
        slm.c.peak.tmax = (uint)(mindex >= 0 ? (int)thMetricList[mindex].Time : 0);
        mindex = FindMetricInList(thMetricList, THOptionId.PeakZ);
        slm.z.peak.max = mindex >= 0 ? (float)thMetricList[mindex].Value : LDConstants.InvalidVal;
        slm.z.peak.tmax = (uint)(mindex >= 0 ? (int)thMetricList[mindex].Time : 0);

        // Stores the filled block back into the record. Without this line none of the slm field
        // writes above would reach ModifiedSlmRecord.
        ModifiedSlmRecord.AnyData = slm;
    }

    /// <summary>
    /// Handles a record that measured one RMS weighting and one detector. The generic metrics Leq,
    /// Lmax and Lmin go to the slot picked by rmsweightindex (0 is A, 1 is C, 2 is Z) and
    /// detectorindex (0 is impulse, 1 is fast, 2 is slow). Lpeak goes to the weighting picked by
    /// peakweightindex. Every other level slot ends up InvalidVal.
    /// </summary>
    private void GetLxTMandMs(List<TimeHistoryMetric> thMetricList)
    {
        var rmsweightindex = (int)SlmRec.RmsWeightIndex;
        var peakweightindex = (int)SlmRec.PeakWeightIndex;
        // With linear integration the detector index becomes -1. No detector branch below then
        // matches, so every slow, fast and impulse max and min stays InvalidVal.
        var detectorindex = SlmRec.Integration == IntegrationMethod.Linear ? -1 : (int)SlmRec.DetectorIndex;

        var mindex = 0;

        // Both levels start invalid, and at most one is then filled from SoundPresLeq.
        ModifiedSlmRecord.LCeq = LDConstants.InvalidVal;
        ModifiedSlmRecord.LAeq = LDConstants.InvalidVal;
        // An RMS weight of 1 routes the generic Leq into LCeq. LAeq then keeps the InvalidVal set
        // just above.
        if (rmsweightindex == 1)
        {
            mindex = FindMetricInList(thMetricList, THOptionId.Leq);
            ModifiedSlmRecord.LCeq = mindex >= 0 ? (float)thMetricList[mindex].Value : LDConstants.InvalidVal;
        }

        // An RMS weight of 0 routes the same Leq into LAeq instead. For weight 2 neither branch
        // runs, and both levels stay invalid.
        if (rmsweightindex == 0)
        {
            mindex = FindMetricInList(thMetricList, THOptionId.Leq);
            ModifiedSlmRecord.LAeq = mindex >= 0 ? (float)thMetricList[mindex].Value : LDConstants.InvalidVal;
        }

        // With only one level set, CminusA is taken from its own metric.
        mindex = FindMetricInList(thMetricList, THOptionId.CMinusA);
        ModifiedSlmRecord.CminusA = mindex >= 0 ? (float)thMetricList[mindex].Value : LDConstants.InvalidVal;
        // Wimplminusleq is read directly from the list. It does not depend on the weighting or
        // detector settings.
        mindex = FindMetricInList(thMetricList, THOptionId.Wimplminusleq);
        ModifiedSlmRecord.Wimplminusleq = mindex >= 0 ? (float)thMetricList[mindex].Value : LDConstants.InvalidVal;

        var slm = ModifiedSlmRecord.AnyData;
        // As in Get831MandMs, the A and C linear levels copy LAeq and LCeq, so at most one of them
        // is valid.
        slm.a.linear.level = ModifiedSlmRecord.LAeq;
        slm.c.linear.level = ModifiedSlmRecord.LCeq;

        // mindex is reset to -1 so that, unless the RMS weight is 2, the Z linear level becomes
        // InvalidVal. Without the reset, the index left over from the Wimplminusleq lookup would
        // be read as a Leq value.
        mindex = -1;
        if (rmsweightindex == 2)
            mindex = FindMetricInList(thMetricList, THOptionId.Leq);
        slm.z.linear.level = mindex >= 0 ? (float)thMetricList[mindex].Value : LDConstants.InvalidVal;

        // Each detector block first marks all three weightings invalid, then fills at most one.
        // Only the max is reset, so the tmax of a slot left invalid keeps whatever time AnyData
        // already held.
        slm.a.slow.max = LDConstants.InvalidVal;
        slm.c.slow.max = LDConstants.InvalidVal;
        slm.z.slow.max = LDConstants.InvalidVal;
        // Example: RMS weight 1 with detector 2 skips this branch and takes the next, so the Lmax
        // value and time go to c.slow while a.slow and z.slow stay invalid.
        if (rmsweightindex == 0 && detectorindex == 2)
        {
            mindex = FindMetricInList(thMetricList, THOptionId.Lmax);
            slm.a.slow.max = mindex >= 0 ? (float)thMetricList[mindex].Value : LDConstants.InvalidVal;
            slm.a.slow.tmax = (uint)(mindex >= 0 ? (int)thMetricList[mindex].Time : 0);
        }
        else if (rmsweightindex == 1 && detectorindex == 2)
        {
            mindex = FindMetricInList(thMetricList, THOptionId.Lmax);
            slm.c.slow.max = mindex >= 0 ? (float)thMetricList[mindex].Value : LDConstants.InvalidVal;
            slm.c.slow.tmax = (uint)(mindex >= 0 ? (int)thMetricList[mindex].Time : 0);
        }
        else if (rmsweightindex == 2 && detectorindex == 2)
        {
            mindex = FindMetricInList(thMetricList, THOptionId.Lmax);
            slm.z.slow.max = mindex >= 0 ? (float)thMetricList[mindex].Value : LDConstants.InvalidVal;
            slm.z.slow.tmax = (uint)(mindex >= 0 ? (int)thMetricList[mindex].Time : 0);
        }
        // Fast maxima take the Lmax metric only when detectorindex is 1, in the slot picked by the
        // RMS weight.
        slm.a.fast.max = LDConstants.InvalidVal;
        slm.c.fast.max = LDConstants.InvalidVal;
        slm.z.fast.max = LDConstants.InvalidVal;
        if (rmsweightindex == 0 && detectorindex == 1)
        {
            mindex = FindMetricInList(thMetricList, THOptionId.Lmax);
            slm.a.fast.max = mindex >= 0 ? (float)thMetricList[mindex].Value : LDConstants.InvalidVal;
            slm.a.fast.tmax = (uint)(mindex >= 0 ? (int)thMetricList[mindex].Time : 0);
        }
        else if (rmsweightindex == 1 && detectorindex == 1)
        {
            mindex = FindMetricInList(thMetricList, THOptionId.Lmax);
            slm.c.fast.max = mindex >= 0 ? (float)thMetricList[mindex].Value : LDConstants.InvalidVal;
            slm.c.fast.tmax = (uint)(mindex >= 0 ? (int)thMetricList[mindex].Time : 0);
        }
        else if (rmsweightindex == 2 && detectorindex == 1)
        {
            mindex = FindMetricInList(thMetricList, THOptionId.Lmax);
            slm.z.fast.max = mindex >= 0 ? (float)thMetricList[mindex].Value : LDConstants.InvalidVal;
            slm.z.fast.tmax = (uint)(mindex >= 0 ? (int)thMetricList[mindex].Time : 0);
        }

        // Impulse maxima take Lmax only when detectorindex is 0.
        slm.a.impulse.max = LDConstants.InvalidVal;
        slm.c.impulse.max = LDConstants.InvalidVal;
        slm.z.impulse.max = LDConstants.InvalidVal;
        if (rmsweightindex == 0 && detectorindex == 0)
        {
            mindex = FindMetricInList(thMetricList, THOptionId.Lmax);
            slm.a.impulse.max = mindex >= 0 ? (float)thMetricList[mindex].Value : LDConstants.InvalidVal;
            slm.a.impulse.tmax = (uint)(mindex >= 0 ? (int)thMetricList[mindex].Time : 0);
        }
        else if (rmsweightindex == 1 && detectorindex == 0)
        {
            mindex = FindMetricInList(thMetricList, THOptionId.Lmax);
            slm.c.impulse.max = mindex >= 0 ? (float)thMetricList[mindex].Value : LDConstants.InvalidVal;
            slm.c.impulse.tmax = (uint)(mindex >= 0 ? (int)thMetricList[mindex].Time : 0);
        }
        else if (rmsweightindex == 2 && detectorindex == 0)
        {
            mindex = FindMetricInList(thMetricList, THOptionId.Lmax);
            slm.z.impulse.max = mindex >= 0 ? (float)thMetricList[mindex].Value : LDConstants.InvalidVal;
            slm.z.impulse.tmax = (uint)(mindex >= 0 ? (int)thMetricList[mindex].Time : 0);
        }


        // Minima repeat the max logic with the Lmin metric, resetting the three min values and
        // filling at most one slot per detector.
        slm.a.slow.min = LDConstants.InvalidVal;
        slm.c.slow.min = LDConstants.InvalidVal;
        slm.z.slow.min = LDConstants.InvalidVal;
        if (rmsweightindex == 0 && detectorindex == 2)
        {
            mindex = FindMetricInList(thMetricList, THOptionId.Lmin);
            slm.a.slow.min = mindex >= 0 ? (float)thMetricList[mindex].Value : LDConstants.InvalidVal;
            slm.a.slow.tmin = (uint)(mindex >= 0 ? (int)thMetricList[mindex].Time : 0);
        }
        else if (rmsweightindex == 1 && detectorindex == 2)
        {
            mindex = FindMetricInList(thMetricList, THOptionId.Lmin);
            slm.c.slow.min = mindex >= 0 ? (float)thMetricList[mindex].Value : LDConstants.InvalidVal;
            slm.c.slow.tmin = (uint)(mindex >= 0 ? (int)thMetricList[mindex].Time : 0);
        }
        else if (rmsweightindex == 2 && detectorindex == 2)
        {
            mindex = FindMetricInList(thMetricList, THOptionId.Lmin);
            slm.z.slow.min = mindex >= 0 ? (float)thMetricList[mindex].Value : LDConstants.InvalidVal;
            slm.z.slow.tmin = (uint)(mindex >= 0 ? (int)thMetricList[mindex].Time : 0);
        }

        // Fast minima take Lmin when detectorindex is 1.
        slm.a.fast.min = LDConstants.InvalidVal;
        slm.c.fast.min = LDConstants.InvalidVal;
        slm.z.fast.min = LDConstants.InvalidVal;
        if (rmsweightindex == 0 && detectorindex == 1)
        {
            mindex = FindMetricInList(thMetricList, THOptionId.Lmin);
            slm.a.fast.min = mindex >= 0 ? (float)thMetricList[mindex].Value : LDConstants.InvalidVal;
            slm.a.fast.tmin = (uint)(mindex >= 0 ? (int)thMetricList[mindex].Time : 0);
        }

        else if (rmsweightindex == 1 && detectorindex == 1)
        {
            mindex = FindMetricInList(thMetricList, THOptionId.Lmin);
            slm.c.fast.min = mindex >= 0 ? (float)thMetricList[mindex].Value : LDConstants.InvalidVal;
            slm.c.fast.tmin = (uint)(mindex >= 0 ? (int)thMetricList[mindex].Time : 0);
        }

        else if (rmsweightindex == 2 && detectorindex == 1)
        {
            mindex = FindMetricInList(thMetricList, THOptionId.Lmin);
            slm.z.fast.min = mindex >= 0 ? (float)thMetricList[mindex].Value : LDConstants.InvalidVal;
            slm.z.fast.tmin = (uint)(mindex >= 0 ? (int)thMetricList[mindex].Time : 0);
        }

        // Impulse minima take Lmin when detectorindex is 0.
        slm.a.impulse.min = LDConstants.InvalidVal;
        slm.c.impulse.min = LDConstants.InvalidVal;
        slm.z.impulse.min = LDConstants.InvalidVal;
        if (rmsweightindex == 0 && detectorindex == 0)
        {
            mindex = FindMetricInList(thMetricList, THOptionId.Lmin);
            slm.a.impulse.min = mindex >= 0 ? (float)thMetricList[mindex].Value : LDConstants.InvalidVal;
            slm.a.impulse.tmin = (uint)(mindex >= 0 ? (int)thMetricList[mindex].Time : 0);
        }

        else if (rmsweightindex == 1 && detectorindex == 0)
        {
            mindex = FindMetricInList(thMetricList, THOptionId.Lmin);
            slm.c.impulse.min = mindex >= 0 ? (float)thMetricList[mindex].Value : LDConstants.InvalidVal;
            slm.c.impulse.tmin = (uint)(mindex >= 0 ? (int)thMetricList[mindex].Time : 0);
        }

        else if (rmsweightindex == 2 && detectorindex == 0)
        {
            mindex = FindMetricInList(thMetricList, THOptionId.Lmin);
            slm.z.impulse.min = mindex >= 0 ? (float)thMetricList[mindex].Value : LDConstants.InvalidVal;
            slm.z.impulse.tmin = (uint)(mindex >= 0 ? (int)thMetricList[mindex].Time : 0);
        }

        // Peak slots are reset, then filled from Lpeak by the peak weight alone. Detector and
        // integration settings play no part here.
        slm.a.peak.max = LDConstants.InvalidVal;
        slm.c.peak.max = LDConstants.InvalidVal;
        slm.z.peak.max = LDConstants.InvalidVal;
        // The peak weight is independent of the RMS weight. For example, RMS weight 0 with peak
        // weight 1 gives A-weighted levels but a C peak. A peak weight outside 0 to 2 leaves all
        // three peaks invalid.
        if (peakweightindex == 0)
        {
            mindex = FindMetricInList(thMetricList, THOptionId.Lpeak);
            slm.a.peak.max = mindex >= 0 ? (float)thMetricList[mindex].Value : LDConstants.InvalidVal;
            slm.a.peak.tmax = (uint)(mindex >= 0 ? (int)thMetricList[mindex].Time : 0);
        }

        else if (peakweightindex == 1)
        {
            mindex = FindMetricInList(thMetricList, THOptionId.Lpeak);
            slm.c.peak.max = mindex >= 0 ? (float)thMetricList[mindex].Value : LDConstants.InvalidVal;
            slm.c.peak.tmax = (uint)(mindex >= 0 ? (int)thMetricList[mindex].Time : 0);
        }

        else if (peakweightindex == 2)
        {
            mindex = FindMetricInList(thMetricList, THOptionId.Lpeak);
            slm.z.peak.max = mindex >= 0 ? (float)thMetricList[mindex].Value : LDConstants.InvalidVal;
            slm.z.peak.tmax = (uint)(mindex >= 0 ? (int)thMetricList[mindex].Time : 0);
        }

        // Writes the local level block back to the record, as at the end of Get831MandMs.
        ModifiedSlmRecord.AnyData = slm;
    }

    #endregion

    #region Utility Support

    /// <summary>
    /// Scans the list from the start and returns the index of the first entry whose Id equals
    /// label. With duplicate ids, later entries are never seen. An empty list or no match returns
    /// -99. Callers test the result with &gt;= 0 before indexing, so any negative sentinel would
    /// work with them.
    /// </summary>
    private int FindMetricInList(List<TimeHistoryMetric> metricList, THOptionId label)
    {
        var result = -99;
        for (var i = 0; i < metricList.Count; i++)
        {
            if (metricList[i].Id != label) continue;

            result = i;
            break;
        }

        return result;
    }

    #endregion
    
    #region Calculate Metrics
    
    /// <summary>
    /// Converts the start and end times to time-history indexes with rec.FindIndexOfTimeHistEntry,
    /// then delegates to the overload that takes indexes. That overload supplies the returned
    /// value. The shortMod and ignoreEditBands flags pass through unchanged, and ignoreEditBands
    /// defaults to false.
    /// </summary>
    public float CalculateMetrics(SlmRecord rec, List<TimeHistoryMetric> thMetricList, bool shortMod, long startTime,
        long endTime,
        bool ignoreEditBands = false)
    {
        // Both lookups use the same record, so the two indexes refer to the same time-history
        // sequence that the delegated overload will read.
        var sIndex = rec.FindIndexOfTimeHistEntry(startTime);
        var eIndex = rec.FindIndexOfTimeHistEntry(endTime);
        return CalculateMetrics(rec, thMetricList, shortMod, sIndex, eIndex, ignoreEditBands);
    }
    
    #endregion
}
