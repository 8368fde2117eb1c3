// Members of MeterViewModel that send or decode meter protocol codes which no file in the tree states:
// keypad ids (KbCommands), the format/reset command codes (Commands.CMD_RESET/CMD_FORMAT/CMD_FORMAT_RESTORE,
// CommandCategory, FormatOneStopResetCommand, CmdKeys), Messages.RESTORE_INTERNAL with RestoreInternalType/
// RestoreInternalOption, the Legacy tag ids TAG_SFTP_PASSWORD/TAG_SMTP_PASSWORD/TAG_CLOUD_STORAGE_TYPE/TAG_MODE
// and TagTypes, RClone password obscuring, the MeterStatusFlags bits (LockUI, LockConnect, LockSerial,
// SetupModeActive), OptionFlag.Audio, ErrorFlags.TOTAL_MEMORY_INTERNAL, VerbatimTransferFileType.SshAuthorizedKeys
// and the certificate install formats SecurityParameter.Certificate/Sensor. A wrong code sent to a real meter
// could do harm, so none is invented (nor the 831C calibration-table record layout ReadTableCalHistory reads): this file stays out of the build until those values are known.
using BrireTo.SDK.LDConnectionStd.Interface;
using BrireTo.SDK.LDConnectionStd.Models;
using BrireTo.SDK.LDConnectionStd;
using BrireTo.SDK.LDDialogServiceStd.ViewModels;
using BrireTo.SDK.LDDialogServiceStd;
using BrireTo.SDK.LDViewModelsStd.Base;
using BrireTo.SDK.LDViewModelsStd.Interface;
using BrireTo.SDK.LDViewModelsStd.ViewModels;
using BrireTo.SDK.LDViewModelsStd;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Exceptions;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.MimeMex.Properties;
using BrireTo.SDK.ObviRa.Models;
using BrireTo.SDK.ObviRa;
using BrireTo.SDK.SyleTo;
using BrireTo.SelmeVex.G4.Controls;
using BrireTo.SelmeVex.G4.Core;
using BrireTo.SelmeVex.G4.Dialogs;
using BrireTo.SelmeVex.G4.Helpers;
using BrireTo.SelmeVex.G4.Interface;
using BrireTo.SelmeVex.G4.Models;
using BrireTo.SelmeVex.G4.Utilities;
using BrireTo.SelmeVex.LDWebSockets;
using BrireTo.Tools.WinSpecific.Utilities;
using BrireTo.Tools;
using CefSharp.Wpf;
using CefSharp;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using ConsoleHelper = BrireTo.SelmeVex.VelmeRa.Utilities.ConsoleHelper;
using IWebSocketLogger = BrireTo.SelmeVex.LDWebSockets.IWebSocketLogger;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using NodaTime.TimeZones;
using NodaTime;
using Syncfusion.UI.Xaml.TreeView;
using Syncfusion.Windows.Shared;
using Syncfusion.Windows.Tools.Controls;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.IO;
using System.Linq;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.WebSockets;
using System.Net;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;
using System.Text;
using System.Threading.Tasks;
using System.Threading;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using System.Windows;
using System;

namespace BrireTo.SelmeVex.G4.ViewModels
{
    using LDStrings = BrireTo.SDK.MimeMex.Properties.Resources;

