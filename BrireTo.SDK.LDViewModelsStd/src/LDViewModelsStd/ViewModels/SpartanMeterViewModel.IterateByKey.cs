/*
 * Applies one key/value pair from a meter's JSON reading to the matching property of this Spartan
 * meter view model. IterateByKeyAsync lowercases the key, picks a case by its exact text, converts
 * the token to the property's type and stores it; keys it does not know go to the base class. A
 * few keys do more than store: "mode" may save calibration history before the mode changes, "time"
 * may sync the meter clock once, "lceq" may mark the model online, and "free memory" also updates
 * a memory run-time estimate. Any exception inside a case is caught and only its stack trace is
 * printed, so a bad value drops just that one pair.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;
using Splat;
using ReactiveUI;
using GalaSoft.MvvmLight.Command;
using Newtonsoft.Json.Linq;
using NodaTime;

using BrireTo.SDK.LDConnectionStd;
using BrireTo.SDK.ObviRa;
using BrireTo.SDK.ObviRa.Models;
using BrireTo.SDK.LDViewModelsStd.Base;
using BrireTo.SDK.LDViewModelsStd.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.TelvoTec;
using LDConstants = BrireTo.SDK.LorvaDex.Core.SlmConstants;

namespace BrireTo.SDK.LDViewModelsStd.ViewModels
{
    public partial class SpartanMeterViewModel : MeterViewModelBase, ISpartanMeterViewModel
    {
        /// <summary>
        /// Handles a single pair, so a full reading is applied by calling it once per property.
        /// Because the time case reads RunMode and the mode case writes it, the order of pairs
        /// within a reading can change what the time case does.
        /// </summary>
        public override async Task IterateByKeyAsync(KeyValuePair<string, JToken> pair)
        {
            // Everything runs inside this try, including the awaited calls in the mode and default
            // cases. A failed conversion or call keeps any assignments already made in that case
            // and skips its later lines.
            try
            {
                // A null pair value or a JSON null token is skipped entirely. The property keeps
                // its previous value, and the base class never sees the pair.
                if (pair.Value != null && pair.Value.Type != JTokenType.Null)
                {
                    // Matching uses the lowercased key against exact text, so spaces, dots,
                    // apostrophes and colons in the case labels must match the incoming key. For
                    // example, "Dose1 LTWA" matches "dose1 ltwa", but a key with two spaces does
                    // not match and falls through to the base class.
                    switch (pair.Key.ToLower())
                    {
                        case "dose1config":
                            // Explicit JToken conversions turn the stored value into the target
                            // type. A token the conversion rejects, such as an object or an array,
                            // throws and is handled by the catch at the end.
                            Dose1Config = (int)pair.Value;
                            break;
                        case "dose1mode":
                            Dose1Mode = (int)pair.Value;
                            break;
                        case "alertstate":
                        // Both spellings, with and without the space, set the same property. The
                        // alias groups further down follow the same pattern, so if a reading
                        // contains more than one alias, the one processed last wins.
                        case "alert state":
                            AlertState = (int)pair.Value;
                            break;
                        case "dose1weight":
                            Dose1Weight = (int)pair.Value;
                            break;
                        case "dose":
                            // Dose values are stored as float, while the Dose1 config, mode and
                            // weight keys above are converted to int.
                            Dose = (float)pair.Value;
                            break;
                        case "projecteddose":
                            ProjectedDose = (float)pair.Value;
                            break;
                        case "leq":
                            Leq = (float)pair.Value;
                            break;
                        case "runtime":
                            // RunTime is an int, while the estimated run time further down is a
                            // float; each comes from its own key and neither is derived from the
                            // other.
                            RunTime = (int)pair.Value;
                            break;
                        // Three different keys all feed BatteryPercent. A reading that contains
                        // more than one of them keeps the value from whichever was processed last.
                        case "batt perc":
                        case "battery percent":
                        case "percentage":
                            BatteryPercent = (float)pair.Value;
                            break;
                        // The dose1 to dose4 blocks repeat the same seven measures per dose.
                        // Projected dose and projected LTWA each accept a long "proj." spelling
                        // and a short "p." spelling, while the lep'd and p.lep'd keys each have
                        // only one spelling.
                        case "dose1 proj. dose":
                        case "dose1 p.dose":
                            Dos1PDose = (float)pair.Value;
                            break;
                        case "dose1 dose":
                            Dos1Dose = (float)pair.Value;
                            break;
                        case "dose1 lavg":
                            Dos1LAvg = (float)pair.Value;
                            break;
                        case "dose1 ltwa":
                            Dos1Twa = (float)pair.Value;
                            break;
                        case "dose1 proj.ltwa":
                        case "dose1 p.ltwa":
                            Dos1PTwa = (float)pair.Value;
                            break;
                        case "dose1 lep'd":
                            Dos1Lepd = (float)pair.Value;
                            break;
                        case "dose1 p.lep'd":
                            Dos1PLepd = (float)pair.Value;
                            break;
                        case "dose2 proj. dose":
                        case "dose2 p.dose":
                            Dos2PDose = (float)pair.Value;
                            break;
                        case "dose2 dose":
                            Dos2Dose = (float)pair.Value;
                            break;
                        case "dose2 lavg":
                            Dos2LAvg = (float)pair.Value;
                            break;
                        case "dose2 ltwa":
                            Dos2Twa = (float)pair.Value;
                            break;
                        case "dose2 proj.ltwa":
                        case "dose2 p.ltwa":
                            Dos2PTwa = (float)pair.Value;
                            break;
                        case "dose2 lep'd":
                            Dos2Lepd = (float)pair.Value;
                            break;
                        case "dose2 p.lep'd":
                            Dos2PLepd = (float)pair.Value;
                            break;
                        case "dose3 proj. dose":
                        case "dose3 p.dose":
                            Dos3PDose = (float)pair.Value;
                            break;
                        case "dose3 dose":
                            Dos3Dose = (float)pair.Value;
                            break;
                        case "dose3 lavg":
                            Dos3LAvg = (float)pair.Value;
                            break;
                        case "dose3 ltwa":
                            Dos3Twa = (float)pair.Value;
                            break;
                        case "dose3 p.ltwa":
                        case "dose3 proj.ltwa":
                            Dos3PTwa = (float)pair.Value;
                            break;
                        case "dose3 lep'd":
                            Dos3Lepd = (float)pair.Value;
                            break;
                        case "dose3 p.lep'd":
                            Dos3PLepd = (float)pair.Value;
                            break;
                        case "dose4 proj. dose":
                        case "dose4 p.dose":
                            Dos4PDose = (float)pair.Value;
                            break;
                        case "dose4 dose":
                            Dos4Dose = (float)pair.Value;
                            break;
                        case "dose4 lavg":
                            Dos4LAvg = (float)pair.Value;
                            break;
                        case "dose4 ltwa":
                            Dos4Twa = (float)pair.Value;
                            break;
                        case "dose4 proj.ltwa":
                        case "dose4 p.ltwa":
                            Dos4PTwa = (float)pair.Value;
                            break;
                        case "dose4 lep'd":
                            Dos4Lepd = (float)pair.Value;
                            break;
                        case "dose4 p.lep'd":
                            Dos4PLepd = (float)pair.Value;
                            break;
                        // Battery voltage, estimated run time and the memory keys below are
                        // independent floats. Only free memory triggers a derived value.
                        case "battery voltage":
                            BattVolts = (float)pair.Value;
                            break;
                        // The abbreviated and the spelled-out keys both set EstRunTime. This value
                        // is separate from EstMemRunTime, which is computed in the free memory
                        // case.
                        case "est. run time":
                        case "estimated run time":
                            EstRunTime = (float)pair.Value;
                            break;
                        case "free memory":
                            FreeMem = (float)pair.Value;
                            // Computed from the new FreeMem and the current MBytesPerSecond, and
                            // only when a free memory key arrives. For example, FreeMem 1200 with
                            // MBytesPerSecond 4 gives 300. Float division does not throw, so a
                            // zero MBytesPerSecond yields infinity, or NaN when FreeMem is also
                            // zero.
                            EstMemRunTime = FreeMem / MBytesPerSecond;
                            break;
                        case "total memory":
                            TotMem = (float)pair.Value;
                            break;
                        case "laeq":
                            LAeq = (float)pair.Value;
                            break;
                        case "cal delta":
                            CalDelta = (float)pair.Value;

                            break;
                        case "lceq":
                            LCeq = (float)pair.Value;
                            // The same token value is written to both LCeq and LCeq2.
                            LCeq2 = (float)pair.Value;

                            // An lceq value is treated as a sign of a live connection, so IsOnline
                            // is set true unless the connection type is Offline. The IsOnline test
                            // comes first, so Model.Connection is read only while the model is not
                            // yet online. This case never sets the flag back to false.
                            if (!IsOnline && Model.Connection.ConnectionType != ConnectionType.Offline)
                                IsOnline = true;
                            break;
                        case "lzeq":
                            LZeq = (float)pair.Value;
                            break;
                        // The level keys from lzeq through lzpeak are plain float assignments with
                        // no side effects. Of the level keys, only lceq above touches IsOnline.
                        case "las":
                            LAS = (float)pair.Value;
                            break;
                        case "lcs":
                            LCS = (float)pair.Value;
                            break;
                        case "lzs":
                            LZS = (float)pair.Value;
                            break;
                        case "laf":
                            LAF = (float)pair.Value;
                            break;
                        case "lcf":
                            LCF = (float)pair.Value;
                            break;
                        case "lzf":
                            LZF = (float)pair.Value;
                            break;
                        case "lai":
                            LAI = (float)pair.Value;
                            break;
                        case "lci":
                            LCI = (float)pair.Value;
                            break;
                        case "lzi":
                            LZI = (float)pair.Value;
                            break;
                        case "lapeak":
                            LAPeak = (float)pair.Value;
                            break;
                        case "lcpeak":
                            LCPeak = (float)pair.Value;
                            break;
                        case "lzpeak":
                            LZPeak = (float)pair.Value;
                            break;
                        case "mode":
                            // The calibration history is saved only on a change out of CAL_MODE:
                            // the current RunMode must be CAL_MODE and the new value must differ.
                            // A repeated CAL_MODE reading does not save again. This must run
                            // before RunMode is overwritten, or the old mode is lost and the
                            // change can't be seen.
                            if (RunMode == (int)SpartanRunState.Calibrating && RunMode != (int)pair.Value)
                                await UpdateCalHistory(false);

                            // RunMode is set after the calibration check above, whether or not
                            // history was saved. If UpdateCalHistory throws, the catch skips this
                            // line and RunMode keeps its old value, so the next differing mode
                            // reading tries the save again.
                            RunMode = (int)pair.Value;
                            break;
                        case "overload":
                            Overload = (int)pair.Value;
                            break;
                        case "time":
                            // MeterTime is stored before the sync check, so it updates on every
                            // time reading even when no clock sync follows.
                            MeterTime = (uint)pair.Value;
                            // A clock sync is considered only while the meter is stopped, meaning
                            // RunMode equals Stop as last set by a mode key. It is also considered
                            // only until _sessionTimeSet becomes true, so readings taken while
                            // running never trigger it.
                            if (!_sessionTimeSet && RunMode == (int)SpartanRunState.Stop)
                            {
                                ulong zero_time = MeterTime;
                                // Host time as whole seconds since LDConstants.Epoch, taken from
                                // local DateTime.Now, with the int cast dropping the fraction. The
                                // comparison below treats MeterTime as counted from the same
                                // epoch.
                                var now = (int)(DateTime.Now - LDConstants.Epoch).TotalSeconds;
                                // Casting to long before subtracting keeps the sign. With
                                // MeterTime 1000 and now 1006 the difference is -6, Math.Abs gives
                                // 6, which is above 4, so the clock is synced; with now 1003 the
                                // gap is 3 and nothing happens. No sync happens while
                                // IsDownloading is true, whatever the gap.
                                if (Math.Abs((long)zero_time - now) > 4 && !IsDownloading)
                                {
                                    // The flag is set before SyncClock runs, so if SyncClock
                                    // throws, later time readings do not retry the sync while the
                                    // flag stays true. A gap of 4 or less leaves the flag false,
                                    // so every later stopped reading checks again.
                                    _sessionTimeSet = true;

                                    SyncClock();
                                }
                            }
                            break;
                        case "start time":
                            StartTime = (uint)pair.Value;
                            break;
                        case "stop time":
                            StopTime = (uint)pair.Value;
                            break;
                        case "motion percentage":
                            MotionPerc = (float)pair.Value;
                            break;
                        case "laeq overall":
                            LAeqOverall = (float)pair.Value;
                            break;
                        case "lceq overall":
                            LCeqOverall = (float)pair.Value;
                            break;
                        case "lzeq overall":
                            LZeqOverall = (float)pair.Value;
                            break;
                        case "lasmin":
                            LASMin = (float)pair.Value;
                            break;
                        case "tasmin":
                            // Each T-prefixed key is an int stored next to the float L-prefixed
                            // level of the same name. The two are set independently, so a reading
                            // that carries only one of a pair updates only that one.
                            TASMin = (int)pair.Value;
                            break;
                        case "lasmax":
                            LASMax = (float)pair.Value;
                            break;
                        case "tasmax":
                            TASMax = (int)pair.Value;
                            break;
                        case "lafmin":
                            LAFMin = (float)pair.Value;
                            break;
                        case "tafmin":
                            TAFMin = (int)pair.Value;
                            break;
                        case "lafmax":
                            LAFMax = (float)pair.Value;
                            break;
                        case "tafmax":
                            TAFMax = (int)pair.Value;
                            break;
                        case "laimin":
                            LAIMin = (float)pair.Value;
                            break;
                        case "taimin":
                            TAIMin = (int)pair.Value;
                            break;
                        case "laimax":
                            LAIMax = (float)pair.Value;
                            break;
                        case "taimax":
                            TAIMax = (int)pair.Value;
                            break;
                        case "lapeakmax":
                            LAPeakMax = (float)pair.Value;
                            break;
                        case "tapeakmax":
                            TAPeakMax = (int)pair.Value;
                            break;
                        case "lcsmin":
                            LCSMin = (float)pair.Value;
                            break;
                        case "tcsmin":
                            TCSMin = (int)pair.Value;
                            break;
                        case "lcsmax":
                            LCSMax = (float)pair.Value;
                            break;
                        case "tcsmax":
                            TCSMax = (int)pair.Value;
                            break;
                        case "lcfmin":
                            LCFMin = (float)pair.Value;
                            break;
                        case "tcfmin":
                            TCFMin = (int)pair.Value;
                            break;
                        case "lcfmax":
                            LCFMax = (float)pair.Value;
                            break;
                        case "tcfmax":
                            TCFMax = (int)pair.Value;
                            break;
                        case "lcimin":
                            LCIMin = (float)pair.Value;
                            break;
                        case "tcimin":
                            TCIMin = (int)pair.Value;
                            break;
                        case "lcimax":
                            LCIMax = (float)pair.Value;
                            break;
                        case "tcimax":
                            TCIMax = (int)pair.Value;
                            break;
                        case "lcpeakmax":
                            LCPeakMax = (float)pair.Value;
                            break;
                        case "tcpeakmax":
                            TCPeakMax = (int)pair.Value;
                            break;
                        case "lzsmin":
                            LZSMin = (float)pair.Value;
                            break;
                        case "tzsmin":
                            TZSMin = (int)pair.Value;
                            break;
                        case "lzsmax":
                            LZSMax = (float)pair.Value;
                            break;
                        case "tzsmax":
                            TZSMax = (int)pair.Value;
                            break;
                        case "lzfmin":
                            LZFMin = (float)pair.Value;
                            break;
                        case "tzfmin":
                            TZFMin = (int)pair.Value;
                            break;
                        case "lzfmax":
                            LZFMax = (float)pair.Value;
                            break;
                        case "tzfmax":
                            TZFMax = (int)pair.Value;
                            break;
                        case "lzimin":
                            LZIMin = (float)pair.Value;
                            break;
                        case "tzimin":
                            TZIMin = (int)pair.Value;
                            break;
                        case "lzimax":
                            LZIMax = (float)pair.Value;
                            break;
                        case "tzimax":
                            TZIMax = (int)pair.Value;
                            break;
                        case "lzpeakmax":
                            LZPeakMax = (float)pair.Value;
                            break;
                        case "tzpeakmax":
                            TZPeakMax = (int)pair.Value;
                            break;
                        // Exceedance counts and durations are ints, one pair per limit name. Each
                        // key sets only its own property, and nothing here combines or totals
                        // them.
                        case "excd count spl1":
                            ExcdCountSpl1 = (int)pair.Value;
                            break;
                        case "excd dur spl1":
                            ExcdDurSpl1 = (int)pair.Value;
                            break;
                        case "excd count spl2":
                            ExcdCountSpl2 = (int)pair.Value;
                            break;
                        case "excd dur spl2":
                            ExcdDurSpl2 = (int)pair.Value;
                            break;
                        case "excd count peak1":
                            ExcdCountPeak1 = (int)pair.Value;
                            break;
                        case "excd dur peak1":
                            ExcdDurPeak1 = (int)pair.Value;
                            break;
                        case "excd count peak2":
                            ExcdCountPeak2 = (int)pair.Value;
                            break;
                        case "excd dur peak2":
                            ExcdDurPeak2 = (int)pair.Value;
                            break;
                        case "excd count peak3":
                            ExcdCountPeak3 = (int)pair.Value;
                            break;
                        case "excd dur peak3":
                            ExcdDurPeak3 = (int)pair.Value;
                            break;
                        case "sel":
                            SEL = (float)pair.Value;
                            break;
                        case "sel pa2h":
                            SELPa2h = (float)pair.Value;
                            break;
                        case "sel8 pa2h":
                            SEL8Pa2h = (float)pair.Value;
                            break;
                        case "sel40 pa2h":
                            SEL40Pa2h = (float)pair.Value;
                            break;
                        case "sel pa2s":
                            SELPa2s = (float)pair.Value;
                            break;
                        case "sel8 pa2s":
                            SEL8Pa2s = (float)pair.Value;
                            break;
                        case "sel40 pa2s":
                            SEL40Pa2s = (float)pair.Value;
                            break;
                        case "oba live leq":
                            // Only a JArray updates the band array. Any other token type, such as
                            // a single number, matches no assignment and leaves the previous array
                            // unchanged without throwing.
                            if (pair.Value is JArray OBAJArray)
                                ObaLiveLeq = OBAJArray.Select(J => (float)J).ToArray();
                            break;
                        case "oba meas leq":
                            if (pair.Value is JArray OBAMeasArray)
                                ObaMeasLeq = OBAMeasArray.Select(J => (float)J).ToArray();
                            break;
                        case "oba lmax":
                            if (pair.Value is JArray OBALmaxArray)
                                ObaLMax = OBALmaxArray.Select(J => (float)J).ToArray();
                            break;
                        case "oba lmin":
                            if (pair.Value is JArray OBALminArray)
                                ObaLMin = OBALminArray.Select(J => (float)J).ToArray();
                            break;
                        case "batt cap":
                            BatteryCap = (float)pair.Value;
                            break;
                        case "current":
                            MeterCurrent = (float)pair.Value;
                            break;
                        case "avg curr":
                            MeterAvgCurrent = (float)pair.Value;
                            break;
                        case "stored cal records":
                            // The stored record count and the history number come from separate
                            // keys and are kept as plain ints. The mode case is what calls
                            // UpdateCalHistory, not these keys.
                            StoredCalRecords = (int)pair.Value;
                            break;
                        case "cal history number":
                            CalHistoryNumber = (int)pair.Value;
                            break;
                        case "timer next event date":
                            // The date and the time of the next timer event arrive as separate int
                            // keys and are stored without being combined.
                            TimerNextEventDate = (int)pair.Value;
                            break;
                        case "timer next event time":
                            TimeNextEventTime = (int)pair.Value;
                            break;
                        case "meas. timer rem.":
                        case "meas timer:":
                            // The "meas timer:" key includes its trailing colon and only matches
                            // when the meter sends it that way. The nullable cast with ?? 0 maps a
                            // null result to 0.
                            MeasTimerRem = (int?)pair.Value ?? 0;
                            break;
                        case "alarm1 units":
                            // The (string) conversion works on string and other scalar tokens but
                            // throws on arrays or objects. The firmware and date cases below use
                            // ToString instead.
                            Alarm1Units = (string)pair.Value;
                            break;
                        case "alarm1 led":
                            Alarm1LED = (string)pair.Value;
                            break;
                        case "alarm2 units":
                            Alarm2Units = (string)pair.Value;
                            break;
                        case "alarm2 led":
                            Alarm2LED = (string)pair.Value;
                            break;
                        case "error flags":
                            ErrorFlags = (int)pair.Value;
                            break;
                        case "accelerometer data":
                            AccelData = (string)pair.Value;
                            break;
                        case "indicators":
                            Indicators = (int)pair.Value;
                            break;
                        case "file count":
                            FileCount = (int)pair.Value;
                            break;
                        case "temperature":
                            Temperature = (float)pair.Value;
                            break;
                        case "firmware revision":
                            // ToString on a JToken accepts any token type. A string token gives
                            // its text without quotes and a number gives its text form, so a
                            // firmware revision sent as a number is still stored.
                            FwVer = pair.Value.ToString();
                            break;
                        case "ble fw ver":
                            BleFwVer = pair.Value.ToString();
                            break;
                        case "options":
                            // OptionFlags is converted to uint, unlike the int ErrorFlags and
                            // Indicators above.
                            OptionFlags = (uint)pair.Value;
                            break;
                        case "cert date":
                            CertDate = pair.Value.ToString();
                            break;
                        case "mfg date":
                            MfgDate = pair.Value.ToString();
                            break;
                        case "authneeded":
                            // The bool conversion throws on a token it cannot convert, and the
                            // catch absorbs that, leaving BleAuthNeeded unchanged.
                            BleAuthNeeded = (bool)pair.Value;
                            break;
                        // Four spellings all feed SerialNumber through ToString, so a serial sent
                        // as a number is stored as text.
                        case "sn":
                        case "serial":
                        case "serialnumber":
                        case "serial number":
                            SerialNumber = pair.Value.ToString();
                            break;
                        case "filecountind":
                            FileCountInd = (int)pair.Value;
                            break;
                        default:
                            // Any key not listed here goes to MeterViewModelBase's implementation,
                            // including keys that differ only in spacing or punctuation. The call
                            // is awaited, so exceptions from it also reach the catch below.
                            await base.IterateByKeyAsync(pair);
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the stack trace is written to the console, not the message or the exception
                // type. The exception is not rethrown, so the returned task completes successfully
                // and the caller cannot tell that this pair was dropped.
                Console.WriteLine(ex.StackTrace);
            }
        }
    }
}
