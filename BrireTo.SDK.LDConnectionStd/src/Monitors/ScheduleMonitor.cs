/*
 * Runs a daily timer that, when stored options enable time-of-day syncing together with nickname
 * push or meter time sync, hands a clock-sync callback to every monitor to run on its connection.
 * The constructor subscribes to option changes and arms the timer. Each option change rebuilds or
 * stops the timer through async helpers started without awaiting. The sync callback skips meters
 * already synced by GPS or NTP. Otherwise it computes the expected meter time from the PC clock,
 * half the measured round trip and an optional timezone offset, and writes that time when the
 * meter is off by more than a tolerance.
 */
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDConnectionStd.Interface;
using BrireTo.SDK.LDConnectionStd.Models;
using BrireTo.SDK.LDConnectionStd.Utilities;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace BrireTo.SDK.LDConnectionStd.Monitors
{
    public class ScheduleMonitor : IDisposable
    {
        private readonly IEnumerable<IMonitor> _monitors;
        private readonly KnownMeterManager _deviceManager;
        private readonly ILogProvider _logProvider;
        private readonly IDeviceInfoQueryService _deviceQuery;
        private readonly ILogFile _log;
        private readonly IPersistenceManager _options;
        /// <summary>
        /// Null whenever no schedule is active; once created, it fires once a day.
        /// </summary>
        private System.Threading.Timer _timer;
        /// <summary>
        /// Minutes after local midnight that the current timer targets, compared on option changes
        /// to decide whether to rebuild.
        /// </summary>
        private int _triggerTimeTotalMinutes;
        private bool _disposedValue;
        private const int milliMicroFactor = 1000;

        public ScheduleMonitor(IEnumerable<IMonitor> monitors,
            KnownMeterManager devMan, ILogProvider logProvider,
            IDeviceInfoQueryService deviceInfoQueryService)
        {
            _log = (_logProvider = logProvider).GetLog(LogType.GeneralLog);
            (_options = (_deviceManager = devMan).PersistenceManager).OptionsChanged += _options_OptionsChanged;
            _deviceQuery = deviceInfoQueryService;
            _monitors = monitors;
            SetupAlarmClock();
        }

        private void _options_OptionsChanged(object? sender, OptionChangeType e)
        {
            // The event handler is synchronous, so the async reschedule is started and not
            // awaited.
            OptionsChangedAsync().SafeFireAndForget(false);
        }

        private async Task OptionsChangedAsync()
        {
            if (_options.Get<bool>("Options", "SyncOnTimeOfDay", false) &&
                (_options.Get<bool>("Options", "PushNicknameToUserField", false) ||
                _options.Get<bool>("Options", "SyncMeterTime", false)))
            {
                int newSyncTimeInMinutes = _options.Get<int>("Options", "SyncTimeTotalMinutes", 0);
                // An unchanged target with a live timer is left alone; a change such as 120 to 150
                // minutes restarts the timer.
                if (_timer == null || newSyncTimeInMinutes != _triggerTimeTotalMinutes)
                {
                    // The old timer is disposed first so two timers never run side by side.
                    await StopAlarmClock();
                    SetupAlarmClock();
                    return;
                }
            }
            else
            {
                // Clearing any required option stops the schedule.
                await StopAlarmClock();
            }
        }

        private void SetupAlarmClock()
        {
            if (_options.Get<bool>("Options", "SyncOnTimeOfDay", false))
            {
                if (_options.Get<bool>("Options", "PushNicknameToUserField", false) || _options.Get<bool>("Options", "SyncMeterTime", false))
                {
                    _triggerTimeTotalMinutes = _options.Get<int>("Options", "SyncTimeTotalMinutes", 0);
                    TimeSpan due = DetermineTriggerDelay();
                    _timer = new System.Threading.Timer(AlarmCallback, this, due, TimeSpan.FromDays(1));
                    // A delay over 23h55m means the target passed less than five minutes ago. For
                    // a target of 08:00 checked at 08:03, the delay is 23h57m, so a sync runs now
                    // instead of waiting almost a day.
                    if (due > TimeSpan.FromDays(1) - TimeSpan.FromMinutes(5))
                        AlarmCallback(this);
                }
            }
        }

        private TimeSpan DetermineTriggerDelay()
        {
            TimeSpan targetTimeOfDay = TimeSpan.FromMinutes(_triggerTimeTotalMinutes);
            TimeSpan currentTimeOfDay = DateTime.Now.TimeOfDay;
            // After the target, the next run rolls to tomorrow: for a target of 01:30 at 14:00,
            // the delay is 25:30 minus 14:00, which is 11h30m. Equal times give a zero delay.
            if (currentTimeOfDay > targetTimeOfDay)
                targetTimeOfDay += TimeSpan.FromDays(1);
            return targetTimeOfDay - currentTimeOfDay;
        }

        private async Task StopAlarmClock()
        {
            if (_timer != null)
            {
                // Awaiting DisposeAsync lets callbacks already queued on the timer finish before
                // the field is cleared.
                await _timer.DisposeAsync();
                _timer = null;
            }
        }

        private void AlarmCallback(object? state)
        {
            // All monitors are started together and not awaited, so the timer thread returns at
            // once.
            Task.WhenAll(_monitors.Select(m =>
                m.ScheduleTrigger(SyncClock))).SafeFireAndForget(false);
        }

        private async Task<bool> SyncClock(ILDConnection? connection)
        {
            bool result = false;
            // A null connection or disabled SyncMeterTime does nothing.
            if (connection != null)
            {
                if (_options.Get<bool>("Options", "SyncMeterTime", false))
                {
                    KnownMeterEntry entry = _deviceManager.GetEntry(connection.Id)!;
                    _log.Write(LogLevel.Debug, () =>
                        $"Checking if {entry.DisplayName}'s clock needs correction.");

                    // Tolerance in milliseconds, 5000 unless configured.
                    long toleranceMs = _options.Get<int>("Options", "TimeSyncErrorToleranceMs", 5000);
                    EndpointEntry endpoint = new EndpointEntry(connection.Host, connection.Port, connection.IsSecure);
                    _log.Write(LogLevel.Debug, () =>
                        $"Getting status and properties from {entry.DisplayName}.");
                    JObject? meterStatus = await _deviceQuery.GetMeterStatus(endpoint.ToString(), endpoint.Secure, true);
                    // A missing status or indicators value reads as 0, meaning neither sync flag
                    // is set, so a correction is attempted.
                    if ((((Indicator)((int?)meterStatus?["Status"]?["indicators"]).GetValueOrDefault())
                        & (Indicator.GpsTimeSync | Indicator.NtpTimeSync)) == 0)
                    {
                        JObject properties = await _deviceQuery.GetProperties(endpoint.ToString(), endpoint.Secure, PropertyType.System, true);
                        // A missing SysProperties key yields null here, which the check below
                        // handles.
                        JObject meterTimeInfo = (JObject)properties["SysProperties"]!;

                        if (meterTimeInfo != null)
                        {
                            // Half the round trip estimates the one-way delay to the meter.
                            long lag = _deviceQuery.RoundTripMilliseconds[endpoint.ToString()] / 2;
                            // Full SLM and legacy LxT types get UTC plus the meter's timezone
                            // offset; other types get the PC's local time.
                            long expectedMilliEpoch = GetMeterTimeInfo(meterTimeInfo, lag,
                                entry.Type.IsFullSlm() || entry.Type.IsLegacyLxT());
                            JObject statusInfo = (JObject)meterStatus!["Status"]!;
                            // Combines seconds with microseconds in milliseconds: tv_sec 10 and
                            // tv_usec 250000 give 10250.
                            long actualMilliEpoch = ((long?)statusInfo["tv_sec"]).GetValueOrDefault() * 1000 +
                                ((long?)statusInfo["tv_usec"]).GetValueOrDefault() / 1000;
                            // With an expected value of 10250 and an actual value of 4000, the gap
                            // is 6250, which exceeds the default 5000, so the time is written.
                            if (Math.Abs(expectedMilliEpoch - actualMilliEpoch) > toleranceMs)
                            {
                                _log.Write(LogLevel.Debug, () =>
                                    $"Need to correct {entry.DisplayName}'s clock.");
                                await _deviceQuery.SetMeterTime(endpoint.ToString(), endpoint.Secure, expectedMilliEpoch);
                            }
                            else
                            {
                                _log.Write(LogLevel.Debug, () =>
                                    $"{entry.DisplayName}'s clock is not off by enough to need a sync.");
                            }
                        }
                        else
                        {
                            _log.Write(LogLevel.Debug, () =>
                                $"Failed to get system properties from {entry.DisplayName}.");
                        }
                    }
                    else
                    {
                        _log.Write(LogLevel.Debug, () =>
                            $"{entry.DisplayName}'s clock is already synced via NTP or GPS.");
                    }
                }
            }
            return result;
        }

        private long GetMeterTimeInfo(JObject systemProperties, long lagMs, bool hasTimeZone)
        {
            int tmzHrs = ((int?)systemProperties["TAG_TIMEZONECORRECTION_HRS"]).GetValueOrDefault();
            int tmzMin = ((int?)systemProperties["TAG_TIMEZONECORRECTION_MIN"]).GetValueOrDefault();
            _log.Write(LogLevel.Debug, () =>
                $"Timezone offset: {tmzHrs}:{tmzMin:00}, Lag Time: {lagMs}ms.");
            // Hours and minutes are added independently: 5 and 30 give 5h30m.
            TimeSpan tmzOffMeter = hasTimeZone ? TimeSpan.FromHours(tmzHrs) + TimeSpan.FromMinutes(tmzMin) : TimeSpan.Zero;
            // Adding the lag makes the value correct when it reaches the meter, not when it leaves
            // the PC.
            DateTime targetMeterTime = (hasTimeZone ? DateTime.UtcNow : DateTime.Now) + tmzOffMeter + TimeSpan.FromMilliseconds(lagMs);
            _log.Write(LogLevel.Debug, () =>
                $"PC Time: {DateTime.UtcNow}, Meter Time: {targetMeterTime}.");
            // Milliseconds since SlmConstants.Epoch, with the fraction truncated.
            return (long)((targetMeterTime - SlmConstants.Epoch).TotalMilliseconds);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                if (disposing)
                {
                    // Unsubscribing first stops later option changes from re-arming the timer.
                    _options.OptionsChanged -= _options_OptionsChanged;
                    // Not awaited, so Dispose can return before the timer is fully disposed.
                    StopAlarmClock().SafeFireAndForget(false);
                }

                // Set even when not disposing, so any repeat call does nothing.
                _disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
    }
}