    public partial class MeterViewModel
    {
        // moved from MeterViewModel.4.cs
        public async Task ClickedFormat(FormatRestoreSet formatRestoreSet)
        {
            string msg = string.Empty;
            string nl = Environment.NewLine;
            string model = Model.ModelName ?? string.Empty;

            // A leading "M" is dropped from the model name before it is shown in messages, e.g.
            // "M831C" is displayed as "831C".
            if(model.StartsWith("M"))
            {
                model = model.Substring(1);
            }

            // Formatting is refused while a measurement is running or paused; the user must stop
            // first.
            if (meterOperationState == StateButtons.Run || StateButtons.Pause == meterOperationState)
            {
                msg = string.Format(Resources.GIDS_MUSTSTOPLXT,model,model);
                MsgBox.Show(msg, Resources.GIDS_MUSTSTOP, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Only non-HVM200 meters doing a plain format skip the reboot, which decides both the
            // reconnect notice and whether the tab is closed afterwards.
            bool willReboot = true;
            if (_isHVM200)
            {
                switch (formatRestoreSet)
                {
                    case FormatRestoreSet.FormatOnly:
                        msg = string.Format(Resources.GIDS_FormatWARNING, model);
                        break;
                    case FormatRestoreSet.FormatAndRestore:
                        msg = string.Format(Resources.GIDS_FORMAT_RESTORE_WITH_WIFI, model);
                        break;
                    case FormatRestoreSet.FormatExternal:
                    default:
                        msg = string.Format(Resources.GIDS_FORMAT_NOT_WIFI_WARN, model);
                        break;
                }

            }
            else if (formatRestoreSet == FormatRestoreSet.FormatAndRestore)
            {
                msg = string.Format(Resources.GIDS_FormatRestoreWARNING,model);
            }
            else
            {
                msg = string.Format(Resources.GIDS_FormatWARNING_Detailed, model);
                willReboot = false;
            }

            msg = $"{msg}{nl}{nl}{Resources.GIDS_CONTINUE_Q}{nl}";

            if (willReboot)
            {
                msg = msg + nl + Resources.GIDS_waitUntilMeterReconnected + nl;
            }

            // The default button is No, so pressing Enter by accident does not erase the meter.
            MessageBoxResult res = MsgBox.Show(msg, "", MessageBoxButton.YesNo, MessageBoxImage.Question,MessageBoxResult.No);
            if (MessageBoxResult.Yes == res)
            {
                BrireTo.SDK.LorvaDex.Core.JsonResponse cmdResult;
                // call meter tab command here
                if (MeterTabVM is SlmMeterViewModelBase mvmb && mvmb.Model.MeterType.IsFullSlm())
                {
                    cmdResult = await mvmb.MeterResetCommand();
                    if (!(cmdResult?.Success == true))
                    {
                        MsgBox.Show(Resources.GIDS_FailedToResetMeterWhileFormatting);
                        return;
                    }
                    // The close flag is set only after the reset succeeds, so a failed reset
                    // leaves the tab usable. It is set before the format or restore command
                    // because the meter may reboot and drop the connection before that command
                    // returns.
                    if (willReboot) IsClosing = true;
                    // Only FormatAndRestore and FormatOnly send a second command here; for other
                    // choices cmdResult still holds the reset result, so the reset success is what
                    // gets reported.
                    switch (formatRestoreSet)
                    {
                        case FormatRestoreSet.FormatAndRestore:
                            cmdResult = await mvmb.MeterRestoreCommand();
                            break;
                        case FormatRestoreSet.FormatOnly:
                            cmdResult = await mvmb.MeterFormatCommand();
                            break;
                    }

                }
                else
                {
                    var cmd = $"/sdk?func=sendCommand&id={(int)Commands.CMD_RESET}";
                    // Unlike the full SLM path, cmdResult is dereferenced without a null check
                    // here.
                    cmdResult = await Model.SendCommandAsync(cmd, "Success");
                    if(!cmdResult.Success)
                    {
                        MsgBox.Show(Resources.GIDS_FailedToResetMeterWhileFormatting);
                        return;
                    }

                    // Same ordering as the full SLM path: the tab is only marked as closing once
                    // the reset has been accepted and before the command that may reboot the
                    // meter.
                    if (willReboot) IsClosing = true;
                    if (IsHVM200)
                    {
                        switch (formatRestoreSet)
                        {
                            case FormatRestoreSet.FormatAndRestore:
                                cmd = $"/sdk?func=sendCommand&id={(int)Commands.CMD_FORMAT_RESTORE}";
                                break;
                            case FormatRestoreSet.FormatOnly:
                                cmd = $"/sdk?func=sendCommand&id={(int)Commands.CMD_FORMAT}";
                                break;
                            case FormatRestoreSet.FormatExternal:
                                cmd = "/sdk?func=sendCommand&id=0x40021";
                                break;
                        }
                    }
                    else if (Is831C)
                    {
                        switch (formatRestoreSet)
                        {
                            case FormatRestoreSet.FormatAndRestore:
                                cmd = $"/sdk?func=cmd&p1={(byte)CommandCategory.ONE_STOP_FORMAT_RESET}&p2={(byte)FormatOneStopResetCommand.FormatRestore}&id={(int)CmdKeys.ONE_STOP_FORMAT_RESET}";
                                break;
                            case FormatRestoreSet.RestoreOnly:
                                cmd = $"/sdk?func={(int)Messages.RESTORE_INTERNAL}&p1={(byte)RestoreInternalType.EXTERNAL}&p2={(byte)RestoreInternalOption.SAVE_CALIBRATION_VALUES}";
                                break;
                            case FormatRestoreSet.FormatOnly:
                            // The default label shares this branch with FormatOnly, so any
                            // unlisted choice, including RestoreOnly's neighbours, falls back to a
                            // plain format.
                            default:
                                cmd = $"/sdk?func=cmd&p1={(byte)CommandCategory.ONE_STOP_FORMAT_RESET}&p2={(byte)FormatOneStopResetCommand.Format}&id={(int)CmdKeys.ONE_STOP_FORMAT_RESET}";
                                break;
                            case FormatRestoreSet.FormatExternal:
                                cmd = $"/sdk?func=cmd&p1={(byte)CommandCategory.ONE_STOP_FORMAT_RESET_NOWIFI}&p2={(byte)FormatOneStopResetCommand.Format}&id={(int)CmdKeys.ONE_STOP_FORMAT_RESET}";
                                break;
                        }
                    }
                    else
                    {
                        cmd = $"/sdk?func=sendCommand&id={(int)Commands.CMD_FORMAT}";
                    }

                    cmdResult = await Model.SendCommandAsync(cmd, "Success");
                }

                var result = cmdResult.Success;

                // An IoError result is treated as the command having been sent, since the meter
                // can drop the link while formatting; it is reported as information, not failure,
                // and is checked before the plain success flag.
                if((string)cmdResult.Json?[(object)"ResultName"] == "IoError")
                {
                    MsgBox.Show(formatRestoreSet == FormatRestoreSet.FormatAndRestore ? Resources.GIDS_FORMAT_RESTORE_SENT_TO_METER : Resources.GIDS_FORMAT_SENT_TO_METER, Resources.GIDS_SENT_COMMAND, MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else if (!result)
                {
                    MsgBox.Show(formatRestoreSet == FormatRestoreSet.FormatAndRestore ? Resources.GIDS_FORMAT_RESTORE_UNSUCCESSFUL : Resources.GIDS_FORMAT_UNSUCCESSFUL);
                }

                // Closing the tab depends only on willReboot, not on the command result, so the
                // tab closes even after a reported failure.
                if(willReboot)//close this tab
                {
                    WeakReferenceMessenger.Default.Send(new MessagePayload("CloseActiveTabQuietly", Header));
                }
        }
        }

        // moved from MeterViewModel.4.cs
        public async Task MeterLeftButtonCommand()
        {
            string cmd = $"/sdk?func=sendKeyCommand&id={(int)KbCommands.LEFT}";
            await Model.SendCommandAsync(cmd, "Success");
            // Each key press waits cmdDelay after sending so consecutive presses reach the meter
            // in order.
            await Task.Delay(cmdDelay);
        }

        // moved from MeterViewModel.4.cs
        public async Task MeterUpButtonCommand()
        {
            string cmd = $"/sdk?func=sendKeyCommand&id={(int)KbCommands.UP}";
            await Model.SendCommandAsync(cmd, "Success");
            await Task.Delay(cmdDelay);
        }

        // moved from MeterViewModel.4.cs
        public async Task MeterRightButtonCommand()
        {
            string cmd = $"/sdk?func=sendKeyCommand&id={(int)KbCommands.RIGHT}";
            await Model.SendCommandAsync(cmd, "Success");
            await Task.Delay(cmdDelay);
        }

        // moved from MeterViewModel.4.cs
        public async Task MeterDownButtonCommand()
        {
            string cmd = $"/sdk?func=sendKeyCommand&id={(int)KbCommands.DOWN}";
            await Model.SendCommandAsync(cmd, "Success");
            await Task.Delay(cmdDelay);
        }

        // moved from MeterViewModel.4.cs
        public async Task MeterEnterCommand()
        {
            string cmd = $"/sdk?func=sendKeyCommand&id={(int)KbCommands.ENTER}";
            BrireTo.SDK.LorvaDex.Core.JsonResponse cmdResult =
                await Model.SendCommandAsync(cmd, "Success");
            var result = cmdResult.Success;
            await Task.Delay(cmdDelay);
        }

        // moved from MeterViewModel.4.cs
        public async Task MeterToolsCommand()
        {
            string cmd = $"/sdk?func=sendKeyCommand&id={(int)KbCommands.TOOLS}";
            await Model.SendCommandAsync(cmd, "Success");
            await Task.Delay(cmdDelay);
        }

        // moved from MeterViewModel.4.cs
        public async Task MeterResetButtonCommand()
        {
            string cmd = $"/sdk?func=sendKeyCommand&id={(int)KbCommands.RESETBUTTON}";
            await Model.SendCommandAsync(cmd, "Success");
            await Task.Delay(cmdDelay);
        }

        // moved from MeterViewModel.4.cs
        public async Task MeterLeftSoftkeyCommand()
        {
            string cmd = $"/sdk?func=sendKeyCommand&id={(int)KbCommands.SOFTKEYLEFT}";
            await Model.SendCommandAsync(cmd, "Success");
            await Task.Delay(cmdDelay);
        }

        // moved from MeterViewModel.4.cs
        public async Task MeterMiddleSoftkeyCommand()
        {
            string cmd = $"/sdk?func=sendKeyCommand&id={(int)KbCommands.SOFTKEYMIDDLE}";
            await Model.SendCommandAsync(cmd, "Success");
            await Task.Delay(cmdDelay);
        }

        // moved from MeterViewModel.4.cs
        public async Task MeterRightSoftkeyCommand()
        {
            string cmd = $"/sdk?func=sendKeyCommand&id={(int)KbCommands.SOFTKEYRIGHT}";
            await Model.SendCommandAsync(cmd, "Success");
            await Task.Delay(cmdDelay);
        }

        // moved from MeterViewModel.4.cs
        /// <summary>
        /// NoEnter Command sends a right key press followed by an enter after 100 ms
        /// </summary>
        public async Task<bool> MeterNoEnterCommand()
        {
            //send right key then enter key
            string cmd = $@"/sdk?func=sendKeyCommand&id={(int)KbCommands.RIGHT}";
            BrireTo.SDK.LorvaDex.Core.JsonResponse cmdResult =
                await Model.SendCommandAsync(cmd, "Success");
            // Enter is sent only when the right key was accepted; the 100 ms gap lets the meter
            // act on the first key.
            if (cmdResult.Success)
            {
                await Task.Delay(100);
                cmd = $@"/sdk?func=sendKeyCommand&id={(int)KbCommands.ENTER}";
                cmdResult = await Model.SendCommandAsync(cmd, "Success");
            }
            // The error text comes from whichever command ran last, the right key or the enter
            // key.
            if (!cmdResult.Success)
            {
                sLastCommandError = cmdResult.ErrorMsg;
            }

            return cmdResult.Success;
        }

        // moved from MeterViewModel.7.cs
        private void UpdateStatus(StatusType type, JObject jsonObject)
        {
            if (jsonObject == null) throw new ArgumentNullException(nameof(jsonObject));

            SlmStatusItem theItem = null;
            var start = DateTime.MinValue;
            var msg = DateTime.MinValue;
            var start2 = DateTime.MinValue;
            var end2 = DateTime.MinValue;
            var sw = Stopwatch.StartNew();
            var statusComponent = MainWindow.MasterStatusObjectList.StatusComponentList;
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
            PcTime = DateTime.Now;

            if (jsStatus != null)
            {
                sw.Restart();
                // The settings view receives every status packet, and it is passed through the
                // dispatcher because JsSettingsMount belongs to the UI thread.
                _dispatcherHelper.CheckBeginInvokeOnUi(() => { JsSettingsMount.SetStatus(jsStatus); });

                try
                {
                #region BATCH PROPERTIES

                    // nMode values outside 0..3 mark the packet as bad. A bad packet skips the
                    // indicator handling but still goes through the time and status sections.
                    var bad = (int)(jsStatus["nMode"] ?? -1) < 0 || (int)(jsStatus["nMode"] ?? -1) > 3;

                    if (Is831C || IsHVM200)
                    {
                        if (jsStatus["indicators"] != null && !bad)
                        {
                            Indicators = (Indicator)(uint)(jsStatus["indicators"] ?? 0);

                            if (Indicators != 0)
                            {
                                // The two bits in 0x06000000 are compared with the previous poll.
                                // Any change stops the audio stream and reloads system and active
                                // settings, so settings are fetched once per change and not on
                                // every poll.
                                var curBatchPropsStatus = (uint)Indicators & 0x06000000;

                                #region Batch Properties

                                // Is device in DigitalAudio streaming mode?
                                if (curBatchPropsStatus != _lastPropStatus)
                                {
                                    _lastPropStatus = curBatchPropsStatus;

                                    Model.KillAudioStream(AudioStreamKillCause.PropertiesRefresh);

                                    Model.flagRefreshSettings =
                                          RefreshSettingsFlags.System | RefreshSettingsFlags.Measurement;
                                    Model.GetAllProperties();
                                }
                                #endregion

                                #region Audio Streaming
                                // If the meter has stopped digital audio but the PC is still
                                // streaming, the PC stream is stopped too.
                                if (((int)Indicators & (int)Indicator.StreamingAudio) == 0)
                                {
                                    if (Model.StreamingAudio)
                                        Model.KillAudioStream(AudioStreamKillCause.MeterUuiStatus);
                                }

                                if (((int)Indicators & (int)Indicator.StreamingAudio) == (int)Indicator.StreamingAudio)
                                {
                                    // Each property is written only when it changes, so no change
                                    // notification fires on every poll.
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

                    if (bad)
                    {
                        ConsoleHelper.WriteLine($"{DateTime.Now:dd HH:mm:ss.fffff}: Bogus Status");
                    }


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

                    var HVM_DATE_FMT = "dd MMM yyyy HH:mm:ss";

                    if (Model.Is831C)
                        HVM_DATE_FMT += " x";

                    // The seconds must come after SlmConstants.Y2K_SECS_SINCE_1970, so an unset or
                    // reset RTC is not shown as a real date.
                    if (flag && tvSecs > SlmConstants.Y2K_SECS_SINCE_1970)
                    {
                        // Clock values between these two bounds are treated as not set, and the
                        // whole time block is skipped. The time rows then keep their previous
                        // values.
                        if (tvSecs < 1483203600u ||
                            tvSecs > 1483228800u)
                        {
                            // The stopwatch was restarted when the status arrived. Stopping it
                            // here gives the local part of the compensation, and the same count is
                            // shown later as "L".
                            sw.Stop();

                            // The meter time is moved forward by the estimated delay since the
                            // meter read its clock. That delay is the tv_usec value in ms, plus
                            // the time spent here, plus half the average round trip. Example: with
                            // tv_usec = 250000, 40 ms elapsed and CommandAverage = 600000, the
                            // shift is 250 + 40 + 30 = 320 ms. When tv_usec is 0, no shift is
                            // applied.
                            var compensate = tvUSecs > 0
                                ? (int)(tvUSecs / 1000) + (int)sw.ElapsedMilliseconds + (int)(CommandAverage / 10000UL / 2)
                                : 0;

                            var meterTimeAtRecord = SlmConstants.Epoch.AddSeconds(tvSecs);
                            var meterTimeOffset = new TimeSpan(0, 0, 0, 0, compensate);

                            var mtVal = NodaTime.LocalDateTime.FromDateTime(meterTimeAtRecord + meterTimeOffset);
                            // GetZoneOrNull returns null for an id that Tzdb does not know.
                            // mtDate.Id below is read without a null check.
                            var mtDate = DateTimeZoneProviders.Tzdb.GetZoneOrNull(zoneId);

                            // InZoneLeniently maps local times that are skipped or repeated at a
                            // DST change to a valid instant instead of throwing.
                            var mZoned = mtVal.InZoneLeniently(mtDate);

                            var pcVal = NodaTime.LocalDateTime.FromDateTime(PcTime);
                            var pcZone = DateTimeZoneProviders.Tzdb.GetSystemDefault();
                            var pcZoned = pcVal.InZoneLeniently(pcZone);

                            // update Meter Timezone
                            var windowsMeterTimeZone = IanaToWindowsZoneId(mtDate.Id);
                            var windowsMachineTimeZone = IanaToWindowsZoneId(pcZone.Id);

                            if (windowsMeterTimeZone != MeterWinZoneId)
                                MeterWinZoneId = windowsMeterTimeZone;

                            msg = pcZoned.ToDateTimeUtc();
                            start = mZoned.ToDateTimeUtc();

                            meterValue = mZoned.ToString(HVM_DATE_FMT, CultureInfo.InvariantCulture);

                            theItem = statusComponent.Where(x => x.ItemID == SlmStatusItem.ID.INST_TIME).FirstOrDefault();
                            theItem.Value = meterValue;

                            theItem = statusComponent.Where(x => x.ItemID == SlmStatusItem.ID.INST_TIME_ZONE).FirstOrDefault();
                            if (Model.Is831C)
                            {
                                var offsetStr = mZoned.Offset.ToString("m", null);
                                meterValue = $"{zoneId} (GMT{offsetStr})";
                                theItem.Value = meterValue;
                            }

                            // The meter time-zone row appears only on the 831C, and only when the
                            // meter and PC map to different Windows zones.
                            theItem.ShowInMaxNormalView = (Model.Is831C && windowsMeterTimeZone != windowsMachineTimeZone);

                            meterValue = pcZoned.ToString(HVM_DATE_FMT, CultureInfo.InvariantCulture);

                            theItem = statusComponent.Where(x => x.ItemID == SlmStatusItem.ID.PC_TIME).FirstOrDefault();
                            theItem.Value = meterValue;

                            // A positive delta means the PC clock is ahead of the meter. Both
                            // sides are first converted to UTC, so different time zones do not
                            // count as drift.
                            LastDelta = msg - start;
                            UpdateDelta(LastDelta);

                            // The running average is shown only after more than 10 samples. Until
                            // then, the latest single delta stands in for it.
                            var tsTmp = DeltaCount > 10 ? TimeSpan.FromTicks(DeltaAverage) : LastDelta;

                            theItem = statusComponent.Where(x => x.ItemID == SlmStatusItem.ID.DELTA_TIME).FirstOrDefault();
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
                    _ = nre.Message;
                    _logGeneral.Error(nre);
                    // The exception is logged and then rethrown, so the caller still sees the
                    // failure.
                    throw; // allows us to view the debug output window at time of null reference exception
                }
                catch (Exception er)
                {
                    _ = er.Message;
                    _logGeneral.Error(er);
                    throw;
                }
                sw.Reset();

                #endregion // BATCH PROPERTIES

                #region STATUS PROPERTIES

                #region Meter Instrument Mode
                // A missing nMode throws here, outside any catch in this method.
                flag = int.TryParse(jsStatus["nMode"].ToString(), out meteriMode);

                if (flag)
                {
                    int i = meteriMode;

                    bool useAudCalInterpreter = false;
                    MeterInstrumentMode = (InstrumentMode)i;
                    theItem = statusComponent.Where(x => x.ItemID == SlmStatusItem.ID.OPS_MODE).FirstOrDefault();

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
                        IsAudCalMode = InstrumentMode.AudCal == MeterInstrumentMode;

                        IsDataManagerTabVisible = false;

                        if (Model.Is831)
                        {
                            switch (MeterInstrumentMode)
                            {
                                case InstrumentMode.Slm:
                                    theItem.Value = "SLM";

                                    // Audio streaming is offered only in SLM mode, and only when
                                    // the audio option bit is set in both the option flags and the
                                    // option mask.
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
                                    // An unknown mode keeps whatever text the row already shows,
                                    // and falls back to "UNKNOWN" only when it is empty.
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

                    IsAudioStreamTabVisible = useAudCalInterpreter;

                    // A change of mode string for a non-HVM meter requests fresh config-manager
                    // files and a preset refresh. The first change away from "UNKNOWN" only
                    // records the mode.
                    if (theItem.Value != previousMeterMode && !Model.IsHvm)
                    {
                        if (previousMeterMode != "UNKNOWN")
                        {
                            WeakReferenceMessenger.Default.Send(new MessagePayload("UpdateConfigManagerFiles", this));
                            // The message loop is pumped while waiting, so the UI stays responsive
                            // and the file update can start before the presets refresh.
                            MessagePump.SleepWithPump(200);
                        }

                        previousMeterMode = theItem.Value;
                        refreshPresetsRequired = true;
                    }
                }
                #endregion

                #region Run Flags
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

                    MeterDataViewActive = !Convert.ToBoolean(meteruiStatusFlags & (uint)MeterStatusFlags.SetupModeActive);
                }
                #endregion

                // Any failure in the memory, USB or file sections is swallowed here, so the
                // miscellaneous rows below are still filled.
                try
                {
                    #region Memory Manager
                    flag = uint.TryParse(jsStatus["free_mem_kb"].ToString(), out meteruiFreeMemory);

                    if (flag)
                    {
                        flag = uint.TryParse(jsStatus["total_mem_kb"].ToString(), out meteruiTotalMemory);
                        {
                            if (flag && meteruiTotalMemory > 0)
                            {
                                // While an 831C reports the Download state, the memory rows show
                                // maintenance text instead of numbers.
                                if (Model.Is831C && jsStatus["uiMeterState"] != null &&
                                    (int)jsStatus["uiMeterState"] == (int)MeterOperationState.Download)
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

                                    // A zero value on either side leaves the percentage at 0, so
                                    // no division by zero happens.
                                    if (meteruiFreeMemory > 0 && meteruiTotalMemory > 0)
                                    {
                                        // The free space is shown as a whole percentage of the
                                        // total and truncated. For example, 512000 of 2048000 kB
                                        // gives 25%.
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
                    theItem = statusComponent.Where(x => x.ItemID == SlmStatusItem.ID.USB_DRIVE).FirstOrDefault();

                    if (Model.Is831C)
                    {
                        theItem.ShowInMaxNormalView = true;

                        int ok;

                        // Check to see which flavor of USB storage the firmware is using... NONE, SINGLE, MULTI ...
                        if (Model.SystemPropsJson?["TAG_USB_STORAGE"] is not null)
                        {
                            ok = (int)Model.SystemPropsJson.SelectToken("TAG_USB_STORAGE");

                            // Only the multi-storage firmware distinguishes primary and active USB
                            // drives. Other firmware reports only whether a drive is present.
                            var hasMultiUsbMSD = ok == (int)UsbStorageType.Multi;

                            ok = 0;
                            theItem.Value = "Unknown";

                            // The USB state bits are read from the same indicators field used for
                            // the batch properties above.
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
                    // This is fire-and-forget, so UpdateStatus returns before any notice is
                    // handled. Exceptions inside the task never reach the surrounding catch.
                    Task.Run(async () =>
                    {
                        if (Model.Is831C == true)
                        {
                            NotificationID? notifID = null;

                            try
                            {
                                // Only the low 24 bits identify the notice, so the upper byte is
                                // masked off before the value is compared with NotificationID. A
                                // missing notifID reads as 0 after the mask.
                                notifID = (NotificationID?)((uint)(jsStatus["notifID"] ?? (uint)0) & 0x00FFFFFF);
                            }
                            catch (Exception ex) // may not be ready yet... this is a valid scenario
                            {
                                _ = ex.Message;
                                notifID = null;
                            }

                            if (notifID is not null && notifID != NotificationID.None)
                            {
                                var haveLock = true;

                                // Only one pool task at a time may acknowledge a notice. A poll
                                // that arrives while _handleNotif is false sees haveLock false and
                                // skips the notice entirely, so a repeated notice is not
                                // acknowledged twice.
                                lock (mutext)
                                {
                                    if (_handleNotif == false)
                                        haveLock = false;

                                    // Taking the flag and testing it happen under the same lock.
                                    // This keeps two overlapping polls from both seeing true.
                                    _handleNotif = false; // Get the lock!
                                }

                                if (haveLock)
                                {
                                    // The two-second pause runs on the pool thread started below,
                                    // not on the caller, so the status poll is not held up. The
                                    // jsStatus it reads afterwards is still the object captured
                                    // from this poll.
                                    Thread.Sleep(2000);

                                    var notifFlags = (uint)jsStatus["notifFlags"];

                                    if (notifID == NotificationID.FileOperationComplete) // File Transfer Complete
                                    {
                                        // Acknowledging a notice sends back the same id and the
                                        // meter's notifFlags as the code. For a completed file
                                        // operation, the data file list is then reloaded.
                                        await Model.SendCommandAsync($"/sdk?func=acknotif&id={(uint)notifID}&code={notifFlags}", "Success");
                                        RefreshDataFileList();
                                    }
                                    else if (notifID == NotificationID.FileOperationFailures) // File Transfer failed for some reason
                                    {
                                        MsgBox.Show(LDStrings.GIDS_FILE_OPERATION_ERROR);
                                        await Model.SendCommandAsync($"/sdk?func=acknotif&id={(uint)notifID}&code={notifFlags}", "Success");
                                    }

                                    // The flag is handed back only by the task that took it. An
                                    // exception thrown before this point, for example from
                                    // SendCommandAsync, would leave _handleNotif false and block
                                    // every later notice.
                                    lock (mutext)
                                    {
                                        // Return the lock when done
                                        _handleNotif = true;
                                    }
                                }
                            }
                        }
                    });
                    #endregion *  FILE OPERATION MANAGER

                    // ReSharper disable once ConvertIfStatementToSwitchStatement
                    #region Meter Data File List
                    flag = int.TryParse(jsStatus["file_count"].ToString(), out meteriFileCount);

                    if (flag && meteriFileCount >= 0)
                    {
                        // Counts at or above the limit (200000 on HVM200, 15000 otherwise) leave
                        // the file count row unchanged. A change in the count still triggers a
                        // list refresh.
                        var FILE_LIMIT = IsHVM200 == true ? 200000 : 15000;

                        if (meteriFileCount < FILE_LIMIT)
                        {
                            theItem = statusComponent.Where(x => x.ItemID == SlmStatusItem.ID.NUM_RECORDS).FirstOrDefault();
                            theItem.Value = $"{meteriFileCount:D1} {LDStrings.GIDS_FILES}";
                        }

                        if (meteriFileCount != previousFileCount)
                        {
                            previousFileCount = meteriFileCount;
                            refreshFileListRequired = true;
                            // The pagination bindings depend on the file count, so they are
                            // notified when the count changes.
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

                theItem = statusComponent.Where(x => x.ItemID == SlmStatusItem.ID.DATA_VALID).FirstOrDefault();
                theItem.Value = runFlags_dataValid ? "valid" : "not valid";


                theItem = statusComponent.Where(x => x.ItemID == SlmStatusItem.ID.DATA_STORED).FirstOrDefault();
                theItem.Value = runFlags_dataStored ? "no data" : "unstored data";

                theItem = statusComponent.Where(x => x.ItemID == SlmStatusItem.ID.DATA_WAIT).FirstOrDefault();
                theItem.Value = runFlags_dataWait ? "pending" : "----";

                theItem = statusComponent.Where(x => x.ItemID == SlmStatusItem.ID.DATA_RESET).FirstOrDefault();
                theItem.Value = runFlags_dataReset ? "reset" : "----";

                theItem = statusComponent.Where(x => x.ItemID == SlmStatusItem.ID.STATUS_FLAGS).FirstOrDefault();
                theItem.Value = $"{meteruiStatusFlags:X8}";

                theItem = statusComponent.Where(x => x.ItemID == SlmStatusItem.ID.RUN_FLAGS).FirstOrDefault();
                theItem.Value = $"{meteruiRunFlags:X8}";

                theItem = statusComponent.Where(x => x.ItemID == SlmStatusItem.ID.COMMS_LATENCY).FirstOrDefault();
                // The round-trip average is divided by 10,000 to show milliseconds, the same scale
                // used in the time compensation.
                theItem.Value = string.Format("RTT: {0:D4} milliseconds", CommandAverage / 10000UL);

                #endregion // MISCELLANEOUS

                #endregion // STATUS PROPERTIES
            }
            else
            {
                // A poll without a Status block counts as a lost poll.
                ++lostConnectionCounter;
            }

            // GET STATUS PROPERTIES THAT CHANGE INFREQUENTLY
            try
            {
                // Slow polls also fill the rows that rarely change: connection, model, serial
                // number, firmware, battery, supply, lock and preamp.
                if (StatusType.Slow == type)
                {
                    if (jsStatus != null)
                    {
                        // NOTE Bug Report: Device Suddenly No Longer Working
                        // It turns out that when the main window terminates the connection thread, the device never regains control of the socket,
                        // so the device still thinks the PC Update is still actively monitoring the connection.  I keep the cached object in the
                        // Model and update it here in the meter view model.
                        Model.Connection.CachedStatusJsonObject = jsonObject;
                        Model.StatusJson = jsonObject;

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
                        var tmpStr = theItem.Value as string;

                        if (tmpStr is not null && tmpStr != MeterFirmwareVersion)
                        {
                            tmpStr = jsStatus["fw_ver"].ToString();
                            theItem.Value = tmpStr;
                            MeterFirmwareVersion = tmpStr;
                        }

                        theItem = statusComponent.Where(x => x.ItemID == SlmStatusItem.ID.INT_ET_FW_VER).FirstOrDefault();
                        theItem.Value = _intEtFwVersion;
                        theItem.ShowInMaxNormalView = _intEtConnected;

                        // Ensure that the sHldVersion string is not Empty in order to prevent the status window from being populated
                        // with incorrect data after the meter has been power cycled AFTER a previous connection has been established with the meter.
                        if (!IsHVM && string.IsNullOrEmpty(_intEtFwVersion))
                        {
                            var tmp = string.Empty;
                            var j = 0;

                            // This waits up to 10 × 50 ms for system properties to arrive, and
                            // blocks the calling thread meanwhile.
                            while (Model.SystemPropsJson is null && j < 10)
                            {
                                j++;
                                Thread.Sleep(50);
                            }

                            if (Model.SystemPropsJson is not null)
                            {
                                var ipAddress = DoDNSLookup(IpAddress);

                                var tmpSerNumber = (string)Model.SystemPropsJson["TAG_IP_ADDRESS"];

                                _hldVersion = jsStatus["sHldVersion"].ToString();
                                IsINT_ET = (bool?)jsStatus["INT_ET"];

                                // Integrated-Ethernet firmware is reported only when the meter's
                                // own IP matches the address being used, or on an 831A, and then
                                // only over UDP. Every other case is marked "noIntEt", so this
                                // lookup is not repeated.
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
                        if (Is831)
                        {
                            var uiStatus_flags = (uint?)jsStatus["uiStatusFlags"];
                            var mask_check = UInt32.MaxValue;

                            switch(Model.Connection.ConnectionType)
                            {
                                case ConnectionType.TCPIP:
                                case ConnectionType.UDP:
                                    mask_check = (uint)MeterStatusFlags.LockUI; break;
                                case ConnectionType.USB: mask_check = (uint)MeterStatusFlags.LockConnect; break;
                                case ConnectionType.Serial: mask_check = (uint)MeterStatusFlags.LockSerial; break;
                                case ConnectionType.AirLink: break;
                                default: break;
                            }
                            // When the lock bit matching the current link is clear, the meter is
                            // asked to lock its UI. AirLink and unknown links check all bits, so
                            // they are locked whenever any status bit is clear.
                            if (uiStatus_flags != null && (uiStatus_flags & mask_check) == 0)
                            {
                                JObject jsout = null;
                                ((IMeter)Model).GetJSON("/sdk?func=lockui&lock=true", "Success", out jsout);
                            }

                        }
                        flag = float.TryParse(jsStatus["fBatVolt"].ToString(), out meterfValue);

                        if (flag)
                        {
                            var tmp2 = meterfValue;
                            theItem = statusComponent.Where(x => x.ItemID == SlmStatusItem.ID.BAT_VOLTAGE).FirstOrDefault();

                            if (IsHVM)
                            {
                                // On the HVM200 the battery value is a charge percentage. It is
                                // shown in the charge row, and the voltage row is hidden.
                                if (IsHVM200)
                                {
                                    theItem.ShowInMaxNormalView = false;
                                    theItem.ShowInMinView = false;
                                    var tmpstr = "";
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
                        // A missing fExtVolt is read as 0.
                        flag = float.TryParse((jsStatus["fExtVolt"] ?? (float)0).ToString(), out meterfValue);

                        if (flag)
                        {
                            var tmp = meterfValue;

                            if (IsHVM)
                            {
                                theItem = statusComponent.Where(x => x.ItemID == SlmStatusItem.ID.EXT_VOLTAGE)
                                                         .FirstOrDefault();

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
                                var lock_voltage = 0f;
                                if (Model.SystemPropsJson is not null && Model.SystemPropsJson["TAG_POWER_EXT_SHUTOFF"] is not null)
                                    lock_voltage = (float)Model.SystemPropsJson["TAG_POWER_EXT_SHUTOFF"];

                                // At or above the external shutoff voltage, the external supply is
                                // shown. Below it, the USB voltage is shown instead. With no
                                // shutoff property, the threshold is 0, so the external row always
                                // wins.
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

                                        // Unknown lock values leave the row text and lockMode from
                                        // the previous poll.
                                        default:
                                            break;
                                    }
                                }
                            }
                        }
                        #endregion  // LOCKMODE, LDStrings.GIDS_LOCKED

                        #region Preamp

                        // All preamp detail rows are hidden first. Each is shown again only when
                        // its data arrives, so the rows of a removed preamp disappear.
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
                            EnableCalCheckButtonIfCorrectPreamp(preamp);

                            // Calibration settings are reloaded only when a new, non-empty preamp
                            // name appears.
                            if (!string.IsNullOrEmpty(preamp) && preamp != previousPreamp)
                            {
                                previousPreamp = preamp;
                                GetCalSettingsFromMeter();
                            }

                            var preampData = (JObject)jsStatus["preampData"];

                            // Check for OKness and that we are a sound level meter ...
                            if (preampData is not null && Is831)
                            {
                                var _unitsStr = "° C";
                                var _tmpStr = "-----";

                                // Validate the Units of temperature that will be used in the displayed text
                                // the format from the response is:Units: {Celsius, Fahrenheit}
                                flag = int.TryParse(preampData["units"].ToString(), out meteriMode);

                                if (flag && meteriMode == (int)TemperatureUnits.Fahrenheit)
                                    _unitsStr = "° F";

                                // SERIAL NUMBER
                                flag = uint.TryParse(preampData["serialNum"].ToString(), out meteruValue);

                                if (flag)
                                {
                                    var tmp3 = (uint)meteruValue;
                                    theItem = statusComponent.Where(x => x.ItemID == SlmStatusItem.ID.PREAMP_SERNUM).FirstOrDefault();
                                    theItem.Value = 0 < tmp3 ? $"{tmp3}" : _tmpStr;
                                    theItem.ShowInMaxNormalView = true;
                                }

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
                                    // The heater state is shown only when the version just parsed
                                    // is positive. A failed parse leaves meterfValue at 0 and
                                    // shows dashes.
                                    theItem.Value = 0 < meterfValue ? preampData["heater"].ToString() : _tmpStr;
                                    theItem.ShowInMaxNormalView = true;
                                }

                                theItem = statusComponent.Where(x => x.ItemID == SlmStatusItem.ID.PREAMP_TEMPERATURE).FirstOrDefault();
                                meterfValue = SlmConstants.InvalidVal;
                                flag = float.TryParse(preampData["temp"].ToString(), out meterfValue);
                                // Readings at or within 0.05 of SlmConstants.InvalidVal are treated
                                // as no reading and shown as dashes.
                                theItem.Value = flag && meterfValue > SlmConstants.InvalidVal + 0.05 ? preampData["temp"] + _unitsStr : _tmpStr;
                                theItem.ShowInMaxNormalView = true;

                                // REL HUMIDITY
                                theItem = statusComponent.Where(x => x.ItemID == SlmStatusItem.ID.PREAMP_RELHUMIDITY).FirstOrDefault();
                                // The percent sign is removed before parsing, but the original
                                // text is what gets shown.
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
                        ++lostConnectionCounter;
                    }

                    lostConnectionCounter = 0;
                }
            }
            catch (Exception er)
            {
                _ = er.Message;
            }

            // One refresh of the data file list covers both a changed file count and a changed
            // mode. It is skipped while another refresh is pending.
            if ((refreshFileListRequired || refreshPresetsRequired) && RefreshFileListPending == false)
            {
                Task.Factory.StartNew(() =>
                {
                    RefreshDataFileList();
                });
            }

            // The panel is rebuilt on the UI thread, because this method may run on a polling
            // thread.
            _dispatcherHelper.CheckBeginInvokeOnUi(() => { LoadStatusList(MeterStatusList, statusTileSize); });
        }

        // moved from MeterViewModel.8.cs
        public void InterposeEncryption(string message, Action<string> callback)
        {
            JObject res;
            byte[] data = null;
            string postdata = "";
            string response = "";
            var logger = Ioc.Default.GetService<ILogProvider>();
            Connection ConnConfigure = new Connection();
            ConnConfigure.Host = SlmConstants.IPv4Localhost;
            ConnConfigure.Port = MainWindowViewModel.SetupManager.Port;
            ConnConfigure.BaseUrl = string.Format("{0}://{1}:{2}", 
                MainWindowViewModel.SetupManager.Port == SlmConstants.DefaultSecurePort ? "https" : "http", 
                SlmConstants.IPv4Localhost, 
                MainWindowViewModel.SetupManager.Port);
            ConnConfigure.ConnectionType = ConnectionType.Http;
            NewMeterModel pcMeterModel = new NewMeterModel(ConnConfigure, logger);

            // The message is expected as "...(first:second)". The text between '(' and the first
            // ':' after it becomes postdata, such as the SSID or tag name, and the text between
            // the first ':' and the next ')' becomes response, the password or JSON. For
            // "AddWifi(Home:pw1)" this gives postdata "Home" and response "pw1". A value
            // containing ':' or ')' is cut at that character.
            if (message.IndexOf('(') >= 0 )
            {
                postdata = message.Substring(message.IndexOf('(') + 1);
                if (postdata.IndexOf(':') >= 0)
                {
                    postdata = postdata.Substring(0, postdata.IndexOf(':'));
                }
            }
            if (message.IndexOf(':') >= 0)
            {
                response = message.Substring(message.IndexOf(':') + 1);
                if (response.IndexOf(')') >= 0)
                {
                    response = response.Substring(0, response.IndexOf(')'));
                }
            }

            if (message.Contains("AddWifi"))
            {
                // Only Is831C meters get the WiFi password encoded through the local service, and
                // an empty password is sent as is. SSID and password are concatenated into JSON
                // unescaped, so a quote in either breaks the body.
                if (Is831C && response != "")
                    response = pcMeterModel.GetBase64String("/sdk?func=encode&b64=true", response);
                var json = "{" + "\"ssid\":\"" + postdata + "\", \"password\":\"" + response + "\"" + "}";
                data = Encoding.ASCII.GetBytes(json);
                if (Model.GetJSON("/sdk?func=AddWifi", data, "Success", out res))
                {
                    if (callback != null)
                        callback("setupNets();");
                }
                else
                {
                    if (callback != null)
                        callback("alert(\"Error adding WiFi.\");");
                }
            }
            else
            {
                if (message.Contains("SendProperty"))
                {
                    // Property sends run in the background with no callback, so the page is never
                    // told whether the password was stored.
                    _ = Task.Run(() =>
                    {
                        if (message.Contains("TAG_SFTP_PASSWORD"))
                        {
                            response = RClone.EncryptPassword(response);
                            data = Encoding.ASCII.GetBytes(response);
                            // The SFTP password uses the RClone encryption with type 0x6, while
                            // the SMTP password below is base64-encoded by the local service with
                            // type 0xC. Each tag must keep its own pairing.
                            Model.GetJSON($"/sdk?func=setproperty&tagid={(uint)TagIds.TAG_SFTP_PASSWORD}&type={(uint)0x6}", data, "Success", out res);

                        }
                        else if (message.Contains("TAG_SMTP_PASSWORD"))
                        {
                            response = pcMeterModel.GetBase64String("/sdk?func=encode&b64=true", response);
                            data = Encoding.ASCII.GetBytes(response);
                            Model.GetJSON($"/sdk?func=setproperty&tagid={(uint)TagIds.TAG_SMTP_PASSWORD}&type={(uint)0xC}", data, "Success", out res);

                        }
                    });
                }
                else if (message.Contains("SendTestEmail"))
                {
                    JObject json = null;
                    try
                    {
                        // The test e-mail body must be a JSON object. If parsing fails, nothing is
                        // sent and no callback is made. Unlike AddWifi, callback is not
                        // null-checked on this path.
                        json = JObject.Parse(response);
                        response = (string)json["password"];
                    }
                    catch
                    {
                        json = null;
                    }

                    if (json != null)
                    {
                        if (!string.IsNullOrEmpty(response))
                        {
                            json["password"] = pcMeterModel.GetBase64String("/sdk?func=encode&b64=true", response);
                        }

                        response = json.ToString(Newtonsoft.Json.Formatting.None);
                        data = Encoding.ASCII.GetBytes(response);
                        if (Model.GetJSON("/sdk?func=sendtestemail", data, "Success", out res))
                        {
                            callback("testEmailStatus()");
                        }
                        else
                        {
                            callback("sendTestEmailFail()");
                        }
                    }
                }
            }
        }

        // moved from MeterViewModel.8.cs
        public Task DoCloudStorageConfigure(string message, Action<string> msgBoxCB)
        {
            // The message must be a JSON object. A missing "type" maps to value 0. An unknown type
            // leaves json null, so the authorization-failure text is shown.
            return Task.Run(async () =>
            {
                var args = JObject.Parse(message);
                var type = (CloudStorage)((int?)args["type"] ?? 0);

                var json = (string)null;
                var authMessage = Resources.GIDS_METER_AUTHORIZATION_FAILURE;

                switch (type)
                {
                    case CloudStorage.SFTP:
                        var password = (string)args["password"];
                        // The SFTP password is only encrypted when flagged as new; otherwise it is
                        // assumed to be already encrypted and is passed through. The port defaults
                        // to "22".
                        if ((bool?)args["newpassword"] ?? false)
                        { 
                            password = RClone.EncryptPassword(password); 
                        }

                        json = RClone.ConfigureSFTP((string)args["host"], (string)args["user"], password, (string)args["port"] ?? "22");
                        break;

                    case CloudStorage.Dropbox:
                        json = await RClone.AuthorizeDropbox();
                        break;

                    case CloudStorage.GoogleDrive:
                        json = RClone.ConfigureGoogleDrive();
                        break;
                }

                if (!string.IsNullOrEmpty(json))
                {
                    var data = Encoding.ASCII.GetBytes(json);
                    // The three calls run in order and stop at the first failure: set the storage
                    // type, latch it, then write the storage settings. A failure partway can leave
                    // the type changed without matching settings.
                    if (Model.GetJSON($"/sdk?func=setproperty&tagid={(uint)TagIds.TAG_CLOUD_STORAGE_TYPE}&type={(uint)TagTypes.TypeInt32}&value={(uint)type}", "Success", out args) &&
                        Model.GetJSON("/sdk?func=latchsettings&data=1&marksettingschanged=false", "Success", out args) &&
                        Model.GetJSON($"/sdk?func=setproperty&tagid={(uint)TagIds.TAG_CLOUD_STORAGE}&type={(uint)TagTypes.TypeCloudStorage}", data, "Success", out args))
                    {
                        authMessage = string.Empty;
                    }
                }

                if (!string.IsNullOrEmpty(authMessage))
                {
                    msgBoxCB(authMessage);
                }
            });
        }

        // moved from MeterViewModel.8.cs
        private void UploadCertificate(string type)
        {
            Task.Run(async () =>
            {
                // Configure open file dialog box
                var filter = Resources.GIDS_FILE_FILTER_ZIP_PEM;
                var ext = ".zip";

                var ofvm = new OpenFileDialogViewModel()
                {
                    InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                    DefaultExt = ext,
                    Filter = filter,
                    OpenFile = true,
                    Multiselect = false,
                };

                await DialogService.InvokeFile(ofvm);
                int result = 0;

                try
                {
                    if (ofvm.Result == true)
                    {
                        var path = ofvm.FilePath;
                        result = await ProcessCertFile(type, path, false);
                        // ProcessCertFile returns 0 on success and 2 when the certificate could
                        // not be verified. After a Yes, the file is processed again with the
                        // verification override. Any other non-zero result, or a declined retry,
                        // shows the failure message. An exception leaves result at 0, so no
                        // message is shown.
                        if (result == 2)
                        {
                            var resMsgBox = await DialogService.InvokeDialog(new MessageDialogViewModel { Message = Resources.GIDS_CERT_NOT_VERIFIED, Button = LDMessageBoxButton.YesNo });
                            {
                                if (resMsgBox == LDMessageBoxResult.Yes)
                                {
                                    result = await ProcessCertFile(type, path, true);
                                }
                            }
                        }
                    }
                }
                catch { }

                if (result != 0)
                {
                    await DialogService.InvokeDialog(new MessageDialogViewModel
                    { 
                        Message = Resources.GIDS_CERT_UPLOAD_FAILED 
                    });
                }
            })
            ;
        }

        // moved from MeterViewModel.9.cs
    async Task<int> ProcessCertFile(string type, string path, bool approveUnvalidated = false)
    {
        int result = 0;
        // The extension test ignores case, so ".ZIP" also takes the zip path.
        if (path.ToLower().EndsWith(".zip"))
        {
            result = await ProcessSslCertInZipFile(type, path, approveUnvalidated);
        }
        else
        {
            result = await ProcessSslCertInPemFile(type, path, approveUnvalidated);
        }
        return result;
    }

        // moved from MeterViewModel.9.cs
    async Task<int> ProcessSslCertInPemFile(string type, string path, bool approveUnvalidated = false)
    {
        var result = -1;
        var certFilename = "localhost.pem";
        if (ValidatePemFile(path))
        {
            try
            {
                // Any type other than "ssl" uploads as an SSH authorized-keys file. Whatever the
                // type, the file is stored on the meter under the fixed name "localhost.pem".
                using (var source = File.OpenRead(path))
                {
                    await this.MeterTabVM!.Model.Connection.Upload(type == "ssl" ? VerbatimTransferFileType.SslCertificate : VerbatimTransferFileType.SshAuthorizedKeys,
                                                      certFilename, source);
                }
            }
            catch (Exception ex)
            {
                // An upload failure is swallowed, and the install below is still requested.
                ex.ToFullExceptionString();
            }
            // The result stays -1 when the PEM check fails, and no install is requested.
            result = await InstallUploadedCert(type, SecurityParameter.Certificate, approveUnvalidated);
        }
        return result;
    }

        // moved from MeterViewModel.9.cs
    /// <summary>
    ///     Process all of the files in the zip file as appropriate
    /// </summary>
    /// <param name="path"></param>
    /// <param name="approveUnvalidated"></param>
    /// <returns></returns>
    async Task<int> ProcessSslCertInZipFile(string type, string path, bool approveUnvalidated = false)
    {
        var result = 0;
        using (var archive = ZipFile.OpenRead(path))
        {
            ZipArchiveEntry? keyEntry = null;
            ZipArchiveEntry? certEntry = null;
            ZipArchiveEntry? caBundleEntry = null;

            foreach (var entry in archive.Entries)
            {
                // Each name test claims an entry only if its slot is still empty, and the key test
                // runs first, so a name like "private_cert.crt" becomes the key. Later matches of
                // a filled slot fall through to the next test.
                if (keyEntry == null && IsPrivateKeyEntry(entry))
                    keyEntry = entry;
                else if (certEntry == null && IsCertFile(entry))
                    certEntry = entry;
                else if (caBundleEntry == null && IsCaBundle(entry))
                    caBundleEntry = entry;
            }

            // Nothing is uploaded unless both a key and a certificate were found, but the install
            // request below is sent either way and works on whatever the meter already holds.
            if (keyEntry != null && certEntry != null)
            {
                using (var certStream = certEntry.Open())
                using (var memStream = new MemoryStream())
                {
                    certStream.CopyTo(memStream);
                    memStream.Position = 0; // Reset stream position
                    // The certificate goes up first, then the optional CA bundle, then the private
                    // key. Each entry is buffered in memory before upload.
                    await this.MeterTabVM!.Model.Connection.Upload(VerbatimTransferFileType.SslCertificate,
                                                        "certificate.crt", memStream);
                }

                // Upload embedded CA
                if (caBundleEntry != null)
                {
                    using (var certStream = caBundleEntry.Open())
                    using (var memStream = new MemoryStream())
                    {
                        certStream.CopyTo(memStream);
                        memStream.Position = 0; // Reset stream position
                        await this.MeterTabVM!.Model.Connection.Upload(VerbatimTransferFileType.CaBundle,
                                                            "ca_bundle.crt", memStream);
                    }
                }

                using (var certStream = keyEntry.Open())
                using (var memStream = new MemoryStream())
                {
                    certStream.CopyTo(memStream);
                    memStream.Position = 0; // Reset stream position

                    await this.MeterTabVM!.Model.Connection.Upload(VerbatimTransferFileType.SslPrivateKey,
                                                        "private.key", memStream);
                }
            }
            // The install always uses the Sensor format for zip input, while the single-file path
            // uses Certificate.
            result = await InstallUploadedCert(type, SecurityParameter.Sensor, approveUnvalidated);
        }
        return result;
    }

        // moved from MeterViewModel.9.cs
    async Task<int> InstallUploadedCert(string type, SecurityParameter certFormat, bool approve)
    {
        // The confirmation dialog appears only when the meter answers "Success". The verification
        // result is still read from the response when it does not.
        if (Model!.GetJSON($"/sdk?func=certinstall&type={type}&certFormat={(int) certFormat}&approve={(approve ? 1 : 0)}",
                          "Success", out var response))
        {
            await DialogService.InvokeDialog(new MessageDialogViewModel
            {
                Message = Resources.GIDS_CERT_UPLOAD_COMPLETE
            });
        }
        // The result is 0 when there is no response or it has no "verificationResult" field.
        return (int) (response?["verificationResult"] ?? 0);
    }

        // moved from MeterViewModel.9.cs
    static bool IsCaBundle(ZipArchiveEntry entry)
    {
        // Check if the entry is a CA bundle based on common conventions
        var name = entry.Name.ToLower();
        // The name "certificate.crt" is excluded so that a certificate carrying "ca" in its name
        // is not also taken as the bundle. "certificate.crt" contains "ca", so without this test
        // it would match.
        return name.Contains(".crt") && (name.Contains("ca") || name.Contains("bundle")) &&
               name != "certificate.crt";
    }

        // moved from MeterViewModel.9.cs
    static bool IsCertFile(ZipArchiveEntry entry)
    {
        // Check if the entry is a certificate file based on common extensions and keywords
        var name = entry.Name.ToLower();
        // The "bundle" test keeps names like "ca_cert_bundle.crt" out of the certificate slot.
        return name.Contains(".crt") && name.Contains("cert") && !name.Contains("bundle");
    }

        // moved from MeterViewModel.9.cs
    static bool IsPrivateKeyEntry(ZipArchiveEntry entry)
    {
        // Check if the entry is a private key file based on common extensions
        var name = entry.Name.ToLower();
        // The test is a substring check, not an extension check: "mykey.keystore" or
        // "private_notes.txt" also match.
        return name.Contains(".key") || name.Contains("private");
    }

        // moved from MeterViewModel.cs
        public ICommand UploadCertificateCommand
        {
            get
            {
                // The command parameter is passed to UploadCertificate as a string.
                _uploadCertifcateCommand ??= new RelayCommand<string>(this.UploadCertificate, CanManageCertificates);
                return _uploadCertifcateCommand;
            }
        }

        // moved from MeterViewModel.9.cs (uncalled; reads the 831C calibration-table records: M831CModel /
        // M831CModel_V5, Read831CCalHistory2 / Read831CCheckHistory and their record fields are stated nowhere)
    async Task<LDError> ReadTableCalHistory(IMeterModel meter, IList<Calibration> calHistory, PreampType preampType)
    {
        var result = default(LDError);
        if (meter is M831CModel meter831C)
        {
            (result, var history) = await meter831C.Read831CCalHistory2(preampType);
            // Records are added only when the read reports no error, and they are appended to
            // whatever the caller's list already holds.
            if (result == default)
            {
                for (int i = 0; i < history.datRdgCnt; ++i)
                {
                    var cal = new Calibration
                    {
                        TimeEnd = history.achEndTim[i],
                        ResultN = history.aiN2Ok[i],
                        FailN = history.afN2Rms[i],
                        Rdg1 = history.aiAvgN2[i],
                        Rdg2 = history.aiRms[i],
                        ChangeN = history.afChangeN2[i],
                        TimeStart = history.aiEndTim[i], //Just here to report Humidty
                    };
                    calHistory.Add(cal);
                }
            }
        }
        else if (meter is M831CModel_V5 meter831C_V5)
        {
            (result, var history) = await meter831C_V5.Read831CCheckHistory(preampType);
            if (result == default)
            {
                for (int i = 0; i < history.datRdgCnt; ++i)
                {
                    // 831C's that receive the RTC from the IOIF may have a pair of '1979-01-01 00:00' channel cal records
                    // at the start of the database (the year chosen relates to the GPS epoch rollover, see https://en.wikipedia.org/wiki/GPS_time#09-APR-2019).
                    // These records should be filtered out.
                    if (history.achEndTim[i].StartsWith("1979-01-01 00:00"))
                        continue;

                    var cal = new Calibration
                    {
                        TimeEnd = history.achEndTim[i],
                        Rdg1 = history.aTimChkNom[i], // Nominal
                        Rdg2 = history.aTimChkRdg[i], // Actual
                        ChangeN = history.aSensChkVal[i],
                        FailN = history.aSensChkLim[i],
                        ResultN = (uint) history.aTimChkResult[i]
                    };
                    calHistory.Add(cal);
                }
            }
        }
        else
            result = LDError.M831C_Model_Exp_Fail + 1;

        return result;
    }

        // moved from MeterViewModel.8.cs (TAG_MODE)
        /// <summary>
        /// Sets the mode of the meter
        /// </summary>
        /// <param name="mode"></param>
        /// <returns></returns>
        public async Task<bool> SetMeterMode(InstrumentMode mode)
        {
            bool result = false;

            // A mode change is refused while a run is pending. Otherwise ClickedReset must succeed
            // before the mode property is written.
            if (this.meterOperationState == StateButtons.RunPending)
            {
                MsgBox.Show(Resources.GIDS_CANT_CHANGE_MODE_WHILE_RUN_PENDING,
                    Resources.GIDS_WARNING, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else if (await ClickedReset())
            {
                var cmd = $"/sdk?func=setProperty&tagid={(uint)SDK.LDCommonStd.Legacy.TagIds.TAG_MODE}&value={(int)mode}&type=int";

                var response = await Model.SendCommandAsync(cmd, "Success");
                if (response.Success)
                {
                    result = true;
                    // Mode changes are latched with data=2, whereas the time zone and cloud
                    // settings use data=1.
                    cmd = "/sdk?func=LATCHSETTINGS&data=2&marksettingschanged=true";

                    response = await Model.SendCommandAsync(cmd, "Success");
                    // If the latch fails after the mode was written, a reset is tried so the meter
                    // is not left with a half-applied mode. The warning is only shown when that
                    // reset also fails, and the method returns false either way.
                    if (!response.Success)
                    {
                        result = false;

                        if (!await MeterResetCommand())
                        {
                            MsgBox.Show(Resources.GIDS_MODE_CHANGE_NOT_FINALIZED,
                                Resources.GIDS_MESSAGE,
                                MessageBoxButton.OK,
                                MessageBoxImage.Warning);
                        }
                    }
                }
                else
                {
                    MsgBox.Show(Resources.GIDS_MODE_CHANGE_CMD_FAILED,
                        Resources.GIDS_MESSAGE,
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }

            // Only a fully latched mode change notifies config-manager listeners. The short delay
            // gives those listeners time to react before the caller continues.
            if (result)
            {//Dirty trigger
                WeakReferenceMessenger.Default.Send(new MessagePayload("UpdateConfigManagerFiles", this));

                await Task.Delay(200);
            }

            return result;
        }
    }
}
