/*
 * Sets up the reactive wiring for a meter view model. It first builds three commands, then sends
 * the errors thrown by those commands and by four info blocks to one handler. Next it works out
 * from several state flags whether the info panel should be updating, and runs the start or stop
 * command when that answer changes. Many other property changes are routed to handler methods.
 * Most subscriptions are added to _disposables, and the commands must exist before the pipelines
 * below that invoke them.
 */
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.ObviRa.Base;
using BrireTo.SDK.ObviRa.Interface;
using BrireTo.SDK.TelvoTec;
using BrireTo.SDK.LDViewModelsStd.Interface;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ReactiveUI;
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;

namespace BrireTo.SDK.LDViewModelsStd.Base
{
	public abstract partial class SpartanMeterViewModelBase<T> : MeterViewModelBase, ISpartanMeterViewModel where T : class, ISpartanMeterModel
	{
		protected async Task CreatePanelSub()
		{
			// If a step throws, the steps before it stay subscribed and the steps after it are
			// never created.
			try
			{
				_startPanelUpdateCommand = ReactiveCommand.CreateFromObservable(OnStartPanelUpdate, CanStartPanelUpdate).DisposeWith(_disposables);
				_stopPanelUpdateCommand = ReactiveCommand.CreateFromObservable(OnStopPanelUpdate, CanStopPanelUpdate).DisposeWith(_disposables);
				_updateDfuModeCommand = ReactiveCommand.CreateFromObservable(OnDfuModeUpdate, CanUpdateDfuMode).DisposeWith(_disposables);
				// Subscribing to ThrownExceptions stops ReactiveUI from sending these errors to
				// its default exception handler, so each one is passed to
				// ShowReactiveUnhandledException instead.
				Observable.Merge(_startPanelUpdateCommand.ThrownExceptions,
						  _stopPanelUpdateCommand.ThrownExceptions,
						  _updateDfuModeCommand.ThrownExceptions,
						  _infoBlock1.ThrownExceptions,
						  _infoBlock2.ThrownExceptions,
						  _infoBlock3.ThrownExceptions,
						  _infoBlock4.ThrownExceptions)
					.Do(ex => { })
					.SelectMany(ShowReactiveUnhandledException)
					.Subscribe()
					.DisposeWith(_disposables);

				// A change in any of the four properties emits the visibility flag, and Where
				// drops false, so OnCheckInfoBlock1 runs only while the panel is visible. Publish
				// and RefCount let all subscribers share one source subscription.
				CheckInfoBlock1 = this.WhenAnyValue(x => x.IsInfoPanelVisible, x => x.InfoTag1, x => x.RunTime, x => x.Model.MeterRunState)
					.Select(y => y.Item1)
					.Where(y => y)
					.Publish()
					.RefCount();

				CheckInfoBlock1.Subscribe(OnCheckInfoBlock1)
					.DisposeWith(_disposables);

				// Same visibility gate as block 1, but it reacts to changes in InfoTag2 and
				// Dose1Config.
				CheckInfoBlock2 = this.WhenAnyValue(x => x.IsInfoPanelVisible, x => x.InfoTag2, x => x.Dose1Config)
					.Select(y => y.Item1)
					.Where(y => y)
					.Publish()
					.RefCount();

				this.CheckInfoBlock2.Subscribe(OnCheckInfoBlock2)
					.DisposeWith(_disposables);

				CheckInfoBlock3 = this.WhenAnyValue(x => x.IsInfoPanelVisible, x => x.InfoTag3, x => x.ProjectedDose, x => x.Leq)
					.Select(y => y.Item1)
					.Where(y => y)
					.Publish()
					.RefCount();

				this.CheckInfoBlock3.Subscribe(OnCheckInfoBlock3)
					.DisposeWith(_disposables);

				CheckInfoBlock4 = this.WhenAnyValue(x => x.IsInfoPanelVisible, x => x.InfoTag4, x => x.Dose)
					.Select(y => y.Item1)
					.Where(y => y)
					.Publish()
					.RefCount();

				this.CheckInfoBlock4.Subscribe(OnCheckInfoBlock4)
					.DisposeWith(_disposables);

				// The result is true only when the meter is online, the panel is visible, and
				// IsActive, IsUpdateInProgress and UpdatingLiveData are all false. For example,
				// online, visible, inactive and idle gives true. StartWith(false) is emitted ahead
				// of the observed values, so subscribers begin from the stopped state.
				this.CheckPanelUpdate = this.WhenAnyValue(x => x.IsOnline, x => x.IsInfoPanelVisible, x => x.IsActive, x => x.IsUpdateInProgress, x => x.MyModel.UpdatingLiveData, (a, b, c, e, f) => a && b && !c && !e && !f)
					.DistinctUntilChanged()
					.Do(y => { })
					.ObserveOn(RxApp.MainThreadScheduler)
					.StartWith(false)
					.Publish()
					.RefCount();

				// A true value invokes the start command and a false value invokes the stop
				// command. InvokeCommand does nothing while a command cannot execute.
				this.WhenAnyObservable(x => x.CheckPanelUpdate).Where(y => y).Do(s => { }).Select(_ => Unit.Default).InvokeCommand(StartPanelUpdateCommand)
						.DisposeWith(_disposables);

				this.WhenAnyObservable(x => x.CheckPanelUpdate).Where(y => !y).Do(s => { }).Select(_ => Unit.Default).InvokeCommand(StopPanelUpdateCommand)
					.DisposeWith(_disposables);

				this.CheckPanelUpdate.Subscribe(OnCheckPanelUpdate)
					.DisposeWith(_disposables);

				// WhenAnyValue also emits the current value, so the handler is called once at
				// setup.
				this.WhenAnyValue(x => x.IsPanelUpdateActive)
					.Subscribe(OnPanelUpdateStateChanged);

				// With RunTime 200 and OverloadDuration 5 this gives 2.5. A RunTime of 0 or less
				// gives 0 and avoids dividing by zero.
				this.WhenAnyValue(x => x.RunTime, x => x.OverloadDuration, (rt, od) => rt > 0 ? 100.0f * od / rt : 0)
					.DistinctUntilChanged()
					.Subscribe(OnOverloadPercentChange)
					.DisposeWith(_disposables);

				// If either level is -999 or lower, the result is -999. Otherwise, for example,
				// 85.34 and 80.0 give 5.3.
				this.WhenAnyValue(x => x.LCeqOverall, x => x.LAeqOverall, (ceq, aeq) => -999.0f < ceq && -999.0f < aeq ? (float)Math.Round(ceq - aeq, 1) : -999.0f)
					.DistinctUntilChanged()
					.Subscribe(OnUnweightedChange)
					.DisposeWith(_disposables);

				this.WhenAnyValue(x => x.BatteryPercent)
					.Subscribe(OnBattChange)
					.DisposeWith(_disposables);

				// The handler runs inside Select, so it only runs because the empty Subscribe
				// keeps the pipeline active.
				this.WhenAnyValue(x => x.Dose1Mode)
					.DistinctUntilChanged()
					.Select(OnCanEditSLMSettingsChangeObs)
					.Subscribe()
					.DisposeWith(_disposables);

				this.WhenAnyValue(x => x.MyModel.FileList)
					.Subscribe(OnFileListChange)
					.DisposeWith(_disposables);

				this.WhenAnyValue(x => x.MyModel.LastCalibration)
					.Subscribe(OnLastCalibrationChange)
					.DisposeWith(_disposables);

				this.WhenAnyValue(x => x.MyModel.UpdatingLiveData)
					.Select(OnUpdatingLiveData)
					.Subscribe()
					.DisposeWith(_disposables);

				// A null connection maps to false.
				this.WhenAnyValue(x => x.Model.Connection)
					.DistinctUntilChanged()
					.Select(y => y?.ConnectionType == ConnectionType.USB)
					.Subscribe(OnConnectionTypeChange)
					.DisposeWith(_disposables);

				this.WhenAnyValue(x => x.MyModel.BatteryHealth)
					.Select(OnBatteryHealthModelChange)
					.Subscribe()
					.DisposeWith(_disposables);

				// Throttle waits for 50 ms of quiet, so a burst of changes produces one ChangeIcon
				// call. That call happens on the main thread, and only while no update is in
				// progress.
				Observable.Concat(this.WhenAnyValue(x => x.AlertState, x => x.MeterIcon, x => x.IsUpdateInProgress)
							.Throttle(TimeSpan.FromMilliseconds(50))
							.DistinctUntilChanged()
							.Select(y => y.Item3)
							.Where(y => !y)
							.ObserveOn(RxApp.MainThreadScheduler)
							.Select(_ => ChangeIcon()))
					.Subscribe()
					.DisposeWith(_disposables);

				// OnDevicePrepared receives true whenever the DFU command is not executing.
				UpdateDfuModeCommand.IsExecuting.Select(y => !y)
					.Do(OnDevicePrepared)
					.Subscribe()
					.DisposeWith(_disposables);

				// Emits a signal each time the RunMode and MeterRunState pair changes.
				CheckMeterRunState = this.WhenAnyValue(x => x.RunMode, x => x.Model.MeterRunState)
					.DistinctUntilChanged()
					.ToSignal()
					.Do(_ => { })
					.Publish()
					.RefCount();

				// Buffer(2) pairs consecutive distinct run modes, so ConfirmRunStateChange sees
				// both the old and the new mode. The pairs overlap: modes 1 and 2 form one
				// pair and modes 2 and 3 the next.
				Observable.Concat(this.WhenAnyValue(x => x.RunMode)
							.DistinctUntilChanged()
							.Buffer(2, 1)
							.Select(ConfirmRunStateChange))
						.Subscribe()
						.DisposeWith(_disposables);

				this.WhenAnyValue(x => x.Model.MeterRunStateChange1)
					.Select(y => (int)y)
					.Do(_ => { })
					.Subscribe(OnRunStateUpdate4)
					.DisposeWith(_disposables);

				this.WhenAnyValue(x => x.Model.MeterRunStateChange2)
					.Select(y => (int)y)
					.Do(_ => { })
					.Subscribe(OnRunStateUpdate3)
					.DisposeWith(_disposables);

				this.WhenAnyValue(x => x.IsUpdateInProgress, x => x.ShowUnbundleProgress, (a, b) => a && b)
					.Subscribe(OnUnbundleUpdateStatusChange)
					.DisposeWith(_disposables);

				// Flag changes are passed on only while an update is in progress, and repeated
				// flag values are dropped.
				this.WhenAnyValue(x => x.IsUpdateInProgress, x => x.Model.MeterRunFlags)
					.Where(y => y.Item1)
					.Select(z => z.Item2)
					.DistinctUntilChanged()
					.Select(OnFlagChange)
					.Subscribe(OnFlagsUpdate)
					.DisposeWith(_disposables);

				// Passes only when the update, the unbundle progress and the unbundle update are
				// all active. Because RunTime is part of the tuple, each change of RunTime
				// produces a new check.
				this.WhenAnyValue(x => x.IsUpdateInProgress, x => x.ShowUnbundleProgress, x => x.IsUnbundleUpdateActive, x => x.RunTime)
					.Where(y => y.Item1 && y.Item2 && y.Item3)
					.Do(_ => { })
					.DistinctUntilChanged()
					.Select(OnUnbundleUpdateTimeout)
					.ObserveOn(RxApp.MainThreadScheduler)
					.Subscribe(OnUnbundleUpdateChecker)
					.DisposeWith(_disposables);

				// Only the bit with value 8 of OptionFlags is tested.
				this.WhenAnyValue(x => x.OptionFlags)
					.DistinctUntilChanged()
					.Select(y => (y & 8u) != 0)
					.Subscribe(OnOption)
					.DisposeWith(_disposables);

				// Fires when the view model is active and the calibration history has not yet been
				// updated.
				Observable.Concat(this.WhenAnyValue(x => x.IsActive, x => x.CalHistoryUpdatedOnActive, (active, updated) => (active && !updated))
					.Where(y => y)
					.Select(OnActiveUpdateCal))
					.Subscribe()
					.DisposeWith(_disposables);

				// This await is the only asynchronous step, so it runs after all the pipelines
				// above are wired.
				PanelSub = await this.CreateSerialDisposable();

				Disposable.Create(() => { }).DisposeWith(_disposables);
			}
			catch (Exception ex)
			{
				ex.ToFullExceptionString(int.MaxValue);
			}
		}
	}
}
