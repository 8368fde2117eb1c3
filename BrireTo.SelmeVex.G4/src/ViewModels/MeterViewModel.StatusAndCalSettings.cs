/*
 * Turns each status reply from the meter into the rows of the PC status window and into view-model
 * state, and reads and writes the meter's calibration, lock and certification settings.
 * UpdateStatus takes apart the reply's "Status" block. On each reply that has one, it handles
 * indicators, clock, mode, run and status flags, memory, USB, notifications and file count. Slow
 * replies also refresh connection, identity, battery, power, lock-mode and preamp rows. It then
 * reloads the status list on the UI thread. A new preamp name triggers GetCalSettingsFromMeter.
 * The settings methods go through GetMeterTag and SetMeterTags, which send getproperty and
 * setproperty commands through Model.SendCommandAsync and latch any changes.
 */
using CefSharp;
using CommunityToolkit.Mvvm.Messaging;
using BrireTo.SelmeVex.G4.Core;
using BrireTo.SelmeVex.G4.Dialogs;
using BrireTo.SelmeVex.G4.Utilities;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Exceptions;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.MimeMex.Properties;
using BrireTo.Tools.WinSpecific.Utilities;
using BrireTo.SDK.LDViewModelsStd.Interface;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using NodaTime;
using Syncfusion.UI.Xaml.TreeView;
using Syncfusion.Windows.Tools.Controls;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ConsoleHelper = BrireTo.SelmeVex.VelmeRa.Utilities.ConsoleHelper;

namespace BrireTo.SelmeVex.G4.ViewModels
{
    using LDStrings = BrireTo.SDK.MimeMex.Properties.Resources;

