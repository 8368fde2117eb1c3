using System;
using System.Collections.Generic;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.ObviRa.Base;
using BrireTo.SDK.ObviRa.Interface;
using BrireTo.SDK.ObviRa.Models;
using BrireTo.SDK.LDViewModelsStd.Interface;
using Newtonsoft.Json.Linq;
using ReactiveUI;

namespace BrireTo.SDK.LDViewModelsStd.Base
{
    /// <summary>
    /// Handlers of the info panel pipelines that CreatePanelSub wires.
    /// </summary>
    public abstract partial class SpartanMeterViewModelBase<T>
    {
        float _lpeak = -999.0f;
        BatteryHealth _batteryHealth;

        /// <summary>
        /// C minus A weighted Leq; -999 while either level is missing.
        /// </summary>
        public float Lpeak
        {
            get => _lpeak;
            set => this.RaiseAndSetIfChanged(ref _lpeak, value);
        }

        public BatteryHealth BatteryHealth
        {
            get => _batteryHealth;
            set => this.RaiseAndSetIfChanged(ref _batteryHealth, value);
        }

        private void OnCheckInfoBlock1(bool _) => Block1String = TransformMetric(InfoTag1, RunTime);
        private void OnCheckInfoBlock2(bool _) => Block2String = TransformMetric(InfoTag2, Dose1Config);
        private void OnCheckInfoBlock3(bool _) => Block3String = GetPDoseOrLeq(InfoTag3, ProjectedDose, Leq);
        private void OnCheckInfoBlock4(bool _) => Block4String = TransformMetric(InfoTag4, Dose);

        private void OnCheckPanelUpdate(bool y) => CanStartPanelUpdate = Observable.Return(y);
        private void OnPanelUpdateStateChanged(bool y) => CanStopPanelUpdate = Observable.Return(y);

        private void OnOverloadPercentChange(float percent) => OverloadPercentRuntime = percent;
        private void OnUnweightedChange(float cMinusA) => Lpeak = cMinusA;
        private void OnBattChange(float percent) => BatteryPercentMetric = percent;

        private IObservable<Unit> OnCanEditSLMSettingsChangeObs(int doseMode) => Observable.Start(() => SetDoseModeTags(doseMode));

        private void OnFileListChange(JArray list) => FileList = list;
        private void OnLastCalibrationChange(uint lastCal) => LastCalibration = lastCal;

        /// <summary>
        /// Status polling pauses while live data streams and resumes when it stops.
        /// </summary>
        private IObservable<Unit> OnUpdatingLiveData(bool updating) => Observable.Start(() => { DoStatusUpdate = !updating; });

        private void OnConnectionTypeChange(bool isUsb) => IsUsbConnection = isUsb;

        private IObservable<Unit> OnBatteryHealthModelChange(BatteryHealth health) => Observable.Start(() => { BatteryHealth = health; });

        private IObservable<Unit> ChangeIcon() => Observable.FromAsync(SetAlertStateColor);

        /// <summary>
        /// A DFU-mode request stays blocked while one is executing.
        /// </summary>
        private void OnDevicePrepared(bool notExecuting) => CanUpdateDfuMode = Observable.Return(notExecuting);

        /// <summary>
        /// Leaving calibration mode saves the calibration history, as the status parse does.
        /// </summary>
        private IObservable<Unit> ConfirmRunStateChange(IList<SpartanRunState> modes) => Observable.FromAsync(async () =>
        {
            if (modes.Count == 2 && modes[0] == SpartanRunState.Calibrating && modes[1] != SpartanRunState.Calibrating)
            {
                await UpdateCalHistory(false);
            }
        });

        private void OnRunStateUpdate4(int state) => MeterRunStateChange1 = state;
        private void OnRunStateUpdate3(int state) => MeterRunStateChange2 = state;

        /// <summary>
        /// Unbundle tracking is active while an update shows its unbundle progress.
        /// </summary>
        private void OnUnbundleUpdateStatusChange(bool active) => IsUnbundleUpdateActive = active;

        /// <summary>
        /// During an update status polling is off, so the run flags the model reports keep RunMode current.
        /// </summary>
        private SpartanRunState OnFlagChange(uint flags) => (SpartanRunState)(int)flags;
        private void OnFlagsUpdate(SpartanRunState state) => RunMode = state;

        /// <summary>
        /// Each run time tick while unbundling moves the unbundle bar on by its speed (at least one step), up to 100.
        /// </summary>
        private int OnUnbundleUpdateTimeout((bool, bool, bool, int) _) =>
            Math.Min(100, UnbundleProgressBar + (int)Math.Max(1, Math.Round(UnbundleProgressSpeed)));
        private void OnUnbundleUpdateChecker(int progress) => UnbundleProgressBar = progress;

        /// <summary>
        /// OptionFlags bit 3 is SpartanOption.NoBle.
        /// </summary>
        private void OnOption(bool noBle) => IsBleDisabled = noBle;

        private IObservable<Unit> OnActiveUpdateCal(bool _) => Observable.FromAsync(async () =>
        {
            await UpdateCalHistory(false);
            CalHistoryUpdatedOnActive = true;
        });

        /// <summary>
        /// A stage timeout reports what the timeout observer left in TimeoutResult; an empty result reports nothing.
        /// </summary>
        private void ShowUpgradingMeterTimeoutMessage() => ShowTimeoutResult();
        private void ShowRebootingTimeoutMessage() => ShowTimeoutResult();

        private void ShowTimeoutResult()
        {
            if (!string.IsNullOrEmpty(TimeoutResult))
            {
                ShowUpdateError(TimeoutResult).SafeFireAndForget();
            }
        }
    }
}
