/*
 * Turns a list of time-history metrics into the summary levels held in ModifiedSlmRecord, and can
 * first recompute those metrics over the time-history records with edit bands applied.
 * CalculateMetrics walks the records once, in time order. It adds each band's level offset, drops
 * deleted or unusable records, and runs every metric through its IterFunc and EndFunc, leaving the
 * result in each metric's Value and Time. Get831MandMs and GetLxTMandMs read metrics by id through
 * FindMetricInList. Get831MandMs fills every weighting and detector slot from its own id, while
 * GetLxTMandMs routes a few generic ids into the one slot chosen by SlmRecord's weighting and
 * detector settings. A metric that is not found yields LDConstants.InvalidVal and a time of 0.
 */
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.MetaData;
using BrireTo.SDK.LorvaDex.Utility;
using BrireTo.SelmeVex.LDAudioPlayer.Merge;
using BrireTo.SelmeVex.GalviLia.CIS_Step_Chart;
using BrireTo.SelmeVex.GalviLia.LSG;
using BrireTo.SelmeVex.GalviLia.LTOB;
using BrireTo.SelmeVex.GalviLia.MOSA;
using BrireTo.SelmeVex.GalviLia.ViewModels;
using BrireTo.SelmeVex.LDDialogService;
using BrireTo.SelmeVex.LDDialogService.ViewModels;
using BrireTo.SelmeVex.DrasaVex.Interfaces;
using BrireTo.SelmeVex.LDStrings;
using GalaSoft.MvvmLight;
using Newtonsoft.Json;
using SpreadsheetGear;
using SpreadsheetGear.Advanced.Cells;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace BrireTo.SelmeVex.DrasaVex.ViewModels
{
    public partial class DrasaVexViewModel : ObservableObject, IDrasaVex, IDisposable
    {
        /// <summary>
        /// Fills ModifiedSlmRecord from a metric list that has a separate id for each weighting (A,
        /// C, Z) and detector (slow, fast, impulse, peak) combination, so all slots can be filled
        /// in one pass.
        /// </summary>
        private void Get831MandMs( List<TimeHistoryMetric> thMetricList)
        {
            // Each value line assigns metricIdx inside its lookup, and the time line after it
            // reads that same index, so a value line and its time line must stay together and in
            // this order.
            int metricIdx = 0;
            // A lookup returns a negative index when the id is absent, and the level then becomes
            // InvalidVal instead of indexing the list.
            ModifiedSlmRecord.LCeq = (metricIdx = FindMetricInList(thMetricList, THOptionId.lceq)) >= 0 ? (float) thMetricList[metricIdx].Value : LDConstants.InvalidVal;
            ModifiedSlmRecord.LAeq = (metricIdx = FindMetricInList(thMetricList, THOptionId.laeq)) >= 0 ? (float) thMetricList[metricIdx].Value : LDConstants.InvalidVal;
            metricIdx = FindMetricInList(thMetricList, THOptionId.cminusa);
            // The difference comes from the two Leq values just stored, e.g. LCeq 85.0 and LAeq
            // 78.5 give 6.5; if either was not found, InvalidVal is one of the operands.
            ModifiedSlmRecord.CminusA = ModifiedSlmRecord.LCeq - ModifiedSlmRecord.LAeq;

            // The record is edited through this local and written back to AnyData at the end of
            // the method; fields are grouped by weighting (a, c, z) and then by detector.
            slm2 rec = ModifiedSlmRecord.AnyData;
            
            // The A and C linear slots mirror the Leq values above; the Z slot has no
            // ModifiedSlmRecord counterpart and is read directly.
            rec.a.linear.level = ModifiedSlmRecord.LAeq;
            rec.c.linear.level = ModifiedSlmRecord.LCeq;
            rec.z.linear.level = (metricIdx = FindMetricInList(thMetricList, THOptionId.lzeq)) >= 0 ? (float) thMetricList[metricIdx].Value : LDConstants.InvalidVal;
            rec.a.slow.max = (metricIdx = FindMetricInList(thMetricList, THOptionId.smaxA)) >= 0 ? (float) thMetricList[metricIdx].Value : LDConstants.InvalidVal;
            // Worked case: if smaxA sits at index 4 with Value 82.3 and Time 1200, a.slow.max
            // becomes 82.3 and a.slow.tmax becomes 1200; if it is absent, the max is InvalidVal
            // and the time is 0.
            rec.a.slow.tmax = (uint) ((metricIdx >= 0) ? (uint) thMetricList[metricIdx].Time : 0);
            rec.c.slow.max = (metricIdx = FindMetricInList(thMetricList, THOptionId.smaxC)) >= 0 ? (float) thMetricList[metricIdx].Value : LDConstants.InvalidVal;
            rec.c.slow.tmax = (uint) ((metricIdx >= 0) ? (uint) thMetricList[metricIdx].Time : 0);
            rec.z.slow.max = (metricIdx = FindMetricInList(thMetricList, THOptionId.lzslowmax)) >= 0 ? (float) thMetricList[metricIdx].Value : LDConstants.InvalidVal;
            rec.z.slow.tmax = (uint) ((metricIdx >= 0) ? (uint) thMetricList[metricIdx].Time : 0);
            rec.a.fast.max = (metricIdx = FindMetricInList(thMetricList, THOptionId.fmaxA)) >= 0 ? (float) thMetricList[metricIdx].Value : LDConstants.InvalidVal;
            rec.a.fast.tmax = (uint) ((metricIdx >= 0) ? (uint) thMetricList[metricIdx].Time : 0);
            rec.c.fast.max = (metricIdx = FindMetricInList(thMetricList, THOptionId.fmaxC)) >= 0 ? (float) thMetricList[metricIdx].Value : LDConstants.InvalidVal;
            rec.c.fast.tmax = (uint) ((metricIdx >= 0) ? (uint) thMetricList[metricIdx].Time : 0);
            rec.z.fast.max = (metricIdx = FindMetricInList(thMetricList, THOptionId.lzfastmax)) >= 0 ? (float) thMetricList[metricIdx].Value : LDConstants.InvalidVal;
            rec.z.fast.tmax = (uint) ((metricIdx >= 0) ? (uint) thMetricList[metricIdx].Time : 0);
            rec.a.impulse.max = (metricIdx = FindMetricInList(thMetricList, THOptionId.imaxA)) >= 0 ? (float) thMetricList[metricIdx].Value : LDConstants.InvalidVal;
            rec.a.impulse.tmax = (uint) ((metricIdx >= 0) ? (uint) thMetricList[metricIdx].Time : 0);
            rec.c.impulse.max = (metricIdx = FindMetricInList(thMetricList, THOptionId.imaxC)) >= 0 ? (float) thMetricList[metricIdx].Value : LDConstants.InvalidVal;
            rec.c.impulse.tmax = (uint) ((metricIdx >= 0) ? (uint) thMetricList[metricIdx].Time : 0);
            rec.z.impulse.max = (metricIdx = FindMetricInList(thMetricList, THOptionId.lzimax)) >= 0 ? (float) thMetricList[metricIdx].Value : LDConstants.InvalidVal;
            rec.z.impulse.tmax = (uint) ((metricIdx >= 0) ? (uint) thMetricList[metricIdx].Time : 0);
            // Minimums follow the same pairing as the maximums, storing each time in the tmin
            // field.
            rec.a.slow.min = (metricIdx = FindMetricInList(thMetricList, THOptionId.sminA)) >= 0 ? (float) thMetricList[metricIdx].Value : LDConstants.InvalidVal;
            rec.a.slow.tmin = (uint) ((metricIdx >= 0) ? (uint) thMetricList[metricIdx].Time : 0);
            rec.c.slow.min = (metricIdx = FindMetricInList(thMetricList, THOptionId.sminC)) >= 0 ? (float) thMetricList[metricIdx].Value : LDConstants.InvalidVal;
            rec.c.slow.tmin = (uint) ((metricIdx >= 0) ? (uint) thMetricList[metricIdx].Time : 0);
            rec.z.slow.min = (metricIdx = FindMetricInList(thMetricList, THOptionId.lzslowmin)) >= 0 ? (float) thMetricList[metricIdx].Value : LDConstants.InvalidVal;
            rec.z.slow.tmin = (uint) ((metricIdx >= 0) ? (uint) thMetricList[metricIdx].Time : 0);
            rec.a.fast.min = (metricIdx = FindMetricInList(thMetricList, THOptionId.fminA)) >= 0 ? (float) thMetricList[metricIdx].Value : LDConstants.InvalidVal;
            rec.a.fast.tmin = (uint) ((metricIdx >= 0) ? (uint) thMetricList[metricIdx].Time : 0);
            rec.c.fast.min = (metricIdx = FindMetricInList(thMetricList, THOptionId.fminC)) >= 0 ? (float) thMetricList[metricIdx].Value : LDConstants.InvalidVal;
            rec.c.fast.tmin = (uint) ((metricIdx >= 0) ? (uint) thMetricList[metricIdx].Time : 0);
            rec.z.fast.min = (metricIdx = FindMetricInList(thMetricList, THOptionId.lzfastmin)) >= 0 ? (float) thMetricList[metricIdx].Value : LDConstants.InvalidVal;
            rec.z.fast.tmin = (uint) ((metricIdx >= 0) ? (uint) thMetricList[metricIdx].Time : 0);
            rec.a.impulse.min = (metricIdx = FindMetricInList(thMetricList, THOptionId.iminA)) >= 0 ? (float) thMetricList[metricIdx].Value : LDConstants.InvalidVal;
            rec.a.impulse.tmin = (uint) ((metricIdx >= 0) ? (uint) thMetricList[metricIdx].Time : 0);
            rec.c.impulse.min = (metricIdx = FindMetricInList(thMetricList, THOptionId.iminC)) >= 0 ? (float) thMetricList[metricIdx].Value : LDConstants.InvalidVal;
            rec.c.impulse.tmin = (uint) ((metricIdx >= 0) ? (uint) thMetricList[metricIdx].Time : 0);
            rec.z.impulse.min = (metricIdx = FindMetricInList(thMetricList, THOptionId.lzimin)) >= 0 ? (float) thMetricList[metricIdx].Value : LDConstants.InvalidVal;
            rec.z.impulse.tmin = (uint) ((metricIdx >= 0) ? (uint) thMetricList[metricIdx].Time : 0);
            // Peak slots only have a maximum and its time; there is no peak minimum.
            rec.a.peak.max = (metricIdx = FindMetricInList(thMetricList, THOptionId.peakA)) >= 0 ? (float) thMetricList[metricIdx].Value : LDConstants.InvalidVal;
            rec.a.peak.tmax = (uint) ((metricIdx >= 0) ? (uint) thMetricList[metricIdx].Time : 0);
            rec.c.peak.max = (metricIdx = FindMetricInList(thMetricList, THOptionId.peakC)) >= 0 ? (float) thMetricList[metricIdx].Value : LDConstants.InvalidVal;
            rec.c.peak.tmax = (uint) ((metricIdx >= 0) ? (uint) thMetricList[metricIdx].Time : 0);
            rec.z.peak.max = (metricIdx = FindMetricInList(thMetricList, THOptionId.peakZ)) >= 0 ? (float) thMetricList[metricIdx].Value : LDConstants.InvalidVal;
            rec.z.peak.tmax = (uint) ((metricIdx >= 0) ? (uint) thMetricList[metricIdx].Time : 0);
            // Writing the edited record back publishes all the changes to AnyData.
            ModifiedSlmRecord.AnyData = rec;
        }
        
        /// <summary>
        /// Fills ModifiedSlmRecord from a metric list that carries generic ids (lxteq, lxmax,
        /// lxmin, lxpeak), each placed into the single weighting and detector slot selected by
        /// SlmRecord; every other slot's level is set to InvalidVal.
        /// </summary>
        private void GetLxTMandMs(List<TimeHistoryMetric> thMetricList)
        {
            // Per the checks below, weight index 0 means A, 1 means C and 2 means Z; the peak
            // weighting is chosen on its own and can differ from the RMS weighting.
            int rmsWindex = (int) SlmRecord.RmsWeightIndex;
            int peakWindex = (int) SlmRecord.PeakWeightIndex;
            
            // Detector index 0 is impulse, 1 fast and 2 slow. Linear integration maps to -1, which
            // matches no block below, so every max and min slot ends up InvalidVal.
            int rmsSdex = (SlmRecord.Integration == IntegrationMethod.Linear)
                                ? -1
                                : (int) SlmRecord.DetectorIndex;
            
            int metricIdx = 0;
            // Both Leq values are reset first so the weighting that is not selected stays invalid;
            // with Z weighting (index 2), both stay invalid and the value goes to z.linear
            // instead.
            ModifiedSlmRecord.LCeq = LDConstants.InvalidVal;
            ModifiedSlmRecord.LAeq = LDConstants.InvalidVal;
            if (rmsWindex == 1)
            {
                metricIdx = FindMetricInList(thMetricList, THOptionId.lxteq); //if RmsWeightIndex == 1 (C-Weighted)
                ModifiedSlmRecord.LCeq = (metricIdx >= 0) ? (float)thMetricList[metricIdx].Value : LDConstants.InvalidVal;
            }
            if (rmsWindex == 0)
            {
                metricIdx = FindMetricInList(thMetricList, THOptionId.lxteq); //if RmsWeightIndex == 0 (A-Weighted)
                ModifiedSlmRecord.LAeq = (metricIdx >= 0) ? (float)thMetricList[metricIdx].Value : LDConstants.InvalidVal;
            }

            metricIdx = FindMetricInList(thMetricList, THOptionId.cminusa);
            // Here CminusA is read from its own metric, not derived from LCeq and LAeq, because at
            // most one of those two is set in this method.
            ModifiedSlmRecord.CminusA = (metricIdx >= 0) ? (float) thMetricList[metricIdx].Value : LDConstants.InvalidVal;

            metricIdx = FindMetricInList(thMetricList, THOptionId.wimpl_leq);
            ModifiedSlmRecord.Wimplminusleq = (metricIdx >= 0) ? (float) thMetricList[metricIdx].Value : LDConstants.InvalidVal;

            // The record is edited as a local copy and written back to AnyData at the end of the
            // method.
            slm2 rec = ModifiedSlmRecord.AnyData;
            rec.a.linear.level = ModifiedSlmRecord.LAeq;
            rec.c.linear.level = ModifiedSlmRecord.LCeq;
            
            // The index is reset so the Z linear level cannot pick up the index left by the
            // wimpl_leq lookup when the weighting is not Z.
            metricIdx = -1;
            if (rmsWindex == 2)
            {
                metricIdx = FindMetricInList(thMetricList, THOptionId.lxteq); //if RmsWeightIndex == 2 (Z-Weighted)
            }
            rec.z.linear.level = (metricIdx >= 0) ? (float)thMetricList[metricIdx].Value : LDConstants.InvalidVal;

            // Each level is first set to InvalidVal and then overwritten only by its matching
            // block. Time fields are not reset, so unmatched slots keep the tmax and tmin values
            // already in AnyData.
            rec.a.slow.max = LDConstants.InvalidVal;
            // Example: A weighting (0) with a slow detector (2) sends lxmax to a.slow.max, and the
            // other eight max slots stay InvalidVal.
            if (rmsWindex == 0 && rmsSdex == 2) //A-Weighting & Slow Detector
            {
                metricIdx = FindMetricInList(thMetricList, THOptionId.lxmax);
                rec.a.slow.max = (metricIdx >= 0) ? (float) thMetricList[metricIdx].Value : LDConstants.InvalidVal;
                rec.a.slow.tmax = (uint) ((metricIdx >= 0) ? (uint) thMetricList[metricIdx].Time : 0);
            }

            rec.c.slow.max = LDConstants.InvalidVal;
            if (rmsWindex == 1 && rmsSdex == 2) //C-Weighting & Slow Detector
            {
                metricIdx = FindMetricInList(thMetricList, THOptionId.lxmax);
                rec.c.slow.max = (metricIdx >= 0) ? (float) thMetricList[metricIdx].Value : LDConstants.InvalidVal;
                rec.c.slow.tmax = (uint) ((metricIdx >= 0) ? (uint) thMetricList[metricIdx].Time : 0);
            }
            
            rec.z.slow.max = LDConstants.InvalidVal;
            if (rmsWindex == 2 && rmsSdex == 2) //Z-Weighting & Slow Detector
            {
                metricIdx = FindMetricInList(thMetricList, THOptionId.lxmax);
                rec.z.slow.max = (metricIdx >= 0) ? (float) thMetricList[metricIdx].Value : LDConstants.InvalidVal;
                rec.z.slow.tmax = (uint) ((metricIdx >= 0) ? (uint) thMetricList[metricIdx].Time : 0);
            }

            rec.a.fast.max = LDConstants.InvalidVal;
            if (rmsWindex == 0 && rmsSdex == 1) //A-Weighting & Fast Detector
            {
                metricIdx = FindMetricInList(thMetricList, THOptionId.lxmax);
                rec.a.fast.max = (metricIdx >= 0) ? (float) thMetricList[metricIdx].Value : LDConstants.InvalidVal;
                rec.a.fast.tmax = (uint) ((metricIdx >= 0) ? (uint) thMetricList[metricIdx].Time : 0);
            }       

            rec.c.fast.max = LDConstants.InvalidVal;
            if (rmsWindex == 1 && rmsSdex == 1) //C-Weighting & Fast Detector
            {
                metricIdx = FindMetricInList(thMetricList, THOptionId.lxmax);
                rec.c.fast.max = (metricIdx >= 0) ? (float) thMetricList[metricIdx].Value : LDConstants.InvalidVal;
                rec.c.fast.tmax = (uint) ((metricIdx >= 0) ? (uint) thMetricList[metricIdx].Time : 0);
            }

            rec.z.fast.max = LDConstants.InvalidVal;
            if (rmsWindex == 2 && rmsSdex == 1) //Z-Weighting & Fast Detector
            {
                metricIdx = FindMetricInList(thMetricList, THOptionId.lxmax);
                rec.z.fast.max = (metricIdx >= 0) ? (float) thMetricList[metricIdx].Value : LDConstants.InvalidVal;
                rec.z.fast.tmax = (uint) ((metricIdx >= 0) ? (uint) thMetricList[metricIdx].Time : 0);
            }

            rec.a.impulse.max = LDConstants.InvalidVal;
            if (rmsWindex == 0 && rmsSdex == 0) //A-Weighting & Impulse Detector
            {
                metricIdx = FindMetricInList(thMetricList, THOptionId.lxmax);
                rec.a.impulse.max = (metricIdx >= 0) ? (float) thMetricList[metricIdx].Value : LDConstants.InvalidVal;
                rec.a.impulse.tmax = (uint) ((metricIdx >= 0) ? (uint) thMetricList[metricIdx].Time : 0);
            }                

            rec.c.impulse.max = LDConstants.InvalidVal;
            if (rmsWindex == 1 && rmsSdex == 0) //C-Weighting & Impulse Detector
            {
                metricIdx = FindMetricInList(thMetricList, THOptionId.lxmax);
                rec.c.impulse.max = (metricIdx >= 0) ? (float) thMetricList[metricIdx].Value : LDConstants.InvalidVal;
                rec.c.impulse.tmax = (uint) ((metricIdx >= 0) ? (uint) thMetricList[metricIdx].Time : 0);
            }                

            rec.z.impulse.max = LDConstants.InvalidVal;
            if (rmsWindex == 2 && rmsSdex == 0) //Z-Weighting & Impulse Detector
            {
                metricIdx = FindMetricInList(thMetricList, THOptionId.lxmax);
                rec.z.impulse.max = (metricIdx >= 0) ? (float) thMetricList[metricIdx].Value : LDConstants.InvalidVal;
                rec.z.impulse.tmax = (uint) ((metricIdx >= 0) ? (uint) thMetricList[metricIdx].Time : 0);
            }

            // Minimums use lxmin with the same weighting and detector pairs as the maximum blocks
            // above.
            rec.a.slow.min = LDConstants.InvalidVal;
            if (rmsWindex == 0 && rmsSdex == 2) //A-Weighting & Slow Detector
            {
                metricIdx = FindMetricInList(thMetricList, THOptionId.lxmin);
                rec.a.slow.min = (metricIdx >= 0) ? (float) thMetricList[metricIdx].Value : LDConstants.InvalidVal;
                rec.a.slow.tmin = (uint) ((metricIdx >= 0) ? (uint) thMetricList[metricIdx].Time : 0);
            }                

            rec.c.slow.min = LDConstants.InvalidVal;
            if (rmsWindex == 1 && rmsSdex == 2) //C-Weighting & Slow Detector
            {
                metricIdx = FindMetricInList(thMetricList, THOptionId.lxmin);
                rec.c.slow.min = (metricIdx >= 0) ? (float) thMetricList[metricIdx].Value : LDConstants.InvalidVal;
                rec.c.slow.tmin = (uint) ((metricIdx >= 0) ? (uint) thMetricList[metricIdx].Time : 0);
            }                

            rec.z.slow.min = LDConstants.InvalidVal;
            if (rmsWindex == 2 && rmsSdex == 2) //Z-Weighting & Slow Detector
            {
                metricIdx = FindMetricInList(thMetricList, THOptionId.lxmin);
                rec.z.slow.min = (metricIdx >= 0) ? (float) thMetricList[metricIdx].Value : LDConstants.InvalidVal;
                rec.z.slow.tmin = (uint) ((metricIdx >= 0) ? (uint) thMetricList[metricIdx].Time : 0);
            }                

            rec.a.fast.min = LDConstants.InvalidVal;
            if (rmsWindex == 0 && rmsSdex == 1) //A-Weighting & Fast Detector
            {
                metricIdx = FindMetricInList(thMetricList, THOptionId.lxmin);
                rec.a.fast.min = (metricIdx >= 0) ? (float) thMetricList[metricIdx].Value : LDConstants.InvalidVal;
                rec.a.fast.tmin = (uint) ((metricIdx >= 0) ? (uint) thMetricList[metricIdx].Time : 0);
            }                

            rec.c.fast.min = LDConstants.InvalidVal;
            if (rmsWindex == 1 && rmsSdex == 1) //C-Weighting & Fast Detector
            {
                metricIdx = FindMetricInList(thMetricList, THOptionId.lxmin);
                rec.c.fast.min = (metricIdx >= 0) ? (float) thMetricList[metricIdx].Value : LDConstants.InvalidVal;
                rec.c.fast.tmin = (uint) ((metricIdx >= 0) ? (uint) thMetricList[metricIdx].Time : 0);
            }                

            rec.z.fast.min = LDConstants.InvalidVal;
            if (rmsWindex == 2 && rmsSdex == 1) //Z-Weighting & Fast Detector
            {
                metricIdx = FindMetricInList(thMetricList, THOptionId.lxmin);
                rec.z.fast.min = (metricIdx >= 0) ? (float) thMetricList[metricIdx].Value : LDConstants.InvalidVal;
                rec.z.fast.tmin = (uint) ((metricIdx >= 0) ? (uint) thMetricList[metricIdx].Time : 0);
            }                

            rec.a.impulse.min = LDConstants.InvalidVal;
            if (rmsWindex == 0 && rmsSdex == 0) //A-Weighting & Impulse Detector
            {
                metricIdx = FindMetricInList(thMetricList, THOptionId.lxmin);
                rec.a.impulse.min = (metricIdx >= 0) ? (float) thMetricList[metricIdx].Value : LDConstants.InvalidVal;
                rec.a.impulse.tmin = (uint) ((metricIdx >= 0) ? (uint) thMetricList[metricIdx].Time : 0);
            }                

            rec.c.impulse.min = LDConstants.InvalidVal;
            if (rmsWindex == 1 && rmsSdex == 0) //C-Weighting & Impulse Detector
            {
                metricIdx = FindMetricInList(thMetricList, THOptionId.lxmin);
                rec.c.impulse.min = (metricIdx >= 0) ? (float) thMetricList[metricIdx].Value : LDConstants.InvalidVal;
                rec.c.impulse.tmin = (uint) ((metricIdx >= 0) ? (uint) thMetricList[metricIdx].Time : 0);
            }

            rec.z.impulse.min = LDConstants.InvalidVal;
            if (rmsWindex == 2 && rmsSdex == 0) //Z-Weighting & Impulse Detector
            {
                metricIdx = FindMetricInList(thMetricList, THOptionId.lxmin);
                rec.z.impulse.min = (metricIdx >= 0) ? (float) thMetricList[metricIdx].Value : LDConstants.InvalidVal;
                rec.z.impulse.tmin = (uint) ((metricIdx >= 0) ? (uint) thMetricList[metricIdx].Time : 0);
            }

            // Peak routing depends only on PeakWeightIndex, with no detector condition, so linear
            // integration still fills one peak slot.
            rec.a.peak.max = LDConstants.InvalidVal;
            if (peakWindex == 0)
            {
                metricIdx = FindMetricInList(thMetricList, THOptionId.lxpeak);
                rec.a.peak.max = (metricIdx >= 0) ? (float) thMetricList[metricIdx].Value : LDConstants.InvalidVal;
                rec.a.peak.tmax = (uint) ((metricIdx >= 0) ? (uint) thMetricList[metricIdx].Time : 0);
            }

            rec.c.peak.max = LDConstants.InvalidVal;
            if (peakWindex == 1)
            {
                metricIdx = FindMetricInList(thMetricList, THOptionId.lxpeak);
                rec.c.peak.max = (metricIdx >= 0) ? (float) thMetricList[metricIdx].Value : LDConstants.InvalidVal;
                rec.c.peak.tmax = (uint) ((metricIdx >= 0) ? (uint) thMetricList[metricIdx].Time : 0);
            }

            rec.z.peak.max = LDConstants.InvalidVal;
            if (peakWindex == 2)
            {
                metricIdx = FindMetricInList(thMetricList, THOptionId.lxpeak);
                rec.z.peak.max = (metricIdx >= 0) ? (float) thMetricList[metricIdx].Value : LDConstants.InvalidVal;
                rec.z.peak.tmax = (uint) ((metricIdx >= 0) ? (uint) thMetricList[metricIdx].Time : 0);
            }
            // This write-back is what makes the routed values visible in AnyData.
            ModifiedSlmRecord.AnyData = rec;
        }
        /// <summary>
        /// Linear search for the first metric whose Id equals label; it runs once per lookup, so
        /// each caller scans the list many times.
        /// </summary>
        private int FindMetricInList(List<TimeHistoryMetric> metricList, THOptionId label)
        {
            // A value of -99 means not found, and callers treat any negative index as absent; an
            // empty list also returns -99.
            int metricIdx = -99;
            // The first match wins, so a later metric with a duplicate id is never returned.
            for (int i = 0; i < metricList.Count; ++i)
            {
                if (metricList[i].Id == label)
                {
                    metricIdx = i;
                    break;
                }
            }
            return metricIdx;
        }

        /// <summary>
        /// Recomputes every metric in thMetricList over the time-history records of rec, with edit
        /// bands applied, and returns the retained record count times the sample period. With no
        /// edit bands, the metrics are left untouched and the full record count is used.
        /// </summary>
        private int CalculateMetrics(SlmRecord rec, List<TimeHistoryMetric> thMetricList)
        {
            // Create sorted edit bands
            List<KeyValuePair<int, EditBandInfo>> sorted = rec.MetaRec.EditBandBlock?.EditBands.OrderBy(kvp => kvp.Value.Begin).ToList();

            // Init the NumRecs
            int numRecs = rec.THMngr.NumTHRecords;

            // Check for no edits
            if (rec.MetaRec.EditBandBlock != null && sorted != null && sorted.Count > 0)
            {
                // Do recalculation
                int ebIndex = 0;
                // The offset is added to every metric value of a record that lies inside a band
                // that is not a delete band.
                double offset = 0;
                // There is one accumulator per metric, in the same order as thMetricList, and each
                // starts at zero as the first input to IterFunc.
                List<double> values = new List<double>(new double[thMetricList.Count]);

                // Init the current active edit band
                KeyValuePair<int, EditBandInfo> active = sorted[ebIndex];
                // Band positions are mapped through RecordNums to record indices before comparing
                // them with the loop index i.
                int ebBegin = RecordNums[active.Value.Begin];
                // A band end past the last record is clamped to the last index without a
                // RecordNums lookup; numRecs still equals NumTHRecords at this point.
                int ebEnd = (active.Value.End > numRecs - 1) ? numRecs - 1 : RecordNums[active.Value.End];
                // Becomes false once the last band has been passed, which stops all further band
                // checks.
                bool ebMore = true;

                // For each record in the set. Compute a combined value for the current active band adjustments.
                // If the active band is in not modified then all values are simply used
                // For each metric calculate the new value for the metric
                for (int i = 0; i < rec.THMngr.NumTHRecords; i++)
                {
                    // Any exception while handling a record drops only that record from the count;
                    // the loop goes on to the next record.
                    try
                    {
                        // Is the record in ok?
                        if (rec.THMngr.THRecs[i].Action == 0)
                        {
                            // Ether get a new band or check if still in the active band
                            if (ebMore && i > ebEnd)
                            {
                                // Get next EB or finish
                                if (++ebIndex <= sorted.Count() - 1)
                                {
                                    // Get the next EB
                                    active = sorted[ebIndex];
                                    // Bands are visited in ascending Begin order, and only one
                                    // band is advanced per processed record.
                                    ebBegin = RecordNums[active.Value.Begin];
                                    // The clamp uses NumTHRecords rather than numRecs, because
                                    // numRecs may already have been decremented by skipped
                                    // records.
                                    ebEnd = (active.Value.End > rec.THMngr.NumTHRecords - 1) ? rec.THMngr.NumTHRecords - 1 : RecordNums[active.Value.End];
                                }
                                else
                                {
                                    // No more bands.. just continue without check
                                    offset = 0;
                                    // After the last band, the offset stays 0 for all remaining
                                    // records.
                                    ebMore = false;
                                }
                            }

                            // Check for still active band
                            if (ebMore)
                            {
                                // The offset is reset for every record, so a record that falls
                                // between bands gets no offset.
                                offset = 0;
                                // Both band ends are inclusive.
                                if (i >= ebBegin && i <= ebEnd)
                                {
                                    // Is this a deleted record?
                                    if (active.Value.Action == EditBandAction.Delete)
                                    {
                                        // This record is NOT valid so just dec final numRecs
                                        numRecs--;
                                        // and just continue
                                        continue;
                                    }

                                    // Example: with a band Offset of -3.0, a stored value of 75.0
                                    // feeds 72.0 into the metric.
                                    offset = active.Value.Offset;
                                }
                            }

                            // Calculate all the metrics 
                            for (int m = 0; m < thMetricList.Count; m++)
                            {
                                // MetricIdx selects the column of the record's float values that
                                // this metric reads.
                                double val = rec.THMngr.THRecs[i].THFloatVals[thMetricList[m].MetricIdx] + offset;

                                // Calculate new value
                                values[m] = thMetricList[m].IterFunc(val, values[m]);

                                // Save
                                thMetricList[m].Value = values[m];

                                // Exact equality marks the record that set the current accumulated
                                // value. Example: if IterFunc keeps the larger value, a running 80
                                // and a record of 83 give 83, so Time moves to this record; a
                                // later record that is also 83 moves Time again.
                                if (val == values[m]) // used for exceedences
                                {
                                    // Time stays at its previous value until a record matches.
                                    thMetricList[m].Time = rec.THMngr.THRecs[i].TimeStamp;
                                }
                            }
                        }
                        else
                        {   // Don't include rec. Record is NOT valid
                            // Records whose Action is non-zero are left out of both the metrics
                            // and the divisor that EndFunc receives.
                            numRecs--; // use for the divisor for Leq and Lav
                        }
                    }
                    catch (Exception)
                    {
                        // A failed record lowers the count the same way an excluded record does.
                        numRecs--;
                    }
                }

                // Compute the final values
                for (int m = 0; m < thMetricList.Count; m++)
                {
                    // EndFunc turns each accumulator into its final value, using the count of
                    // retained records.
                    thMetricList[m].Value = thMetricList[m].EndFunc(values[m], numRecs);
                }
            }

            // Example: 10 records, a delete band covering 2, and one record with non-zero Action
            // leave 7. With a 0.1 sample period that is 0.7, which Convert.ToInt32 rounds to 1.
            return Convert.ToInt32(numRecs * rec.GetTimeHistorySamplePeriod());
        }
        
    }
}