    public partial class MeterViewModel : BaseViewModel, IAsyncInitialization, IHtmlViewLayout
    {
        #region LOCAL/PRIVATE METHODS
        /// <summary>
        /// Applies one status reply to the status rows and view-model state; type decides whether
        /// the Slow-only rows are refreshed too. Rows are found by ItemID with FirstOrDefault and
        /// written directly, so every ID used here must exist in StatusComponentList, or a
        /// NullReferenceException follows.
        /// </summary>
        private void UpdateStatus(StatusType type, JObject jsonObject)
        {
            // A null reply is a caller error; a reply without a "Status" block is not an error and
            // only counts as a missed poll.
            if (jsonObject == null) throw new ArgumentNullException(nameof(jsonObject));

            SlmStatusItem theItem = null;
            var start = DateTime.MinValue;
            var msg = DateTime.MinValue;
            var start2 = DateTime.MinValue;
            var end2 = DateTime.MinValue;
            var sw = Stopwatch.StartNew();
            // Shared list of status rows: every theItem write below edits these objects in place,
            // and LoadStatusList at the end redraws them.
            var statusComponent = MainWindow.MasterStatusObjectList.StatusComponentList;
            // Both refresh flags are read only at the end of the method, so a file-count change
            // and a mode change in the same reply start a single RefreshDataFileList.
            var refreshFileListRequired = false;
            var refreshPresetsRequired = false;
            var flag = true;

            // Temporary holding variables
            uint meteruiRunFlags = 0;           // 32 bits of run control flags
            uint meteruiStatusFlags = 0;        // 32 bits of operational state flags
            uint meteruiFreeMemory = 0;         // free physical disk memory in kB
            uint meteruiTotalMemory = 0;        // total physical disk memory in kB
            int meteriFileCount = 0;            // number of files in folder
            int meteriMode = 0;                 // meter instrument mode
            uint meteruValue = 0;               // 32 bit unsigned value
            float meterfValue = 0;              // float value from meter
            var meterValue = "";                // value from meter
            // ReSharper disable once PossibleNullReferenceException
            var jsStatus = (JObject)jsonObject["Status"];
            // PcTime is taken before any parsing, so the PC side of the clock comparison is the
            // moment handling of the reply began, not when the time block runs.
            PcTime = DateTime.Now;

            if (jsStatus != null)
            {
                // Restarted here and stopped in the time block, so its elapsed milliseconds
                // measure local processing between the two points and are added to the meter time
                // as compensation.
                sw.Restart();
                // Queued on the UI thread without waiting, so the settings view gets the same
                // Status block while parsing continues here.
                _dispatcherHelper.CheckBeginInvokeOnUi(() => { JsSettingsMount.SetStatus(jsStatus); });

                try
                {
                #region BATCH PROPERTIES

                    // An nMode outside 0 to 3 marks the reply as bad, and so does a missing nMode,
                    // which reads as -1. A bad reply skips indicator handling and is logged, but
                    // every later section still parses it.
                    var bad = (int)(jsStatus["nMode"] ?? -1) < 0 || (int)(jsStatus["nMode"] ?? -1) > 3;

                    // Indicators are processed only on 831C and HVM200 meters, and only when the
                    // reply has an indicators field and a good mode; otherwise Indicators keeps
                    // its previous value.
                    if (Is831C || IsHVM200)
                    {
                        if (jsStatus["indicators"] != null && !bad)
                        {
                            Indicators = (Indicator)(uint)(jsStatus["indicators"] ?? 0);

                            if (Indicators != 0)
                            {
                                // The mask 0x06000000 keeps bits 25 and 26. Any change in those
                                // two bits since the previous reply, held in _lastPropStatus,
                                // stops audio streaming and reloads the System and Measurement
                                // properties.
                                var curBatchPropsStatus = (uint)Indicators & 0x06000000;

                                #region Batch Properties

                                // Is device in DigitalAudio streaming mode?
                                if (curBatchPropsStatus != _lastPropStatus)
                                {
                                    // Stored before the reload, so the reload runs once per change
                                    // rather than on every reply while the bits stay the same.
                                    _lastPropStatus = curBatchPropsStatus;

                                    Model.KillAudioStream(AudioStreamKillCause.PropertiesRefresh);

                                    // The refresh flags are set before GetAllProperties so that
                                    // the reload covers exactly the System and Measurement
                                    // settings.
                                    Model.flagRefreshSettings =
                                          RefreshSettingsFlags.System | RefreshSettingsFlags.Measurement;
                                    Model.GetAllProperties();
                                }
                                #endregion

                                #region Audio Streaming
                                // When the meter no longer reports the StreamingAudio bit, any
                                // stream the PC still holds is killed.
                                if (((int)Indicators & (int)Indicator.StreamingAudio) == 0)
                                {
                                    if (Model.StreamingAudio)
                                        Model.KillAudioStream(AudioStreamKillCause.MeterUuiStatus);
                                }

                                // MeterIsStreamingAudio mirrors the StreamingAudio bit and is
                                // written only when it differs from the bit.
                                if (((int)Indicators & (int)Indicator.StreamingAudio) == (int)Indicator.StreamingAudio)
                                {
                                    if(Model.MeterIsStreamingAudio == false)
                                        Model.MeterIsStreamingAudio = true;
                                }
                                else
                                {
                                    if(Model.MeterIsStreamingAudio == true)
                                        Model.MeterIsStreamingAudio = false;
                                }
                                #endregion

                                // Is Synced
                                UsingNtpGpsTimeSync = ((int)Indicators & 0xC000) != 0;
                            }
                        }
                    }

                    // Only logs; the values of a bad reply are still used by the sections below.
                    if (bad)
                    {
                        ConsoleHelper.WriteLine($"{DateTime.Now:dd HH:mm:ss.fffff}: Bogus Status");
                    }


                    // Starting values handed by ref to GetMeterZoneInfo. Of the three, only zoneId
                    // is read again in this method, to pick the meter's zone and to label the
                    // time-zone row.
                    var zoneId = "";
                    var rawOffset = -6;
                    var dstOffset = 0;

                // Meter TimeZone information...
                    GetMeterZoneInfo(ref zoneId, ref rawOffset, ref dstOffset);

                // Meter Date/Time
                    uint tvSecs = 0;
                    uint tvUSecs = 0;

                    // Make sure both tv_sec and tv_usec fields exist in the RTC JSON block.
                    flag = jsStatus["tv_sec"] != null && jsStatus["tv_usec"] != null;

                    // Read the tv_sec field in the RTC JSON block.
                    flag = flag && uint.TryParse(jsStatus["tv_sec"].ToString(), out tvSecs);

                    // Read the tv_usec field in the RTC JSON block. This value will represent the time it takes (in uS) to execute our GetProperty('RTC')
                    // top-level command call within the SLMWEB layer.
                    flag = flag && uint.TryParse(jsStatus["tv_usec"].ToString(), out tvUSecs);

                    // This is a NodaTime zoned pattern; on the 831C the appended " x" adds the
                    // zone abbreviation after the time.
                    var HVM_DATE_FMT = "dd MMM yyyy HH:mm:ss";

                    if (Model.Is831C)
                        HVM_DATE_FMT += " x";

                    // The seconds must come after SlmConstants.Y2K_SECS_SINCE_1970, so an unset or
                    // reset RTC is not shown as a real date.
                    if (flag && tvSecs > SlmConstants.Y2K_SECS_SINCE_1970)
                    {
                        // A reply whose seconds fall between 1483203600 and 1483228800 inclusive
                        // is skipped, and the time rows keep their previous text.
                        if (tvSecs < 1483203600u ||
                            tvSecs > 1483228800u)
                        {
                            // Stopped here so the elapsed time covers processing up to this point;
                            // the same figure is shown as L in the delta row.
                            sw.Stop();

                            // Compensation in ms is tv_usec/1000, plus local elapsed ms, plus half
                            // the average round trip (CommandAverage/10000 is the figure the RTT
                            // rows show as milliseconds). For example, tv_usec 250000 with 12 ms
                            // elapsed and CommandAverage 400000 gives 250 + 12 + 20 = 282 ms. A
                            // tv_usec of 0 turns compensation off entirely.
                            var compensate = tvUSecs > 0
                                ? (int)(tvUSecs / 1000) + (int)sw.ElapsedMilliseconds + (int)(CommandAverage / 10000UL / 2)
                                : 0;

                            // The epoch seconds become a wall-clock value that NodaTime then
                            // places in the meter's zone, so the meter clock is read as local time
                            // of that zone.
                            var meterTimeAtRecord = SlmConstants.Epoch.AddSeconds(tvSecs);
                            var meterTimeOffset = new TimeSpan(0, 0, 0, 0, compensate);

                            var mtVal = NodaTime.LocalDateTime.FromDateTime(meterTimeAtRecord + meterTimeOffset);
                            // GetZoneOrNull returns null for an id that Tzdb does not know, and
                            // the PC zone is used in that case.
                            var mtDate = DateTimeZoneProviders.Tzdb.GetZoneOrNull(zoneId) ?? DateTimeZoneProviders.Tzdb.GetSystemDefault();

                            // InZoneLeniently never throws: an ambiguous local time takes the
                            // earlier offset, and a time skipped by a clock change is moved
                            // forward.
                            var mZoned = mtVal.InZoneLeniently(mtDate);

                            // The PC time goes through the same conversion with the system zone,
                            // so both sides end up compared as UTC instants.
                            var pcVal = NodaTime.LocalDateTime.FromDateTime(PcTime);
                            var pcZone = DateTimeZoneProviders.Tzdb.GetSystemDefault();
                            var pcZoned = pcVal.InZoneLeniently(pcZone);

                            // update Meter Timezone
                            var windowsMeterTimeZone = IanaToWindowsZoneId(mtDate.Id);
                            var windowsMachineTimeZone = IanaToWindowsZoneId(pcZone.Id);

                            // MeterWinZoneId is written only when the converted zone id changes.
                            if (windowsMeterTimeZone != MeterWinZoneId)
                                MeterWinZoneId = windowsMeterTimeZone;

                            msg = pcZoned.ToDateTimeUtc();
                            start = mZoned.ToDateTimeUtc();

                            meterValue = mZoned.ToString(HVM_DATE_FMT, CultureInfo.InvariantCulture);

                            // Each row lookup must find its ID. A missing row throws
                            // NullReferenceException, which the handler below logs and rethrows.
                            theItem = statusComponent.Where(x => x.ItemID == SlmStatusItem.ID.INST_TIME).FirstOrDefault();
                            theItem.Value = meterValue;

                            theItem = statusComponent.Where(x => x.ItemID == SlmStatusItem.ID.INST_TIME_ZONE).FirstOrDefault();
                            if (Model.Is831C)
                            {
                                // Only the 831C writes the zone text, for example "America/Chicago
                                // (GMT-6)" using the minimal "m" offset form. On other models the
                                // row keeps its previous value.
                                var offsetStr = mZoned.Offset.ToString("m", null);
                                meterValue = $"{zoneId} (GMT{offsetStr})";
                                theItem.Value = meterValue;
                            }

                            // The zone row appears in the normal view only on an 831C whose zone
                            // maps to a different Windows zone than the PC's.
                            theItem.ShowInMaxNormalView = (Model.Is831C && windowsMeterTimeZone != windowsMachineTimeZone);

                            meterValue = pcZoned.ToString(HVM_DATE_FMT, CultureInfo.InvariantCulture);

                            theItem = statusComponent.Where(x => x.ItemID == SlmStatusItem.ID.PC_TIME).FirstOrDefault();
                            theItem.Value = meterValue;

                            // The delta is positive when the PC clock is ahead of the compensated
                            // meter time.
                            LastDelta = msg - start;
                            UpdateDelta(LastDelta);

                            // After more than 10 samples the A figure shows DeltaAverage, read as
                            // ticks; until then the last delta stands in for it.
                            var tsTmp = DeltaCount > 10 ? TimeSpan.FromTicks(DeltaAverage) : LastDelta;

                            theItem = statusComponent.Where(x => x.ItemID == SlmStatusItem.ID.DELTA_TIME).FirstOrDefault();
                            // C is the current delta, A the average delta, L the local processing
                            // time and RTT the average round trip, all in milliseconds. Example:
                            // "C: 35, A: 28, L: 12, RTT: 40".
                            theItem.Value = string.Format("C: {0:F0}, A: {1:F0}, L: {2:D2}, RTT: {3:D2}",
                                                          LastDelta.TotalMilliseconds,
                                                          tsTmp.TotalMilliseconds,
                                                          sw.ElapsedMilliseconds,
                                                          CommandAverage / 10000UL);
                        }
                    }
                }
                catch (NullReferenceException nre)
                {
                    // Both handlers log and rethrow. A failure in the indicator or time block
                    // therefore ends UpdateStatus, and none of the later rows or the final redraw
                    // happen.
                    _ = nre.Message;
                    _logGeneral.Error(nre);
                    throw; // allows us to view the debug output window at time of null reference exception
                }
                catch (Exception er)
                {
                    _ = er.Message;
                    _logGeneral.Error(er);
                    throw;
                }
                // Reset stops the stopwatch and zeroes it; sw is not read again in this method.
                sw.Reset();

                #endregion // BATCH PROPERTIES

                #region STATUS PROPERTIES

                #region Meter Instrument Mode
                // A non-numeric nMode skips this whole section, so the mode row, tab visibility
                // and preset refresh keep their previous state.
                flag = int.TryParse(jsStatus["nMode"].ToString(), out meteriMode);

                if (flag)
                {
                    int i = meteriMode;

                    bool useAudCalInterpreter = false;
                    // Cast without a range check, so a bad nMode still sets MeterInstrumentMode.
                    MeterInstrumentMode = (InstrumentMode)i;
                    theItem = statusComponent.Where(x => x.ItemID == SlmStatusItem.ID.OPS_MODE).FirstOrDefault();

                    // On HVM meters the calibrate tab is always collapsed, and the data manager
                    // tab shows only on the HVM100. Modes 0, 1 and 2 map to vibration, hand-arm
                    // and whole-body; any other number shows vibration.
                    if (Model.IsHvm)
                    {
                        IsDataManagerTabVisible = Model.IsHvm100;
                        IsCalibrateTabVisible = Visibility.Collapsed;

                        switch (i)
                        {
                            case 0:
                                theItem.Value = LDStrings.GIDS_MODE_VIBRATION;
                                break;

                            case 1:
                                theItem.Value = LDStrings.GIDS_MODE_HAND_ARM;
                                break;

                            case 2:
                                theItem.Value = LDStrings.GIDS_MODE_WHOLE_BODY;
                                break;

                            default:
                                theItem.Value = LDStrings.GIDS_MODE_VIBRATION;
                                break;
                        }
                    }
                    else
                    {
                        // On non-HVM meters, IsAudCalMode follows the mode and the data manager
                        // tab is always hidden.
                        IsAudCalMode = InstrumentMode.AudCal == MeterInstrumentMode;

                        IsDataManagerTabVisible = false;

                        if (Model.Is831)
                        {
                            switch (MeterInstrumentMode)
                            {
                                case InstrumentMode.Slm:
                                    theItem.Value = "SLM";

                                    // In SLM mode the audio stream tab is offered only when the
                                    // Audio bit is set in both TAG_OPTION_FLAGS and
                                    // TAG_MASK_OPTION. Option flags with Audio set but a mask
                                    // without it leave the tab hidden.
                                    if (Model.SystemPropsJson is null == false &&
                                        Model.SystemPropsJson["TAG_OPTION_FLAGS"] is null == false &&
                                        ((uint)Model.SystemPropsJson["TAG_OPTION_FLAGS"] &
                                         (uint)Model.SystemPropsJson["TAG_MASK_OPTION"] &
                                         (uint)OptionFlag.Audio) > 0)
                                        useAudCalInterpreter = true;

                                    break;

                                case InstrumentMode.Fft:
                                    theItem.Value = "FFT";
                                    break;

                                case InstrumentMode.RT60:
                                    theItem.Value = "RA";
                                    break;

                                case InstrumentMode.AudCal:
                                    theItem.Value = SlmConstants.AudCal;
                                    break;

                                default:
                                    // An unrecognised mode keeps whatever text the row already
                                    // has, falls back to "UNKNOWN" only when that text is empty,
                                    // and collapses the calibrate tab.
                                    if (string.IsNullOrEmpty(theItem.Value))
                                    {
                                        theItem.Value = "UNKNOWN";
                                    }

                                    IsCalibrateTabVisible = Visibility.Collapsed;
                                    break;
                            }
                        }
                        else
                        if (Model.IsLxT)
                        {
                            theItem.Value = "SLM";
                        }
                    }

                    // Every path except an 831 in SLM mode with the audio option hides the tab,
                    // including HVM and LxT meters.
                    IsAudioStreamTabVisible = useAudCalInterpreter;

                    // Mode text is compared with previousMeterMode. On non-HVM meters a change
                    // requests a preset refresh. It also sends the UpdateConfigManagerFiles
                    // message, unless the previous text was "UNKNOWN", then waits 200 ms while
                    // still pumping messages.
                    if (theItem.Value != previousMeterMode && !Model.IsHvm)
                    {
                        if (previousMeterMode != "UNKNOWN")
                        {
                            WeakReferenceMessenger.Default.Send(new MessagePayload("UpdateConfigManagerFiles", this));
                            MessagePump.SleepWithPump(200);
                        }

                        previousMeterMode = theItem.Value;
                        refreshPresetsRequired = true;
                    }
                }
                #endregion

                #region Run Flags
                // Run flags feed both meterOperationState, shown as text in SLM_STATE, and
                // Model.MeterRunFlags. On a parse failure meteruiRunFlags stays 0, and the
                // RUN_FLAGS row later shows 00000000.
                flag = uint.TryParse(jsStatus["uiRunFlags"].ToString(), out meteruValue);

                if (flag)
                {
                    meteruiRunFlags = meteruValue;

                    meterOperationState = GetMeterState(meteruiRunFlags);

                    Model.MeterRunFlags = meteruiRunFlags;

                    theItem = statusComponent.Where(x => x.ItemID == SlmStatusItem.ID.SLM_STATE).FirstOrDefault();
                    theItem.Value = meterOperationState.ToString();
                }
                #endregion

                #region Status Flags
                flag = uint.TryParse(jsStatus["uiStatusFlags"].ToString(), out meteruValue);

                if (flag)
                {
                    meteruiStatusFlags = meteruValue;

                    // The data view counts as active whenever the SetupModeActive bit is clear;
                    // status flags of 0 give true.
                    MeterDataViewActive = !Convert.ToBoolean(meteruiStatusFlags & (uint)StatusFlags.SetupModeActive);
                }
                #endregion

                // Memory, USB, notification and file-count handling share a catch that discards
                // every exception. A missing field here skips the rest of this block, and
                // processing resumes at the miscellaneous rows.
                try
                {
                    #region Memory Manager
                    // Both sizes must parse and the total must be above zero before anything is
                    // written, which keeps the percentage below from dividing by zero.
                    flag = uint.TryParse(jsStatus["free_mem_kb"].ToString(), out meteruiFreeMemory);

                    if (flag)
                    {
                        flag = uint.TryParse(jsStatus["total_mem_kb"].ToString(), out meteruiTotalMemory);
                        {
                            if (flag && meteruiTotalMemory > 0)
                            {
                                // On an 831C in the Downloading run state, the two memory rows
                                // show file-system maintenance text instead of numbers.
                                if (Model.Is831C && jsStatus["uiMeterState"] != null &&
                                    (int)jsStatus["uiMeterState"] == (int)RunState.Downloading)
                                {
                                    theItem = statusComponent.Where(x => x.ItemID == SlmStatusItem.ID.FREE_MEMORY).FirstOrDefault();
                                    theItem.Value = LDStrings.GIDS_fileSystem;

                                    theItem = statusComponent.Where(x => x.ItemID == SlmStatusItem.ID.TOTAL_MEMORY).FirstOrDefault();
                                    theItem.Value = LDStrings.GIDS_maintenance + "...";
                                }
                                else
                                {
                                    theItem = statusComponent.Where(x => x.ItemID == SlmStatusItem.ID.FREE_MEMORY).FirstOrDefault();

                                    meteruiFreeMemory = meteruiFreeMemory < 0 ? 0 : meteruiFreeMemory;
                                    meteruiTotalMemory = meteruiTotalMemory < 0 ? 0 : meteruiTotalMemory;

                                    var percent = 0;

                                    // For example, 512000 kB free of 2048000 kB gives 25, shown as
                                    // "25%  (512,000 kB)" with the current culture's grouping. The
                                    // cast truncates, so 99.9 shows as 99.
                                    if (meteruiFreeMemory > 0 && meteruiTotalMemory > 0)
                                    {
                                        percent = (int)(((float)meteruiFreeMemory / (float)meteruiTotalMemory) * 100);
                                    }

                                    theItem.Value = $"{percent}%  ({meteruiFreeMemory:N0} kB)";

                                    // Conditional check added to prevent intermittent NaN% values from being
                                    // displayed in the PC Status Window.
                                    if (!IsHVM200 && meteruiTotalMemory > 0)
                                    {
                                        theItem = statusComponent.Where(x => x.ItemID == SlmStatusItem.ID.TOTAL_MEMORY).FirstOrDefault();
                                        // ReSharper disable once PossibleLossOfFraction
                                        theItem.Value = $"{meteruiTotalMemory:N0} kB";
                                    }
                                }
                            }
                        }
                    }
                    #endregion * MEMORY MANAGER

                    #region Removable Disc Manager
                    // The USB row is shown only on 831C meters and hidden on every other model.
                    theItem = statusComponent.Where(x => x.ItemID == SlmStatusItem.ID.USB_DRIVE).FirstOrDefault();

                    if (Model.Is831C)
                    {
                        theItem.ShowInMaxNormalView = true;

                        int ok;

                        // Check to see which flavor of USB storage the firmware is using... NONE, SINGLE, MULTI ...
                        if (Model.SystemPropsJson?["TAG_USB_STORAGE"] is not null)
                        {
                            // The USB storage flavour picks the text set: Multi uses the
                            // primary-drive texts, and any other value uses the plain present or
                            // not-present texts.
                            ok = (int)Model.SystemPropsJson.SelectToken("TAG_USB_STORAGE");

                            var hasMultiUsbMSD = ok == (int)UsbStorage.Multi;

                            ok = 0;
                            theItem.Value = "Unknown";

                            // The USB bits come from the same indicators field used above. Zero or
                            // an unparsable value leaves the row at "Unknown".
                            flag = int.TryParse(jsStatus["indicators"].ToString(), out ok);

                            if (flag && ok > 0)
                            {
                                var usbState = (UsbIndicators)ok;

                                ConsoleHelper.WriteLine(String.Format("USB State: {0}", usbState));

                                var isHwPresent = usbState.HasFlag(UsbIndicators.Present);
                                var isPhysical = usbState.HasFlag(UsbIndicators.ActivePrimary);

                                if (hasMultiUsbMSD)
                                    if (isHwPresent)
                                        if (isPhysical)
                                            theItem.Value = LDStrings.GIDS_primaryPresentActive;
                                        else
                                            theItem.Value = LDStrings.GIDS_primaryPresentNotActive;
                                    else
                                        theItem.Value = LDStrings.GIDS_primaryNotPresent;
                                else if (isHwPresent)
                                    theItem.Value = LDStrings.GIDS_notPrimaryPresent;
                                else
                                    theItem.Value = LDStrings.GIDS_notPrimaryNotPresent;
                            }
                        }
                    }
                    else
                    {
                        theItem.ShowInMaxNormalView = false;
                    }
                    #endregion * REMOVABLE DISC MANAGER

                    #region File Operation Manager
                    // Notification handling runs on a pool thread and is not awaited. UpdateStatus
                    // carries on at once, and exceptions thrown inside the task never reach the
                    // catch around this block. The closure reads the same jsStatus object.
                    Task.Run(async () =>
                    {
                        if (Model.Is831C == true)
                        {
                            NotificationID? notifID = null;

                            try
                            {
                                // Only the low 24 bits of notifID are kept, and a missing field
                                // reads as 0.
                                notifID = (NotificationID?)((uint)(jsStatus["notifID"] ?? (uint)0) & 0x00FFFFFF);
                            }
                            catch (Exception ex) // may not be ready yet... this is a valid scenario
                            {
                                _ = ex.Message;
                                notifID = null;
                            }

                            // A missing, unreadable or None notification needs no handling.
                            if (notifID is not null && notifID != NotificationID.None)
                            {
                                var haveLock = true;

                                // _handleNotif, guarded by mutext, lets one task at a time handle
                                // a notification. The first task to find it true clears it and
                                // proceeds; replies arriving while it is held drop their
                                // notification.
                                lock (mutext)
                                {
                                    if (_handleNotif == false)
                                        haveLock = false;

                                    _handleNotif = false; // Get the lock!
                                }

                                if (haveLock)
                                {
                                    // Waits 2 s before acting, blocking the pool thread for that
                                    // time.
                                    Thread.Sleep(2000);

                                    try
                                    {
                                    // A missing notifFlags throws here, and the finally still
                                    // hands the flag back.
                                    var notifFlags = (uint)jsStatus["notifFlags"];

                                    if (notifID == NotificationID.FileOperationComplete) // File Transfer Complete
                                    {
                                        // A completed operation is acknowledged with its id and
                                        // flags, then the data file list is refreshed.
                                        // Notification ids other than these two are not
                                        // acknowledged here.
                                        await Model.SendCommandAsync($"/sdk?func=acknotif&id={(uint)notifID}&code={notifFlags}", "Success");
                                        RefreshDataFileList();
                                    }
                                    else if (notifID == NotificationID.FileOperationFailures) // File Transfer failed for some reason
                                    {
                                        // On failure the message box is shown from the pool thread
                                        // before the acknowledgement is sent.
                                        MsgBox.Show(LDStrings.GIDS_FILE_OPERATION_ERROR);
                                        await Model.SendCommandAsync($"/sdk?func=acknotif&id={(uint)notifID}&code={notifFlags}", "Success");
                                    }

                                    }
                                    finally
                                    {
                                    // The flag is handed back only by the task that took it, even
                                    // when an exception was thrown above.
                                    lock (mutext)
                                    {
                                        // Return the lock when done
                                        _handleNotif = true;
                                    }
                                    }
                                }
                            }
                        }
                    });
                    #endregion *  FILE OPERATION MANAGER

                    // ReSharper disable once ConvertIfStatementToSwitchStatement
                    #region Meter Data File List
                    flag = int.TryParse(jsStatus["file_count"].ToString(), out meteriFileCount);

                    // A count at or above the limit (200000 on HVM200, 15000 elsewhere) leaves
                    // NUM_RECORDS as it was. A change of count still requests the file-list
                    // refresh and raises ShowPagination and PageCount.
                    if (flag && meteriFileCount >= 0)
                    {
                        var FILE_LIMIT = IsHVM200 == true ? 200000 : 15000;

                        if (meteriFileCount < FILE_LIMIT)
                        {
                            theItem = statusComponent.Where(x => x.ItemID == SlmStatusItem.ID.NUM_RECORDS).FirstOrDefault();
                            // "D1" pads to at least one digit, so a count of 0 shows as "0 "
                            // followed by the files text.
                            theItem.Value = $"{meteriFileCount:D1} {LDStrings.GIDS_FILES}";
                        }

                        if (meteriFileCount != previousFileCount)
                        {
                            previousFileCount = meteriFileCount;
                            refreshFileListRequired = true;
                            OnPropertyChanged("ShowPagination");
                            OnPropertyChanged("PageCount");
                        }
                    }
                    #endregion
                }
                catch
                {
                }

                #region Miscellaneous

                // These rows are written on every reply that has a Status block, outside the
                // discarding catch, so a missing ID here throws out of UpdateStatus. The four
                // runFlags_ fields are not changed in this method.
                theItem = statusComponent.Where(x => x.ItemID == SlmStatusItem.ID.DATA_VALID).FirstOrDefault();
                theItem.Value = runFlags_dataValid ? "valid" : "not valid";


                theItem = statusComponent.Where(x => x.ItemID == SlmStatusItem.ID.DATA_STORED).FirstOrDefault();
                theItem.Value = runFlags_dataStored ? "no data" : "unstored data";

                theItem = statusComponent.Where(x => x.ItemID == SlmStatusItem.ID.DATA_WAIT).FirstOrDefault();
                theItem.Value = runFlags_dataWait ? "pending" : "----";

                theItem = statusComponent.Where(x => x.ItemID == SlmStatusItem.ID.DATA_RESET).FirstOrDefault();
                theItem.Value = runFlags_dataReset ? "reset" : "----";

                theItem = statusComponent.Where(x => x.ItemID == SlmStatusItem.ID.STATUS_FLAGS).FirstOrDefault();
                // Eight zero-padded hex digits: status flags 0x1A show "0000001A", and a failed
                // parse shows 00000000.
                theItem.Value = $"{meteruiStatusFlags:X8}";

                theItem = statusComponent.Where(x => x.ItemID == SlmStatusItem.ID.RUN_FLAGS).FirstOrDefault();
                theItem.Value = $"{meteruiRunFlags:X8}";

                theItem = statusComponent.Where(x => x.ItemID == SlmStatusItem.ID.COMMS_LATENCY).FirstOrDefault();
                // CommandAverage/10000 is shown padded to four digits; 40 shows as "RTT: 0040
                // milliseconds".
                theItem.Value = string.Format("RTT: {0:D4} milliseconds", CommandAverage / 10000UL);

                #endregion // MISCELLANEOUS

                #endregion // STATUS PROPERTIES
            }
            else
            {
                // Whether Fast or Slow, a reply without a Status block counts as a missed poll.
                ++lostConnectionCounter;
            }

            // GET STATUS PROPERTIES THAT CHANGE INFREQUENTLY
            try
            {
                // Only Slow replies refresh the connection, identity, power, lock and preamp rows.
                // Every exception in this section is discarded by the catch below.
                if (StatusType.Slow == type)
                {
                    if (jsStatus != null)
                    {
                        // NOTE Bug Report: Device Suddenly No Longer Working
                        // It turns out that when the main window terminates the connection thread, the device never regains control of the socket,
                        // so the device still thinks the PC Update is still actively monitoring the connection.  I keep the cached object in the
                        // Model and update it here in the meter view model.
                        Model.Connection.CachedStatusJsonObject = jsonObject;
                        // StatusJson keeps the whole reply, not only its Status block.
                        Model.StatusJson = jsonObject;

                        // Falls back to the view model's ConnectionType when Model.Connection is
                        // null. "TCPIP" becomes "TCP/IP" and "UDP" becomes "TCP/IP (LAN)". An
                        // https BaseUrl then appends the secure text, giving for example "TCP/IP
                        // (LAN) (secure)".
                        var _cnxType = ConnectionType.ToString();

                        // Grab the connection type... TCP/IP or LAN
                        _cnxType = Model.Connection?.ConnectionType.ToString() ?? ConnectionType.ToString();

                        // Make the connection type names readable
                        _cnxType = _cnxType.Replace("TCPIP", "TCP/IP").Replace("UDP", "TCP/IP (LAN)");

                        // Append "(secure)" if our connection is https
                        if (Model.Connection.BaseUrl.ToLower().StartsWith("https"))
                        {
                            _cnxType += " (" + LDStrings.GIDS_SECURE + ")";
                        }


                        theItem = statusComponent.Where(x => x.ItemID == SlmStatusItem.ID.CONN_TYPE).FirstOrDefault();
                        theItem.Value = _cnxType;

                        theItem = statusComponent.Where(x => x.ItemID == SlmStatusItem.ID.MODEL).FirstOrDefault();

                        // "LxT SE" is tested first, so an SE reported with LxT1 or LxT2 in its
                        // text still gets the SE name. Any other model text is shown as sent.
                        var modelName = jsStatus["sModel"].ToString();

                        if (modelName.Contains("LxT SE"))
                            theItem.Value = SlmConstants.ModelNameLxTse;
                        else if (modelName.Contains("LxT1") || modelName.Contains("LxT2"))
                            theItem.Value = SlmConstants.ModelNameLxT;
                        else
                        {
                            theItem.Value = modelName;
                        }

                        theItem = statusComponent.Where(x => x.ItemID == SlmStatusItem.ID.SERNUM).FirstOrDefault();
                        theItem.Value = jsStatus["sSerialNumber"].ToString();

                        theItem = statusComponent.Where(x => x.ItemID == SlmStatusItem.ID.FW_VERSION)
                                                 .FirstOrDefault();
                        // The firmware row is rewritten from fw_ver only when it already holds a
                        // non-null value that differs from MeterFirmwareVersion. A null row value,
                        // or one equal to MeterFirmwareVersion, leaves both unchanged.
                        var tmpStr = theItem.Value;

                        if (tmpStr is not null && tmpStr != MeterFirmwareVersion)
                        {
                            tmpStr = jsStatus["fw_ver"].ToString();
                            theItem.Value = tmpStr;
                            MeterFirmwareVersion = tmpStr;
                        }

                        // The row shows the cached _intEtFwVersion; the block below fills that
                        // cache only while it is empty.
                        theItem = statusComponent.Where(x => x.ItemID == SlmStatusItem.ID.INT_ET_FW_VER).FirstOrDefault();
                        theItem.Value = _intEtFwVersion;
                        theItem.ShowInMaxNormalView = _intEtConnected;

                        // Ensure that the sHldVersion string is not Empty in order to prevent the status window from being populated
                        // with incorrect data after the meter has been power cycled AFTER a previous connection has been established with the meter.
                        if (!IsHVM && string.IsNullOrEmpty(_intEtFwVersion))
                        {
                            // Runs only on non-HVM meters with an empty INT_ET cache. It waits up
                            // to 10 × 50 ms on this thread for SystemPropsJson, then gives up
                            // silently if it is still null.
                            var tmp = string.Empty;
                            var j = 0;

                            while (Model.SystemPropsJson is null && j < 10)
                            {
                                j++;
                                Thread.Sleep(50);
                            }

                            if (Model.SystemPropsJson is not null)
                            {
                                // The DNS result for IpAddress is compared with the TAG_IP_ADDRESS
                                // property. A match, or an 831A, on a UDP connection stores
                                // sHldVersion as the INT_ET version and shows its row. Every other
                                // outcome stores "noIntEt", which keeps the row hidden on later
                                // replies and stops this block from running again.
                                var ipAddress = DoDNSLookup(IpAddress);

                                var tmpSerNumber = (string)Model.SystemPropsJson["TAG_IP_ADDRESS"];

                                _hldVersion = jsStatus["sHldVersion"].ToString();
                                // INT_ET is read as a nullable bool, so a missing field gives
                                // null.
                                IsINT_ET = (bool?)jsStatus["INT_ET"];

                                if (tmpSerNumber == ipAddress.ToString() || Is831A)
                                {
                                    if (ConnectionType == ConnectionType.UDP) // Added Is831A check while awaiting PC Update SAR
                                    {
                                        theItem.Value = _intEtFwVersion = _hldVersion;
                                        theItem.ShowInMaxNormalView = _intEtConnected = true;
                                    }
                                    else
                                    {
                                        _intEtFwVersion = "noIntEt";
                                        _intEtConnected = false;
                                    }
                                }
                                else
                                {
                                    _intEtFwVersion = "noIntEt";
                                    _intEtConnected = false;
                                }
                            }
                        }

                        if (IsHVM200)
                        {
                            // HVM200 total memory needs both total_mem_kb and nErrorFlags to
                            // parse. The TOTAL_MEMORY_INTERNAL error bit appends "(Internal)", as
                            // in "2,048,000 kB (Internal)".
                            flag = uint.TryParse(jsStatus["total_mem_kb"].ToString(), out meteruiTotalMemory);

                            if (flag)
                                flag = uint.TryParse(jsStatus["nErrorFlags"].ToString(), out meteruValue);

                            if (flag)
                            {
                                theItem = statusComponent.Where(x => x.ItemID == SlmStatusItem.ID.TOTAL_MEMORY).FirstOrDefault();
                                theItem.Value = $"{meteruiTotalMemory:N0} kB {((meteruValue & (uint)ErrorFlags.TOTAL_MEMORY_INTERNAL) != 0 ? "(Internal)" : "")}";

                            }
                        }
                        #region Battery
                        // On 831 meters, the settings semaphore bit that matches the connection
                        // type is checked in uiStatusFlags; when it is clear, a lockui request is
                        // sent and its reply ignored. AirLink and other types keep an all-ones
                        // mask, so the request goes out only when the flags are all zero.
                        if (Is831)
                        {
                            var uiStatus_flags = (uint?)jsStatus["uiStatusFlags"];
                            var mask_check = UInt32.MaxValue;

                            switch(Model.Connection.ConnectionType)
                            {
                                case ConnectionType.TCPIP:
                                case ConnectionType.UDP:
                                    mask_check = (uint)StatusFlags.UiSettingSemaphore; break;
                                case ConnectionType.USB: mask_check = (uint)StatusFlags.UsbSettingSemaphore; break;
                                case ConnectionType.Serial: mask_check = (uint)StatusFlags.RS232SettingSemaphore; break;
                                case ConnectionType.AirLink: break;
                                default: break;
                            }
                            if (uiStatus_flags != null && (uiStatus_flags & mask_check) == 0)
                            {
                                JObject jsout = null;
                                Model.GetJSON("/sdk?func=lockui&lock=true", "Success", out jsout);
                            }

                        }
                        // On the HVM200 the value is a percentage, shown on BAT_CHARGE with the
                        // battery state, and the voltage row is hidden. Other HVMs and all non-HVM
                        // meters show volts and hide BAT_CHARGE.
                        flag = float.TryParse(jsStatus["fBatVolt"].ToString(), out meterfValue);

                        if (flag)
                        {
                            var tmp2 = meterfValue;
                            theItem = statusComponent.Where(x => x.ItemID == SlmStatusItem.ID.BAT_VOLTAGE).FirstOrDefault();

                            if (IsHVM)
                            {
                                if (IsHVM200)
                                {
                                    theItem.ShowInMaxNormalView = false;
                                    theItem.ShowInMinView = false;
                                    var tmpstr = "";
                                    // A missing nBatState adds no suffix, as in "87.5%". An
                                    // unrecognised code adds the battery error text.
                                    if(jsStatus["nBatState"]  != null)
                                    switch (jsStatus["nBatState"].ToString())
                                    {
                                        case "0":
                                            tmpstr = " - " + LDStrings.GIDS_BAT_CHARGING;
                                            break;
                                        case "1":
                                            tmpstr = " - " + LDStrings.GIDS_BAT_MISSING;
                                            break;
                                        case "2":
                                            tmpstr = " - " + LDStrings.GIDS_BAT_DISCHARGING;
                                            break;
                                        case "3":
                                            tmpstr = " - " + LDStrings.GIDS_BAT_CHARGED;
                                            break;
                                        case "4":
                                            tmpstr = " - " + LDStrings.GIDS_BAT_LOW;
                                            break;
                                        default:
                                            tmpstr = " - " + LDStrings.GIDS_BAT_ERROR;
                                            break;
                                    }
                                    theItem = statusComponent.Where(x => x.ItemID == SlmStatusItem.ID.BAT_CHARGE).FirstOrDefault();
                                    theItem.Value = $"{tmp2:N1}%{tmpstr}";
                                    theItem.ShowInMaxNormalView = true;
                                }
                                else
                                {
                                    theItem.Value = $"{tmp2:N1} V";
                                    theItem.ShowInMaxNormalView = true;
                                    theItem.ShowInMinView = true;

                                    theItem = statusComponent.Where(x => x.ItemID == SlmStatusItem.ID.BAT_CHARGE).FirstOrDefault();
                                    theItem.ShowInMaxNormalView = false;
                                }
                            }
                            else
                            {
                                theItem.Value = $"{tmp2:N1} V";
                                theItem = statusComponent.Where(x => x.ItemID == SlmStatusItem.ID.BAT_CHARGE).FirstOrDefault();
                                theItem.ShowInMaxNormalView = false;
                            }
                        }
                        #endregion

                        #region EXT_VOLTAGE
                        // A missing fExtVolt counts as 0 V.
                        flag = float.TryParse((jsStatus["fExtVolt"] ?? (float)0).ToString(), out meterfValue);

                        if (flag)
                        {
                            var tmp = meterfValue;

                            if (IsHVM)
                            {
                                theItem = statusComponent.Where(x => x.ItemID == SlmStatusItem.ID.EXT_VOLTAGE)
                                                         .FirstOrDefault();

                                // On HVM meters the external row is hidden at 0 V or below, and
                                // the lock-mode row is always hidden.
                                if (tmp > 0)
                                    theItem.Value = $"{tmp:N1} V";
                                else
                                    theItem.ShowInMaxNormalView = false;

                                theItem = statusComponent.Where(x => x.ItemID == SlmStatusItem.ID.LOCKMODE)
                                                         .FirstOrDefault();
                                theItem.ShowInMaxNormalView = false;
                            }
                            else
                            {
                                // Non-HVM meters use TAG_POWER_EXT_SHUTOFF as the threshold, or 0
                                // when absent. At or above it, external voltage is shown and USB
                                // hidden; below it, USB voltage (or "---") is shown and external
                                // hidden. With a 9.0 threshold, 12.3 V shows "12.3 V" as external,
                                // while 5.0 V switches to the USB row.
                                var lock_voltage = 0f;
                                if (Model.SystemPropsJson is not null && Model.SystemPropsJson["TAG_POWER_EXT_SHUTOFF"] is not null)
                                    lock_voltage = (float)Model.SystemPropsJson["TAG_POWER_EXT_SHUTOFF"];

                                if (tmp >= lock_voltage)
                                {
                                    theItem = statusComponent.Where(x => x.ItemID == SlmStatusItem.ID.EXT_VOLTAGE)
                                                             .FirstOrDefault();
                                    theItem.Value = $"{tmp:N1} V";
                                    theItem.ShowInMaxNormalView = true;

                                    theItem = statusComponent.Where(x => x.ItemID == SlmStatusItem.ID.USB_VOLTAGE)
                                                             .FirstOrDefault();
                                    theItem.Value = $"{(float)0:N1} V";
                                    theItem.ShowInMaxNormalView = false;
                                }
                                else
                                {
                                    flag = float.TryParse((jsStatus["fUsbVolt"] ?? (float)0).ToString(), out meterfValue);

                                    theItem = statusComponent.Where(x => x.ItemID == SlmStatusItem.ID.USB_VOLTAGE)
                                                             .FirstOrDefault();
                                    theItem.Value = flag ? $"{meterfValue:N1} V" : "---";
                                    theItem.ShowInMaxNormalView = true;

                                    theItem = statusComponent.Where(x => x.ItemID == SlmStatusItem.ID.EXT_VOLTAGE)
                                                             .FirstOrDefault();
                                    theItem.Value = $"{(float)0:N1} V";
                                    theItem.ShowInMaxNormalView = false;
                                }

                                // Values 0 to 3 set both the row text and the lockMode field that
                                // GetLockSettingsFromMeter falls back to. Any other number leaves
                                // both unchanged while still showing the row.
                                flag = int.TryParse(jsStatus["LockMode"].ToString(), out meteriMode);

                                if (flag)
                                {
                                    var i = meteriMode;
                                    theItem = statusComponent.Where(x => x.ItemID == SlmStatusItem.ID.LOCKMODE)
                                                             .FirstOrDefault();
                                    theItem.ShowInMaxNormalView = true;

                                    switch (i)
                                    {
                                        case 0:
                                            theItem.Value = LDStrings.GIDS_LOCKED_UNLOCKED;
                                            lockMode = LockMode.Unlocked;
                                            break;

                                        case 1:
                                            theItem.Value = LDStrings.GIDS_LOCKED_MANUAL;
                                            lockMode = LockMode.LockedWManualStop;
                                            break;

                                        case 2:
                                            theItem.Value = LDStrings.GIDS_LOCKED_AUTO;
                                            lockMode = LockMode.LockedWAutoStore;
                                            break;

                                        case 3:
                                            theItem.Value = LDStrings.GIDS_LOCKED_FULLY;
                                            lockMode = LockMode.FullyLocked;
                                            break;

                                        default:
                                            break;
                                    }
                                }
                            }
                        }
                        #endregion  // LOCKMODE, LDStrings.GIDS_LOCKED

                        #region Preamp

                        // All six preamp detail rows are hidden first, and each is shown again
                        // only when its value is handled below. They stay hidden for HVMs,
                        // dosimeters and replies without preampData.
                        theItem = statusComponent.Where(x => x.ItemID == SlmStatusItem.ID.PREAMP_SERNUM).FirstOrDefault();
                        theItem.ShowInMaxNormalView = false;
                        theItem = statusComponent.Where(x => x.ItemID == SlmStatusItem.ID.PREAMP_FWVERSION).FirstOrDefault();
                        theItem.ShowInMaxNormalView = false;
                        theItem = statusComponent.Where(x => x.ItemID == SlmStatusItem.ID.PREAMP_TEMPERATURE).FirstOrDefault();
                        theItem.ShowInMaxNormalView = false;
                        theItem = statusComponent.Where(x => x.ItemID == SlmStatusItem.ID.PREAMP_RELHUMIDITY).FirstOrDefault();
                        theItem.ShowInMaxNormalView = false;
                        theItem = statusComponent.Where(x => x.ItemID == SlmStatusItem.ID.PREAMP_DEWPOINT).FirstOrDefault();
                        theItem.ShowInMaxNormalView = false;
                        theItem = statusComponent.Where(x => x.ItemID == SlmStatusItem.ID.PREAMP_HEATER).FirstOrDefault();
                        theItem.ShowInMaxNormalView = false;

                        if (!IsHVM && !IsDosimeter)
                        {
                            var preamp = jsStatus["sPreamp"]?.ToString();

                            theItem = statusComponent.Where(x => x.ItemID == SlmStatusItem.ID.PREAMP).FirstOrDefault();
                            theItem.Value = preamp;
                            // The cal-check button is re-evaluated on each Slow reply, and a new
                            // non-empty preamp name reloads the calibrator settings.
                            // GetCalSettingsFromMeter is not awaited, so it runs alongside this
                            // method and its exceptions are not seen here.
                            EnableCalCheckButtonIfCorrectPreamp(preamp);

                            if (!string.IsNullOrEmpty(preamp) && preamp != previousPreamp)
                            {
                                previousPreamp = preamp;
                                GetCalSettingsFromMeter();
                            }

                            // The detail rows are filled only on 831 meters that send a preampData
                            // object.
                            var preampData = (JObject)jsStatus["preampData"];

                            // Check for OKness and that we are a sound level meter ...
                            if (preampData is not null && Is831)
                            {
                                var _unitsStr = "° C";
                                var _tmpStr = "-----";

                                // Validate the Units of temperature that will be used in the displayed text
                                // the format from the response is:Units: {Celsius, Fahrenheit}
                                flag = int.TryParse(preampData["units"].ToString(), out meteriMode);

                                if (flag && meteriMode == (int)DisplayTemp.Fahrenheit)
                                    _unitsStr = "° F";

                                // SERIAL NUMBER
                                flag = uint.TryParse(preampData["serialNum"].ToString(), out meteruValue);

                                // A serial number of 0 shows dashes.
                                if (flag)
                                {
                                    var tmp3 = meteruValue;
                                    theItem = statusComponent.Where(x => x.ItemID == SlmStatusItem.ID.PREAMP_SERNUM).FirstOrDefault();
                                    theItem.Value = 0 < tmp3 ? $"{tmp3}" : _tmpStr;
                                    theItem.ShowInMaxNormalView = true;
                                }

                                // Only the PRM2103 reports firmware version and heater. The heater
                                // test reuses meterfValue from the version parse, which
                                // float.TryParse sets to 0 on failure, so an unparsable or zero
                                // version shows dashes in both rows.
                                if (preamp == "PRM2103")
                                {
                                    // FIRMWARE VERSION
                                    flag = float.TryParse(preampData["version"].ToString(), out meterfValue);

                                    if (flag)
                                    {
                                        var tmp3 = (float)meterfValue;
                                        theItem = statusComponent.Where(x => x.ItemID == SlmStatusItem.ID.PREAMP_FWVERSION).FirstOrDefault();
                                        theItem.Value = 0 < tmp3 ? $"{tmp3:N2}" : _tmpStr;
                                        theItem.ShowInMaxNormalView = true;
                                    }

                                    theItem = statusComponent.Where(x => x.ItemID == SlmStatusItem.ID.PREAMP_HEATER).FirstOrDefault();
                                    theItem.Value = 0 < meterfValue ? preampData["heater"].ToString() : _tmpStr;
                                    theItem.ShowInMaxNormalView = true;
                                }

                                // Temperature and dew point show the raw JSON text plus the unit
                                // suffix, as in "23.4° C".
                                theItem = statusComponent.Where(x => x.ItemID == SlmStatusItem.ID.PREAMP_TEMPERATURE).FirstOrDefault();
                                meterfValue = SlmConstants.InvalidVal;
                                flag = float.TryParse(preampData["temp"].ToString(), out meterfValue);
                                // Readings at or within 0.05 of SlmConstants.InvalidVal are treated
                                // as no reading and shown as dashes.
                                theItem.Value = flag && meterfValue > SlmConstants.InvalidVal + 0.05 ? preampData["temp"] + _unitsStr : _tmpStr;
                                theItem.ShowInMaxNormalView = true;

                                // REL HUMIDITY
                                theItem = statusComponent.Where(x => x.ItemID == SlmStatusItem.ID.PREAMP_RELHUMIDITY).FirstOrDefault();
                                // "%" and trailing spaces are stripped only for the parse; the row
                                // shows the original text. "45.2 %" parses as 45.2 and is
                                // displayed as "45.2 %".
                                var tmp4 = preampData["rh"].ToString().Replace("%", "").TrimEnd();
                                meterfValue = SlmConstants.InvalidVal;
                                flag = float.TryParse(tmp4, out meterfValue);
                                theItem.Value = flag && meterfValue > SlmConstants.InvalidVal + 0.05 ? preampData["rh"].ToString() : _tmpStr;
                                theItem.ShowInMaxNormalView = true;

                                // DEW POINT
                                theItem = statusComponent.Where(x => x.ItemID == SlmStatusItem.ID.PREAMP_DEWPOINT).FirstOrDefault();
                                meterfValue = SlmConstants.InvalidVal;
                                flag = float.TryParse(preampData["dewPoint"].ToString(), out meterfValue);
                                theItem.Value = flag && meterfValue > SlmConstants.InvalidVal + 0.05 ? preampData["dewPoint"] + _unitsStr : _tmpStr;
                                theItem.ShowInMaxNormalView = true;
                            }
                        }
                        #endregion // SERIAL NUMBER, FIRMWARE VERSION, TEMPERATURE, HUMIDITY, DEW POINT, HEATER
                    }
                    else
                    {
                        // A Slow reply without a Status block therefore adds a second count on top
                        // of the one above.
                        ++lostConnectionCounter;
                    }

                    // Only a Slow reply with a Status block resets the missed-poll counter; Fast
                    // replies never do.
                    if (jsStatus != null)
                        lostConnectionCounter = 0;
                }
            }
            catch (Exception er)
            {
                // Every exception in the Slow section is discarded. Rows already written keep
                // their new values, and the final steps still run.
                _ = er.Message;
            }

            // A single background refresh starts when the file count or the mode text changed,
            // unless RefreshFileListPending is set. The refresh is not awaited.
            if ((refreshFileListRequired || refreshPresetsRequired) && RefreshFileListPending == false)
            {
                Task.Factory.StartNew(() =>
                {
                    RefreshDataFileList();
                });
            }

            // The status list is reloaded on the UI thread on every call that gets this far,
            // including replies without a Status block.
            _dispatcherHelper.CheckBeginInvokeOnUi(() => { LoadStatusList(MeterStatusList, statusTileSize); });
        }

