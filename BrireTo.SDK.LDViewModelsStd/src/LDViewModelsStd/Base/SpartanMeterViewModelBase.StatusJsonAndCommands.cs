/*
 * Maps the meter's JSON status into view-model properties, turns a few tagged metrics into display
 * strings, and passes meter commands through to the model. ExtractJsonProperty is called with one
 * key/value pair at a time: it lowercases the key, assigns the matching property, and hands any
 * unknown key to the base class. The "time" key stores MeterTime and then calls SetTimeProperties.
 * That method may sync the meter clock once, when the meter is stopped and its clock has drifted.
 * Most command methods are one-line forwards to MyModel or Model, and SetStatusUpdateFunc chooses
 * the status function name from IsOnline and IsActive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using ReactiveUI;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDConnectionStd;
using BrireTo.SDK.LDDialogServiceStd;
using BrireTo.SDK.ObviRa.Base;
using BrireTo.SDK.ObviRa.Interface;
using BrireTo.SDK.ObviRa.Models;
using BrireTo.SDK.LDViewModelsStd.Interface;
using Newtonsoft.Json.Linq;
using Splat;
using LDConstants = BrireTo.SDK.LorvaDex.Core.SlmConstants;

namespace BrireTo.SDK.LDViewModelsStd.Base
{
    public abstract partial class SpartanMeterViewModelBase<T> : MeterViewModelBase, ISpartanMeterViewModel

    {
        /// <summary>
        /// Formats integer metrics by tag, and any tag not listed yields an empty string. For
        /// TAG_RUN_TIME the text is the current state string, a colon, and the duration from
        /// TaldeFen.GetFormattedDuration. For TAG_DOS1_CONFIG the number is read as a DoseConfig
        /// value, and the result of its GetDisplayString(true) is returned.
        /// </summary>
        public virtual string TransformMetric(string tag, int metric)
        {
            var returnVal = string.Empty;
            switch (tag)
            {
                case "TAG_RUN_TIME":
                    returnVal = $"{GetStateString()}: {TaldeFen.GetFormattedDuration(metric, false)}";
                    break;
                case "TAG_DOS1_CONFIG":
                    // The cast to DoseConfig has no range check, so an integer with no named
                    // member still reaches GetDisplayString.
                    returnVal = ((DoseConfig) metric).GetDisplayString(true);
                    break;
            }

            return returnVal;
        }

        /// <summary>
        /// Formats float metrics by tag, again returning an empty string for unknown tags.
        /// Dose1Mode decides whether the passed metric, the Leq property or the third info block is
        /// shown. The same tag can therefore produce differently shaped text as the dose mode
        /// changes.
        /// </summary>
        public virtual string TransformMetric(string tag, float metric)
        {
            var returnVal = string.Empty;

            try
            {
                switch (tag)
                {
                    case "TAG_DOSE1_PDOSE":
                        // Mode 0 shows the metric with one decimal, so 12.34 becomes "P. Dose:
                        // 12.3 %". Any other mode shows _infoBlock3's Value, or the literal "Was
                        // Null" when the block or its Value is null.
                        returnVal = Dose1Mode == 0
                            ? $"P. Dose: {metric:0.0} %"
                            : _infoBlock3?.Value ?? "Was Null";
                        break;
                    case "TAG_DOSE1_DOSE":
                        // The "0" format rounds to a whole number, so 45.6 becomes "Dose: 46 %".
                        returnVal = $"Dose: {metric:0} %";
                        break;
                    case "TAG_MEAS_LEQ":
                        // In mode 1 the text is built from the Leq property rather than the metric
                        // argument, with a label made by SlmLegacy.MakeLWeightDetectorString from
                        // Dose1Weight. An Leq of 85.27 therefore shows as the label followed by ":
                        // 85.3 dB". Other modes fall back to the info block, as for the projected
                        // dose.
                        returnVal = Dose1Mode == 1
                            ? $"{SlmLegacy.MakeLWeightDetectorString(Dose1Weight, -1, "eq")}: {Leq:0.0} dB"
                            : _infoBlock3?.Value ?? "Was Null";
                        break;
                }
            }
            catch (Exception e)
            {
                // Exceptions while formatting are caught here. The caller then receives whatever
                // returnVal held when the failure happened, which is the empty string unless the
                // assignment had already completed.
                e.ToFullExceptionString();
            }

            return returnVal;
        }

        public virtual string TransformMetric(string tag, string metric)
        {
            // String metrics get no formatting at this level, and every tag yields an empty string
            // unless a derived class overrides this method.
            return string.Empty;
        }

        /// <summary>
        /// Applies one status key/value pair to the matching property. Keys are compared after
        /// lowercasing, so "LAeq" and "laeq" land on the same case. Several cases list alternative
        /// spellings that all feed a single property, and keys not listed fall through to the base
        /// implementation.
        /// </summary>
        public override async Task ExtractJsonProperty(KeyValuePair<string, JToken> pair)
        {
            try
            {
                // A missing token, or one of type Undefined, is ignored and leaves every property
                // unchanged. A JSON null has type Null rather than Undefined, so it gets past this
                // check and reaches the casts below.
                if ((pair.Value == null) || (pair.Value.Type == JTokenType.Undefined))
                    return;

                // Lowercasing makes the switch case-insensitive, so any new case label must be
                // written in lowercase or it will never match.
                var skey = pair.Key.ToLower();

                switch (skey)
                {
                    // Meter properties
                    case "dose1config":
                        // Casts such as (int) and (float) on the token throw when the value cannot
                        // be converted. The catch at the end of the method absorbs that, and the
                        // property keeps its old value.
                        Dose1Config = (int) pair.Value;
                        break;
                    case "dose1mode":
                        Dose1Mode = (int) pair.Value;
                        break;
                    case "alertstate": // Keep
                    case "alert state": // Keep
                        AlertState = (int) pair.Value;
                        break;
                    case "dose1weight":
                        Dose1Weight = (int) pair.Value;
                        break;

                    // The plain dose, projecteddose and leq keys set their own properties,
                    // separate from the per-channel dose1 to dose4 values below.
                    case "dose": // Keep
                        Dose = (float) pair.Value;
                        break;
                    case "projecteddose":
                        ProjectedDose = (float) pair.Value;
                        break;
                    case "leq": //Keep
                        Leq = (float) pair.Value;
                        break;
                    case "runtime":
                        RunTime = (int) pair.Value;
                        break;
                    // Three key spellings all feed BatteryPercent, so if a status carries more
                    // than one of them, the last one handled wins.
                    case "batt perc":
                    case "battery percent": // Keep
                    case "percentage":
                        BatteryPercent = (float) pair.Value;
                        break;
                    // The "proj. dose" and "p.dose" forms are alternative spellings for the same
                    // value. The same pairing repeats for each of the four dose channels, and the
                    // ltwa keys follow the same pattern.
                    case "dose1 proj. dose":
                    case "dose1 p.dose":
                        Dos1PDose = (float) pair.Value;
                        break;
                    case "dose1 dose":
                        Dos1Dose = (float) pair.Value;
                        break;
                    case "dose1 lavg":
                        Dos1LAvg = (float) pair.Value;
                        break;
                    case "dose1 ltwa":
                        Dos1Twa = (float) pair.Value;
                        break;
                    case "dose1 proj.ltwa":
                    case "dose1 p.ltwa":
                        Dos1PTwa = (float) pair.Value;
                        break;
                    case "dose1 lep'd":
                        Dos1Lepd = (float) pair.Value;
                        break;
                    case "dose1 p.lep'd":
                        Dos1PLepd = (float) pair.Value;
                        break;
                    case "dose2 proj. dose":
                    case "dose2 p.dose":
                        Dos2PDose = (float) pair.Value;
                        break;
                    case "dose2 dose":
                        Dos2Dose = (float) pair.Value;
                        break;
                    case "dose2 lavg":
                        Dos2LAvg = (float) pair.Value;
                        break;
                    case "dose2 ltwa":
                        Dos2Twa = (float) pair.Value;
                        break;
                    case "dose2 proj.ltwa":
                    case "dose2 p.ltwa":
                        Dos2PTwa = (float) pair.Value;
                        break;
                    case "dose2 lep'd":
                        Dos2Lepd = (float) pair.Value;
                        break;
                    case "dose2 p.lep'd":
                        Dos2PLepd = (float) pair.Value;
                        break;
                    case "dose3 proj. dose":
                    case "dose3 p.dose":
                        Dos3PDose = (float) pair.Value;
                        break;
                    case "dose3 dose":
                        Dos3Dose = (float) pair.Value;
                        break;
                    case "dose3 lavg":
                        Dos3LAvg = (float) pair.Value;
                        break;
                    case "dose3 ltwa":
                        Dos3Twa = (float) pair.Value;
                        break;
                    // For dose3 the p.ltwa and proj.ltwa labels appear in the reverse order of the
                    // other channels, which makes no difference to matching.
                    case "dose3 p.ltwa":
                    case "dose3 proj.ltwa":
                        Dos3PTwa = (float) pair.Value;
                        break;
                    case "dose3 lep'd":
                        Dos3Lepd = (float) pair.Value;
                        break;
                    case "dose3 p.lep'd":
                        Dos3PLepd = (float) pair.Value;
                        break;
                    case "dose4 proj. dose":
                    case "dose4 p.dose":
                        Dos4PDose = (float) pair.Value;
                        break;
                    case "dose4 dose":
                        Dos4Dose = (float) pair.Value;
                        break;
                    case "dose4 lavg":
                        Dos4LAvg = (float) pair.Value;
                        break;
                    case "dose4 ltwa":
                        Dos4Twa = (float) pair.Value;
                        break;
                    case "dose4 proj.ltwa":
                    case "dose4 p.ltwa":
                        Dos4PTwa = (float) pair.Value;
                        break;
                    case "dose4 lep'd":
                        Dos4Lepd = (float) pair.Value;
                        break;
                    case "dose4 p.lep'd":
                        Dos4PLepd = (float) pair.Value;
                        break;
                    case "battery voltage":
                        BattVolts = (float) pair.Value;
                        break;
                    case "est. run time":
                    case "estimated run time": // Keep
                        // Either run-time spelling sets EstRunTime, while the screen-off estimate
                        // has its own key just below.
                        EstRunTime = (float) pair.Value;
                        break;
                    case "est run time screen off":
                        EstRunTimeOff = (float) pair.Value;
                        break;
                    case "free memory":
                        FreeMem = (float) pair.Value;
                        // EstMemRunTime is recomputed whenever free memory arrives, as FreeMem
                        // divided by _mBytesPerSecond; for example, 2000 over 4 gives 500. The
                        // division is done in floating point, so a zero divisor gives infinity or
                        // NaN instead of throwing.
                        EstMemRunTime = (FreeMem / _mBytesPerSecond);
                        break;
                    case "total memory":
                        TotMem = (float) pair.Value;
                        break;
                    case "laeq":
                        LAeq = (float) pair.Value;
                        break;
                    case "laieq":
                        LAIeq = (float) pair.Value;
                        break;
                    case "cal delta":
                        CalDelta = (float) pair.Value;
                        break;
                    case "lceq":
                        LCeq = (float) pair.Value;
                        // The same value is written to both LCeq and LCeq2.
                        LCeq2 = (float) pair.Value;
                        // Receiving an LCeq value also marks the view model online, except on a
                        // USB connection, where IsOnline is left as it is. Model.Connection is
                        // read here, so if it is null the exception is caught and IsOnline stays
                        // unchanged, even though both LCeq values were already stored.
                        if (!IsOnline && (Model.Connection.ConnectionType != ConnectionType.USB))
                            IsOnline = true;
                        break;
                    case "lzeq":
                        LZeq = (float) pair.Value;
                        break;
                    case "las":
                        LAS = (float) pair.Value;
                        break;
                    case "lcs":
                        LCS = (float) pair.Value;
                        break;
                    case "lzs":
                        LZS = (float) pair.Value;
                        break;
                    case "laf":
                        LAF = (float) pair.Value;
                        break;
                    case "lcf":
                        LCF = (float) pair.Value;
                        break;
                    case "lzf":
                        LZF = (float) pair.Value;
                        break;
                    case "lai":
                        LAI = (float) pair.Value;
                        break;
                    case "lci":
                        LCI = (float) pair.Value;
                        break;
                    case "lzi":
                        LZI = (float) pair.Value;
                        break;
                    case "lapeak":
                    case "lapk": // Keep
                        LAPeak = (float) pair.Value;
                        break;
                    case "lcpeak":
                    case "lcpk":
                        LCPeak = (float) pair.Value;
                        break;
                    case "lzpeak":
                    case "lzpk":
                        LZPeak = (float) pair.Value;
                        break;
                    case "runstate":
                    case "mode":
                        // "runstate" and "mode" are treated as the same field. The number is cast
                        // straight to SpartanRunState without a range check, so any integer,
                        // including combined bits such as RS_FRESH, is stored as received.
                        RunMode = (SpartanRunState) (int) pair.Value;
                        break;
                    case "overload":
                        Overload = (int) pair.Value;
                        break;
                    case "time":
                        // MeterTime must be stored before SetTimeProperties runs, because that
                        // method reads MeterTime for its clock comparison.
                        MeterTime = (uint) pair.Value;
                        // The await makes this pair's handling, and the caller awaiting it, wait
                        // for any clock sync that SetTimeProperties starts.
                        await SetTimeProperties(MeterTime, 0);
                        break;
                    case "start time":
                        // Start, stop and the t-prefixed min/max keys are read as unsigned
                        // integers, so a negative JSON number fails the cast and is absorbed by
                        // the catch.
                        StartTime = (uint) pair.Value;
                        break;
                    case "stop time":
                        StopTime = (uint) pair.Value;
                        break;
                    case "motion percentage":
                        MotionPerc = (float) pair.Value;
                        break;
                    case "laeq overall":
                        LAeqOverall = (float) pair.Value;
                        break;
                    case "overall laieq":
                        LAIeqOverall = (float) pair.Value;
                        break;
                    case "lceq overall":
                        LCeqOverall = (float) pair.Value;
                        break;
                    case "lzeq overall":
                        LZeqOverall = (float) pair.Value;
                        break;
                    case "lasmin":
                        LASMin = (float) pair.Value;
                        break;
                    // Each level key below stores a float, and its t-prefixed partner with the
                    // same suffix stores an unsigned integer in a separate property.
                    case "tasmin":
                        TASMin = (uint) pair.Value;
                        break;
                    case "lasmax":
                        LASMax = (float) pair.Value;
                        break;
                    case "tasmax":
                        TASMax = (uint) pair.Value;
                        break;
                    case "lafmin":
                        LAFMin = (float) pair.Value;
                        break;
                    case "tafmin":
                        TAFMin = (uint) pair.Value;
                        break;
                    case "lafmax":
                        LAFMax = (float) pair.Value;
                        break;
                    case "tafmax":
                        TAFMax = (uint) pair.Value;
                        break;
                    case "laimin":
                        LAIMin = (float) pair.Value;
                        break;
                    case "taimin":
                        TAIMin = (uint) pair.Value;
                        break;
                    case "laimax":
                        LAIMax = (float) pair.Value;
                        break;
                    case "taimax":
                        TAIMax = (uint) pair.Value;
                        break;
                    case "lapeakmax":
                    case "lapkmax": // Keep
                        LAPeakMax = (float) pair.Value;
                        break;
                    case "tapeakmax":
                    case "tapkmax":
                        TAPeakMax = (uint) pair.Value;
                        break;
                    case "lcsmin":
                        LCSMin = (float) pair.Value;
                        break;
                    case "tcsmin":
                        TCSMin = (uint) pair.Value;
                        break;
                    case "lcsmax":
                        LCSMax = (float) pair.Value;
                        break;
                    case "tcsmax":
                        TCSMax = (uint) pair.Value;
                        break;
                    case "lcfmin":
                        LCFMin = (float) pair.Value;
                        break;
                    case "tcfmin":
                        TCFMin = (uint) pair.Value;
                        break;
                    case "lcfmax":
                        LCFMax = (float) pair.Value;
                        break;
                    case "tcfmax":
                        TCFMax = (uint) pair.Value;
                        break;
                    case "lcimin":
                        LCIMin = (float) pair.Value;
                        break;
                    case "tcimin":
                        TCIMin = (uint) pair.Value;
                        break;
                    case "lcimax":
                        LCIMax = (float) pair.Value;
                        break;
                    case "tcimax":
                        TCIMax = (uint) pair.Value;
                        break;
                    case "lcpeakmax":
                    case "lcpkmax":
                        LCPeakMax = (float) pair.Value;
                        break;
                    case "tcpeakmax":
                    case "tcpkmax":
                        TCPeakMax = (uint) pair.Value;
                        break;
                    case "lzsmin":
                        LZSMin = (float) pair.Value;
                        break;
                    case "tzsmin":
                        TZSMin = (uint) pair.Value;
                        break;
                    case "lzsmax":
                        LZSMax = (float) pair.Value;
                        break;
                    case "tzsmax":
                        TZSMax = (uint) pair.Value;
                        break;
                    case "lzfmin":
                        LZFMin = (float) pair.Value;
                        break;
                    case "tzfmin":
                        TZFMin = (uint) pair.Value;
                        break;
                    case "lzfmax":
                        LZFMax = (float) pair.Value;
                        break;
                    case "tzfmax":
                        TZFMax = (uint) pair.Value;
                        break;
                    case "lzimin":
                        LZIMin = (float) pair.Value;
                        break;
                    case "tzimin":
                        TZIMin = (uint) pair.Value;
                        break;
                    case "lzimax":
                        LZIMax = (float) pair.Value;
                        break;
                    case "tzimax":
                        TZIMax = (uint) pair.Value;
                        break;
                    case "lzpeakmax":
                    case "lzpkmax":
                        LZPeakMax = (float) pair.Value;
                        break;
                    case "tzpeakmax":
                    case "tzpkmax":
                        TZPeakMax = (uint) pair.Value;
                        break;
                    case "excd count spl1":
                        // The excd count and excd dur keys for spl1, spl2 and peak1 to peak3 are
                        // integers, and each sets its own property.
                        ExcdCountSpl1 = (int) pair.Value;
                        break;
                    case "excd dur spl1":
                        ExcdDurSpl1 = (int) pair.Value;
                        break;
                    case "excd count spl2":
                        ExcdCountSpl2 = (int) pair.Value;
                        break;
                    case "excd dur spl2":
                        ExcdDurSpl2 = (int) pair.Value;
                        break;
                    case "excd count peak1":
                        ExcdCountPeak1 = (int) pair.Value;
                        break;
                    case "excd dur peak1":
                        ExcdDurPeak1 = (int) pair.Value;
                        break;
                    case "excd count peak2":
                        ExcdCountPeak2 = (int) pair.Value;
                        break;
                    case "excd dur peak2":
                        ExcdDurPeak2 = (int) pair.Value;
                        break;
                    case "excd count peak3":
                        ExcdCountPeak3 = (int) pair.Value;
                        break;
                    case "excd dur peak3":
                        ExcdDurPeak3 = (int) pair.Value;
                        break;
                    case "sel":
                        SEL = (float) pair.Value;
                        break;
                    case "sel pa2h":
                        SELPa2h = (float) pair.Value;
                        break;
                    case "sel8 pa2h":
                        SEL8Pa2h = (float) pair.Value;
                        break;
                    case "sel40 pa2h":
                        SEL40Pa2h = (float) pair.Value;
                        break;
                    case "sel pa2s":
                        SELPa2s = (float) pair.Value;
                        break;
                    case "sel8 pa2s":
                        SEL8Pa2s = (float) pair.Value;
                        break;
                    case "sel40 pa2s":
                        SEL40Pa2s = (float) pair.Value;
                        break;
                    case "oba live leq":
                        // Array keys are applied only when the token is a JArray; any other token
                        // type leaves the previous array in place.
                        if (!(pair.Value is JArray item))
                            break;
                        // Each element is cast to float and a fresh array replaces the old one, so
                        // an empty JArray yields an empty array. One non-numeric element throws
                        // inside ToArray before the assignment, so the property is never partly
                        // updated.
                        ObaLiveLeq = item.Select(j => (float) j).ToArray();
                        break;
                    case "oba meas leq":
                        if (!(pair.Value is JArray item2))
                            break;
                        ObaMeasLeq = item2.Select(j => (float) j).ToArray();
                        break;
                    case "oba lmax":
                        if (!(pair.Value is JArray item3))
                            break;
                        ObaLMax = item3.Select(j => (float) j).ToArray();
                        break;
                    case "oba lmin":
                        if (!(pair.Value is JArray item4))
                            break;
                        ObaLMin = item4.Select(j => (float) j).ToArray();
                        break;
                    case "batt cap":
                        BatteryCap = (float) pair.Value;
                        break;
                    case "current":
                        MeterCurrent = (float) pair.Value;
                        break;
                    case "avg curr":
                        MeterAvgCurrent = (float) pair.Value;
                        break;
                    case "stored cal records":
                        StoredCalRecords = (int) pair.Value;
                        break;
                    case "cal history number":
                        CalHistoryNumber = (int) pair.Value;
                        break;
                    case "timer next event date":
                        TimerNextEventDate = (int) pair.Value;
                        break;
                    case "timer next event time":
                        TimeNextEventTime = (int) pair.Value;
                        break;
                    case "meas. timer rem.":
                    case "meas timer:":
                        // Unlike the other integer keys, a JSON null here becomes 0, because the
                        // nullable cast returns null and ?? substitutes zero. The "meas timer:"
                        // key includes its trailing colon, so the status must send it with that
                        // colon to match.
                        MeasTimerRem = (int?) pair.Value ?? 0;
                        break;
                    case "alarm1 units":
                        // The string casts turn a JSON null into a null string rather than
                        // throwing, so these alarm properties can end up null.
                        Alarm1Units = (string) pair.Value;
                        break;
                    case "alarm1 led":
                        Alarm1LED = (string) pair.Value;
                        break;
                    case "alarm2 units":
                        Alarm2Units = (string) pair.Value;
                        break;
                    case "alarm2 led":
                        Alarm2LED = (string) pair.Value;
                        break;
                    case "error flags":
                        ErrorFlags = (int) pair.Value;
                        break;
                    case "accelerometer data":
                        AccelData = (string) pair.Value;
                        break;
                    case "indicators":
                        Indicators = (uint) pair.Value;
                        break;
                    case "file count":
                        FileCount = (int) pair.Value;
                        break;
                    case "temperature":
                        Temperature = (float) pair.Value;
                        break;
                    case "firmware revision":
                        // ToString is used instead of a cast, so the revision is stored as text
                        // whatever token type arrives. For a string token, Json.NET returns the
                        // bare text without quotes.
                        FwVer = pair.Value.ToString();
                        break;
                    case "ble fw ver":
                        BleFwVer = pair.Value.ToString();
                        break;
                    case "options":
                        OptionFlags = (uint) pair.Value;
                        break;
                    case "cert date":
                        CertDate = pair.Value.ToString();
                        break;
                    case "mfg date":
                        MfgDate = pair.Value.ToString();
                        break;
                    case "authneeded":
                        // The bool cast is the only boolean key in this switch. A value that
                        // cannot convert is absorbed by the catch, and BleAuthNeeded then keeps
                        // its old value.
                        BleAuthNeeded = (bool) pair.Value;
                        break;
                    case "sn":
                    case "serial":
                    case "serialnumber":
                    case "serial number":
                        // Four key spellings all set SerialNumber, stored as text through ToString
                        // in the same way as the firmware revision.
                        SerialNumber = pair.Value.ToString();
                        break;
                    case "filecountind":
                        FileCountInd = (int) pair.Value;
                        break;

                    // Legacy
                    // Metrics
                    case "ldn":
                        // LDN, LDEN and the six Ln keys share one pattern: each float lands in its
                        // own property, and nothing derived is computed here.
                        LDN = (float) pair.Value;
                        break;
                    case "ldn day":
                        LDN_Day = (float) pair.Value;
                        break;
                    case "ldn night":
                        LDN_Night = (float) pair.Value;
                        break;
                    case "lden":
                        LDEN = (float) pair.Value;
                        break;
                    case "lden day":
                        LDEN_Day = (float) pair.Value;
                        break;
                    case "lden evening":
                        LDEN_Evening = (float) pair.Value;
                        break;
                    case "lden night":
                        LDEN_Night = (float) pair.Value;
                        break;
                    case "ln 1":
                        LnPercent1 = (float) pair.Value;
                        break;
                    case "ln 2":
                        LnPercent2 = (float) pair.Value;
                        break;
                    case "ln 3":
                        LnPercent3 = (float) pair.Value;
                        break;
                    case "ln 4":
                        LnPercent4 = (float) pair.Value;
                        break;
                    case "ln 5":
                        LnPercent5 = (float) pair.Value;
                        break;
                    case "ln 6":
                        LnPercent6 = (float) pair.Value;
                        break;
                    // Time History
                    case "overload duration":
                        OverloadDuration = (int) pair.Value;
                        break;
                    case "overload count":
                        OverloadCount = (int) pair.Value;
                        break;
                    case "overall graph data":
                        if (!(pair.Value is JArray item5))
                            break;
                        // Same JArray guard and element-wise float conversion as the oba arrays
                        // above, with the same all-or-nothing update.
                        OverallGraphData = item5.Select(j => (float) j).ToArray();
                        break;
                    case "live graph data":
                        if (!(pair.Value is JArray item6))
                            break;
                        LiveGraphData = item6.Select(j => (float) j).ToArray();
                        break;
                    default:
                        // Any key not matched above is passed to the base class implementation and
                        // awaited there, so the base sees only keys this switch does not claim.
                        await base.ExtractJsonProperty(pair);
                        break;
                }
            }
            catch (Exception e)
            {
                // Any exception from a cast or an awaited call ends handling of this pair, and the
                // returned task completes without a fault. Properties already set earlier in the
                // same case keep their new values; for example, LCeq and LCeq2 stay set even if
                // the IsOnline check that follows throws.
                e.ToFullExceptionString();
            }
        }


        // Command Implementations - Some of these started life in the commands themselves, so that's why they are
        // short redirections...

        public override async Task<JObject> SetRunState(int runState)
        {
            // Casts the integer to RunState and returns the response JSON only when Success is
            // true. On failure, or on a null response, the caller gets an empty JObject. If Json
            // is not a JObject, the as-cast yields null.
            var returnVal = new JObject();
            // The using declaration disposes the response when the method returns, after the JSON
            // reference has been taken.
            using var status = await SetRunStateAsync((RunState) runState).ConfigureAwait(false);
            if (status?.Success == true)
                returnVal = status.Json as JObject;

            return returnVal;
        }

        public override async Task<JsonResponse> SetRunStateAsync(RunState state)
        {
            // Run, pause and stop go to the model; any other state sends nothing and returns a
            // default response.
            switch (state)
            {
                case RunState.Running:
                    return await Model.RunAsync().ConfigureAwait(false);
                case RunState.Paused:
                    return await Model.PauseAsync().ConfigureAwait(false);
                case RunState.Stopped:
                    return await Model.StopAsync().ConfigureAwait(false);
                default:
                    return new JsonResponse();
            }
        }

        /// <summary>
        /// Syncs the meter clock at most once while _sessionTimeSet is false. RS_FRESH is masked
        /// off first, so a stopped meter still flagged as fresh counts as Stop; for example, Stop
        /// combined with RS_FRESH becomes plain Stop.
        /// </summary>
        public override async Task SetTimeProperties(uint seconds, uint microseconds)
        {
            var runState = RunMode;
            runState &= ~SpartanRunState.RS_FRESH;

            if (!_sessionTimeSet)
            {
                if (runState == SpartanRunState.Stop ||
                    runState == SpartanRunState.RS_UNKNOWN)
                {
                    // The drift test compares MeterTime with the PC's current local time expressed
                    // as seconds since LDConstants.Epoch. A meter at 1000 against a PC at 1006
                    // differs by 6, which exceeds 4 and triggers a sync, while a gap of 3 does
                    // not. No sync happens while IsDownloading or IsUpdateInProgress is true.
                    if (Math.Abs(MeterTime -
                                 (DateTime.Now - LDConstants.Epoch).TotalSeconds) > 4 &&
                        !IsDownloading && !IsUpdateInProgress)
                    {
                        // The flag is set before awaiting SyncClock, so a status that arrives
                        // while the sync is still pending does not start a second one.
                        _sessionTimeSet = true;
                        // Conflicts with clock set on the download.
                        await SyncClock();
                    }
                }
            }
        }

        public override Task<Tuple<string, string>> GetPcMeterStatusDateTime(uint secs, uint usecs)
        {
            // Returns an already completed task holding two empty strings; no date or time is
            // formatted at this level.
            return Task.FromResult(new Tuple<string, string>(string.Empty, string.Empty));
        }

        //============== Commands ===================================================================

        //==================================================
        // Clock
        public virtual async Task<JObject> SetClock(int sinceEpoch)
        {
            // Forwards the seconds-since-epoch value to the model's SetClockAsync and awaits its
            // JSON reply.
            return await MyModel?.SetClockAsync(sinceEpoch);
        }

        public virtual async Task<JObject> SyncClock()
        {
            // Awaits the model's clock sync. SetTimeProperties calls this automatically when it
            // detects drift, and it can also be called directly as a command.
            return await MyModel?.SyncClockAsync();
        }
        
        /// <summary>
        /// Property by property update of settings.
        /// </summary>
        /// <param name="newSettings">JObject limited to just the properties we support.</param>
        public virtual Task<JObject> SetSettings(JObject newSettings)
        {
            // Returns the model's task without awaiting it. When MyModel is null, the result is
            // null rather than a task.
            return MyModel?.SetSettingsToMeter(newSettings);
        }

        //==================================================
        // Settings
        public virtual async Task<JObject> GetSettings()
        {
            // GetAllProperties must finish before the three JSON properties are read. Otherwise
            // the returned object would carry whatever values the model held before the refresh.
            await Model.GetAllProperties();
            // The result groups MeasPropsJson, SystemPropsJson and RptPropsJson under the keys
            // MeasProperties, SysProperties and RptProps, which callers look up by those exact
            // names.
            return new JObject
            {
                ["MeasProperties"] = Model.MeasPropsJson,
                ["SysProperties"] = Model.SystemPropsJson,
                ["RptProps"] = Model.RptPropsJson
            };
        }

        public virtual Task<JObject> GetPlotMinMaxYVals()
        {
            // Returns the model's task directly, and SetPlotMinMaxYVals below sends a JObject back
            // in the same way.
            return MyModel.GetPlotMinMaxYVals();
        }

        public virtual Task SetPlotMinMaxYVals(JObject vals)
        {
            return MyModel.SetPlotMinMaxYVals(vals);
        }

        //==================================================
        // Cals
        public virtual Task<JObject> GetCalibrationHistory(int startRecord, int endRecord)
        {
            // The record range is passed through unchanged; no check of startRecord against
            // endRecord is done at this level.
            return MyModel?.GetCalibrationHistory(startRecord, endRecord);
        }

        public virtual Task<JObject> AcceptCal(YesNo accept = default)
        {
            // With no argument, accept is default(YesNo), which is whichever YesNo value
            // corresponds to zero.
            return MyModel?.AcceptCalibration(accept);
        }

        public virtual Task<JObject> StartCalCheck()
        {
            return MyModel?.StartCalCheck();
        }

        public virtual Task BuzzHaptics(bool longPress)
        {
            // Unlike the neighbouring forwards, a null MyModel yields a completed task here, so
            // the caller gets a task instead of null.
            return MyModel?.BuzzHaptics(longPress) ?? Task.CompletedTask;
        }

        private bool _formatCmdInProgress;
        public bool FormatCmdInProgress
        {
            get => _formatCmdInProgress;
            // RaiseAndSetIfChanged stores the value and raises a property change only when it
            // differs from the current one, so bindings see one notification per real change.
            set => this.RaiseAndSetIfChanged(ref _formatCmdInProgress, value);
        }

        public virtual Task<JObject> UpdateCalHistory(bool getAll)
        {
            // getAll is passed to the model as given, and the model decides which history records
            // to fetch.
            return MyModel?.UpdateCalHistory(getAll);
        }

        public virtual Task<JObject> GetLastCalibration()
        {
            return MyModel?.GetLastCalibration();
        }

        public virtual Task<JObject> CalibrateMeter()
        {
            return MyModel?.CalibrateMeter();
        }

        //==================================================
        // Device
        public virtual Task<JObject> LockMeter()
        {
            // Lock and unlock are plain forwards with no arguments, and return null when MyModel
            // is null.
            return MyModel?.LockMeter();
        }

        public virtual Task<JObject> UnlockMeter()
        {
            return MyModel?.UnlockMeter();
        }

        public virtual Task<JObject> RebootMeter()
        {
            // Reboot and reset pass the view model's Header to the model along with the request.
            return MyModel?.RebootMeter(Header);
        }

        public virtual Task<JObject> ResetMeter()
        {
            return MyModel?.ResetMeter(Header);
        }


        public virtual Task<JObject> ShutdownMeter()
        {
            // ShutdownMeter forwards without Header, unlike reboot and reset.
            return MyModel?.ShutdownMeter();
        }

        public virtual async Task<JObject> FormatRestore()
        {
            // The close message is sent before the format request. MvvmLight's Send delivers
            // synchronously, so registered recipients handle it before MyModel.FormatRestore is
            // called.
            GalaSoft.MvvmLight.Messaging.Messenger.Default.Send(
                new MessagePayload("CloseMeterTabQuietly", this));
            // Header is passed along, as with reboot and reset, and the model's JSON reply is
            // awaited and returned.
            return await MyModel.FormatRestore(Header);
        }

        //==================================================
        // About
        public virtual Task<JObject> GetAboutInfo()
        {
            // Returns the model's about-info task directly.
            return MyModel?.GetAboutInfo();
        }

        //==================================================
        // Watch
        public override Task SetStatusUpdateFunc()
        {
            // The model's StatusUpdateFunc is "G9" only when the view model is both online and
            // active, and "G" in every other combination.
            Model.StatusUpdateFunc = IsOnline && IsActive
                ? "G9"
                : "G";

            // Nothing here is asynchronous, so an already completed task is returned.
            return Task.CompletedTask;
        }

        //==================================================
        // Notes
        public virtual Task<JObject> AddNote(string noteText)
        {
            // The note text reaches the model unchanged, and a null MyModel gives a null task, as
            // with the other forwards.
            return MyModel?.AddNote(noteText);
        }

        public virtual Task<JArray> GetNotes()
        {
            // Returns the model's notes as a JArray task, or null when MyModel is null.
            return MyModel?.GetNotes();
        }
    }
}
