using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Reactive;

using ReactiveUI;
using Splat;
using DynamicData;
using DynamicData.Binding;

using BrireTo.SDK.ObviRa;
using BrireTo.SDK.ObviRa.Base;

using BrireTo.SDK.LorvaDex;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;


using BrireTo.SDK.LDViewModelsStd.Interface;

using Regex = System.Text.RegularExpressions.Regex;
using StringSplitOptions = System.StringSplitOptions;



#if NETFX_CORE
using DateTime = BrireTo.SDK.LorvaDex.DateTimeExtensions;
using DateTimeKind = BrireTo.SDK.LorvaDex.DateTimeKind;
#else
using DateTime = System.DateTime;
using DateTimeKind = System.DateTimeKind;
#endif


namespace BrireTo.SDK.LDViewModelsStd.Base
{
    // ReSharper disable once InconsistentNaming
    public abstract partial class SpartanMeterViewModelBase<T> : ISpartanMeterViewModel
    {
        #region Method

        public async void UpdateInfoPanelText(CompositeDisposable d)
        {
            try
            {
                _startPanelUpdateCommand = ReactiveCommand.CreateFromObservable<Unit>(OnStartPanelUpdate, CanStartPanelUpdate)
                    .DisposeWith(d);

                _stopPanelUpdateCommand = ReactiveCommand.CreateFromObservable<Unit>(OnStopPanelUpdate, CanStopPanelUpdate)
                    .DisposeWith(d);

                _updateDfuModeCommand = ReactiveCommand.CreateFromObservable<Unit>(OnDfuModeUpdate, CanUpdateDfuMode)
                    .DisposeWith(d);

                Observable.Merge(
                    _startPanelUpdateCommand.ThrownExceptions,
                    _stopPanelUpdateCommand.ThrownExceptions,
                    _updateDfuModeCommand.ThrownExceptions,
                    _infoBlock1.ThrownExceptions,
                    _infoBlock2.ThrownExceptions,
                    _infoBlock3.ThrownExceptions,
                    _infoBlock4.ThrownExceptions)
                    .Do(ex => { })
                    .SelectMany(ShowReactiveUnhandledException)
                    .Subscribe()
                    .DisposeWith(d);

                CheckInfoBlock1 = this.WhenAnyValue(
                    x => x.IsInfoPanelVisible,
                    x => x.InfoTag1,
                    x => x.RunTime,
                    x => x.Model.MeterRunState)
                    .Select(y => y.Item1)
                    .Where(y => y)
                    .Publish()
                    .RefCount();

                CheckInfoBlock1
                    .Subscribe(async _ => await _infoBlock1.Execute())
                    .DisposeWith(d);

                CheckInfoBlock2 = this.WhenAnyValue(
                    x => x.IsInfoPanelVisible,
                    x => x.InfoTag2,
                    x => x.Dose1Config)
                    .Select(y => y.Item1)
                    .Where(y => y)
                    .Publish()
                    .RefCount();

                CheckInfoBlock2
                    .Subscribe(async _ => await _infoBlock2.Execute())
                    .DisposeWith(d);

                CheckInfoBlock3 = this.WhenAnyValue(
                    x => x.IsInfoPanelVisible,
                    x => x.InfoTag3,
                    x => x.ProjectedDose,
                    x => x.Leq)
                    .Select(y => y.Item1)
                    .Where(y => y)
                    .Publish()
                    .RefCount();

                CheckInfoBlock3
                    .Subscribe(async _ => await _infoBlock3.Execute())
                    .DisposeWith(d);

                CheckInfoBlock4 = this.WhenAnyValue(
                    x => x.IsInfoPanelVisible,
                    x => x.InfoTag4,
                    x => x.Dose)
                    .Select(y => y.Item1)
                    .Where(y => y)
                    .Publish()
                    .RefCount();

                CheckInfoBlock4
                    .Subscribe(async _ => await _infoBlock4.Execute())
                    .DisposeWith(d);

                CheckPanelUpdate = this.WhenAnyValue(
                    x => x.IsOnline,
                    x => x.IsInfoPanelVisible,
                    x => x.IsActive,
                    x => x.IsUpdateInProgress,
                    x => x.MyModel.UpdatingLiveData,
                    (a, b, c, e, f) => a & b && !c && !e && !f)
                    .DistinctUntilChanged()
                    .Do(y => { })
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .StartWith(false)
                    .Publish()
                    .RefCount();

                this.WhenAnyObservable(x => x.CheckPanelUpdate)
                    .Where(y => y)
                    .Do(s => { })
                    .Select(_ => Unit.Default)
                    .InvokeCommand(StartPanelUpdateCommand)
                    .DisposeWith(d);

                this.WhenAnyObservable(x => x.CheckPanelUpdate)
                    .Where(y => !y)
                    .Do(s => { })
                    .Select(_ => Unit.Default)
                    .InvokeCommand(StopPanelUpdateCommand)
                    .DisposeWith(d);

                CheckPanelUpdate
                    .Subscribe(OnCheckPanelUpdateChanged)
                    .DisposeWith(d);

                this.WhenAnyValue(x => x.IsPanelUpdateActive)
                    .Subscribe(OnPanelUpdateActiveChanged);

                // 달성률
                this.WhenAnyValue(
                    x => x.RunTime,
                    x => x.OverloadDuration,
                    (rt, od) => (rt > 0) ? (100.0f * od) / rt : 0.0f)
                    .DistinctUntilChanged()
                    .Subscribe(UpdateProgress)
                    .DisposeWith(d);

                // L_Peak (Ceq - Aeq)
                this.WhenAnyValue(
                    x => x.LCeqOverall,
                    x => x.LAeqOverall,
                    (ceq, aeq) => (ceq > -999.0f && aeq > -999.0f) ? (float)Math.Round((ceq - aeq), 1) : -999.0f)
                    .DistinctUntilChanged()
                    .Subscribe(UpdateLpeak)
                    .DisposeWith(d);

                // 배터리 퍼센트
                this.WhenAnyValue(x => x.BatteryPercent).Subscribe(UpdateMeterIcon).DisposeWith(d);

                // 소음량
                this.WhenAnyValue(
                    x => x.Dose1Mode)
                    .DistinctUntilChanged()
                    .Select(_ => InitUiForModeChange())
                    .Subscribe()
                    .DisposeWith(d);

                this.WhenAnyValue(
                    x => x.MyModel.FileList)
                    .Subscribe(UpdateFileListFromMeter)
                    .DisposeWith(d);

                this.WhenAnyValue(
                    x => x.MyModel.LastCalibration)
                    .Subscribe(UpdateCalibrationDone)
                    .DisposeWith(d);

                this.WhenAnyValue(
                    x => x.MyModel.UpdatingLiveData)
                    .Select(UpdatingLiveDataAction)
                    .Subscribe()
                    .DisposeWith(d);

                this.WhenAnyValue(
                    x => x.Model.Connection)
                    .DistinctUntilChanged()
                    .Select(y => y?.ConnectionType == ConnectionType.BLE)
                    .Subscribe(UpdatePanelForProximity)
                    .DisposeWith(d);

                // 아이콘 업데이트
                this.WhenAnyValue(
                    x => x.AlertState,
                    x => x.MeterIcon,
                    x => x.IsUpdateInProgress)
                    .Throttle(TimeSpan.FromMilliseconds(50))
                    .DistinctUntilChanged()
                    .Select(y => y.Item3)
                    .Where(y => !y)
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .Select(y => !y ? UpdateMeterIconFromAddDevice() : Observable.Return(Unit.Default))
                    .Concat()
                    .Subscribe()
                    .DisposeWith(d);

                this.UpdateDfuModeCommand.IsExecuting
                    .Select(y => !y)
                    .Do(BlockDfuButton)
                    .Subscribe()
                    .DisposeWith(d);

                this.CheckMeterRunState = this.WhenAnyValue(
                        x => x.RunMode,
                        x => x.Model.MeterRunState)
                    .DistinctUntilChanged()
                    .ToSignal()
                    .Do(_ => { })
                    .Publish()
                    .RefCount();

                this.WhenAnyValue(
                    x => x.RunMode)
                    .DistinctUntilChanged()
                    .Buffer(2, 1)
                    .Select(RunModeProtocol)
                    .Concat()
                    .Subscribe()
                    .DisposeWith(d);

                this.WhenAnyValue(
                    x => x.Model.MeterRunStateChange1)
                    .Select(y => (int)y)
                    .Do(y => { })
                    .Subscribe(ChangeStateFirst)
                    .DisposeWith(_disposables);

                this.WhenAnyValue(
                    x => x.Model.MeterRunStateChange2)
                    .Select(y => (int)y)
                    .Do(y => { })
                    .Subscribe(ChangeStateSecond)
                    .DisposeWith(_disposables);

                this.WhenAnyValue(
                    x => x.IsUpdateInProgress,
                    x => x.ShowUnbundleProgress,
                    (a, b) => a & b)
                    .Subscribe(TotalProgress).DisposeWith(d);

                this.WhenAnyValue(
                    x => x.IsUpdateInProgress,
                    x => x.Model.MeterRunFlags)
                    .Where(y => y.Item1)
                    .Select(z => z.Item2)
                    .DistinctUntilChanged()
                    .Select(CheckMeterRunFlags)
                    .Subscribe(OnMeterRunFlagsChanged)
                    .DisposeWith(d);

                this.WhenAnyValue(
                    x => x.IsUpdateInProgress,
                    x => x.ShowUnbundleProgress,
                    x => x.IsUnbundleUpdateActive,
                    x => x.RunTime)
                    .Where(y => y.Item1 && y.Item2 && y.Item3)
                    .DistinctUntilChanged()
                    .Do(_ => { })
                    .Select(ToUnbundleProgress)
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .Subscribe(UpdateUnbundleProgress)
                    .DisposeWith(d);

                this.WhenAnyValue(
                    x => x.OptionFlags)
                    .DistinctUntilChanged()
                    .Select(y => (y & 8u) != 0u)
                    .Subscribe(UpdateOptionFlag)
                    .DisposeWith(d);

                this.WhenAnyValue(
                    x => x.IsActive,
                    x => x.CalHistoryUpdatedOnActive,
                    (active, updated) => active && !updated)
                    .Where(y => y)
                    .Select(LoadCalHistory)
                    .Concat()
                    .Subscribe()
                    .DisposeWith(d);

                PanelSub = await CreateSerialDisposable();

                Disposable.Create(() => { }).DisposeWith(d);
            }
            catch (Exception ex)
            {
                ex.ToFullExceptionString(int.MaxValue);
            }
        }

        #endregion Method
    }
}