        /// <summary>
        /// The cal check is offered for the preamps G4's PreampTypes names that carry a microphone
        /// (PRM831, PRM2103, 426A12), not for Direct input or an unknown preamp.
        /// </summary>
        private void EnableCalCheckButtonIfCorrectPreamp(string preamp) =>
            CalSettings.EnableCalCheckButton = preamp is "PRM831" or "PRM2103" or "426A12";

        /// <summary>
        /// Reads the calibrator slots (CalString1-4 as the name, CalLevel1-4 as the level) and the microphone
        /// (MicInfo) into the lists the edit-settings dialog shows; the dialog has no field for CalFreq1-4.
        /// </summary>
        public async Task GetCalSettingsFromMeter()
        {
            // The four slots are read in turn, two awaited round trips each; enum arithmetic picks
            // the tag i values past CalString1 and CalLevel1. A missing name becomes "" and a
            // missing level becomes 0.
            var calibrators = new List<Models.CalibratorModel>();
            for (int i = 0; i < 4; i++)
                calibrators.Add(new Models.CalibratorModel { Name = (string)await GetMeterTag(PropertyTag.CalString1 + i, "string") ?? "",
                    Level = (float?)await GetMeterTag(PropertyTag.CalLevel1 + i, "float") ?? 0f });
            // A null MicInfo leaves the microphone list empty and SelectedMicName unchanged.
            var mic = (string)await GetMeterTag(PropertyTag.MicInfo, "string");
            await _dispatcherHelper.CheckBeginInvokeOnUi(() =>
            {
                // Both lists are rebuilt on the UI thread, replacing whatever the dialog held
                // before.
                CalSettings.CalibratorList.Clear();
                calibrators.ForEach(CalSettings.CalibratorList.Add);
                CalSettings.MicrophonesList.Clear();
                if (mic != null)
                {
                    CalSettings.MicrophonesList.Add(new Models.MicrophoneModel { Name = mic });
                    CalSettings.SelectedMicName = mic;
                }
            });
        }

        /// <summary>Lock settings as the lock dialog shows them; null where the meter's value is unknown.</summary>
        public record LockSettings(LockMode LockingMode, int? UnlockCode, bool? CalWhenLocked);

        /// <summary>Certification reminder settings as the reminder dialog shows them.</summary>
        public record CertSettings(int Interval, int Reminder, string LastCert, string NextCert);

        /// <summary>
        /// Reads the lock mode, combination and cal-when-locked flag (LockMode, LockCom, LockCal); a value the
        /// meter does not give stays as known (the mode from the status poll) or unknown (null).
        /// </summary>
        public async Task GetLockSettingsFromMeter(Action<LockSettings> callback)
        {
            var mode = await GetMeterTag(PropertyTag.LockMode, "int");
            var code = await GetMeterTag(PropertyTag.LockCom, "int");
            var cal = await GetMeterTag(PropertyTag.LockCal, "int");
            // Mode 2, code 1234 and cal 0 give ((LockMode)2, 1234, false). A missing code or
            // LockCal gives null, and a missing mode uses lockMode. The callback is always called.
            callback(new LockSettings(mode == null ? lockMode : (LockMode)(int)mode, (int?)code, cal == null ? null : (int)cal != 0));
        }

        /// <summary>
        /// Writes mode, combination and cal flag in that order through SetMeterTags. Its true or
        /// false result is not exposed through the returned Task.
        /// </summary>
        public Task SendLockSettingsToMeter(LockMode mode, int unlockCode, bool calWhenLocked) =>
            SetMeterTags((PropertyTag.LockMode, (int)mode), (PropertyTag.LockCom, unlockCode), (PropertyTag.LockCal, calWhenLocked ? 1 : 0));

        /// <summary>
        /// Reads the certification interval and reminder (CertInterval, CertReminder); the last-certification
        /// time's type is stated nowhere, so the dates are not read.
        /// </summary>
        public async Task GetCertSettingsFromMeter(Action<CertSettings> callback)
        {
            var interval = await GetMeterTag(PropertyTag.CertInterval, "int");
            var reminder = await GetMeterTag(PropertyTag.CertReminder, "int");
            // The callback runs only when both values are read; otherwise it is never called. The
            // date strings are always null.
            if (interval != null && reminder != null)
                callback(new CertSettings((int)interval, (int)reminder, null, null));
        }

        /// <summary>
        /// Sets the interval first, then the reminder, and latches only if both are accepted.
        /// </summary>
        public Task SendCalCertInfoToMeter(int interval, int reminder) =>
            SetMeterTags((PropertyTag.CertInterval, interval), (PropertyTag.CertReminder, reminder));

        /// <summary>
        /// Sends the microphone picked in the edit-settings dialog as MicInfo (a string, sent as the page's
        /// passwords are) and latches it; the dialog changes nothing else.
        /// </summary>
        public async Task SendCalSettingsToMeter()
        {
            // Encoding.ASCII turns characters outside ASCII into "?". A null selection is sent as
            // an empty string.
            var mic = System.Text.Encoding.ASCII.GetBytes(CalSettings.SelectedMicName ?? "");
            // The latch is sent only when the setproperty reply reports Success.
            if ((await Model.SendCommandAsync($"/sdk?func=setproperty&tagid={(uint)PropertyTag.MicInfo}&type={(uint)DataType.String}", "Success", mic))?.Success == true)
                await Model.SendCommandAsync("/sdk?func=LATCHSETTINGS&data=1&marksettingschanged=true", "Success");
        }

        /// <summary>A setting read by tag id (as 018's SlmMeterModelBase reads them); null when the meter gives none.</summary>
        private async Task<JToken> GetMeterTag(PropertyTag tag, string type)
        {
            // The tag goes as its unsigned number and the type as text. The result is the reply's
            // "value" token, or null when there is no reply, no success, no JSON or no value.
            var response = await Model.SendCommandAsync($"/sdk?func=getproperty&tagid={(uint)tag}&type={type}", "Success");
            return response?.Success == true ? response.Json?["value"] : null;
        }

        /// <summary>Sets the tags (type int) and latches them as changed settings; stops at the first refusal.</summary>
        private async Task<bool> SetMeterTags(params (PropertyTag Tag, int Value)[] tags)
        {
            // Tags are set in the given order. At the first refusal the method returns false
            // without latching, so earlier tags stay set but unlatched: with three tags and the
            // second refused, only the first is sent.
            foreach (var (tag, value) in tags)
                if ((await Model.SendCommandAsync($"/sdk?func=setproperty&tagid={(uint)tag}&value={value}&type=int", "Success"))?.Success != true)
                    return false;
            // One latch covers the whole set, and its success is the method's result.
            return (await Model.SendCommandAsync("/sdk?func=LATCHSETTINGS&data=1&marksettingschanged=true", "Success"))?.Success == true;
        }

        /// <summary>
        /// Takes the microphone picked in the edit-settings dialog as the selected one; -1 (no
        /// selection) leaves it as it is.
        /// </summary>
        public void MicSelectionChanged(int index)
        {
            // Indexes past the end of the list are ignored, just like -1.
            if (index >= 0 && index < CalSettings.MicrophonesList.Count)
                CalSettings.SelectedMicName = CalSettings.MicrophonesList[index].Name;
        }

        #endregion // LOCAL/PRIVATE METHODS
    }
}
