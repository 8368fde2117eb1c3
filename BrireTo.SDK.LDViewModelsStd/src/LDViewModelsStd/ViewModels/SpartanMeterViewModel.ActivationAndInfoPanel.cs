/*
 * Wires up the meter view model each time it is activated and holds the backing properties for its
 * info panel. OnActivated activates the model, creates the firmware, options, DFU-mode and
 * panel-update commands, and sends all their errors to one handler. It then subscribes to model
 * and view-model properties so that run state, alert colour, USB detection, update progress and
 * the four info-panel strings stay current. Everything it subscribes with DisposeWith(d) is torn
 * down on deactivation, so the wiring is rebuilt on the next activation. The properties below
 * raise change notifications only when their value differs, and several of them drive those
 * pipelines.
 */
#region Using Directives

using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Humanizer;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.ObviRa.Models;
using BrireTo.SDK.LDViewModelsStd.Base;
using BrireTo.SDK.LDViewModelsStd.Interface;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using Newtonsoft.Json.Linq;
using ReactiveUI;

#endregion

namespace BrireTo.SDK.LDViewModelsStd.ViewModels
{
    public partial class
        SpartanMeterViewModel : MeterViewModelBase, ISpartanMeterViewModel, IMeterViewModel, ITabViewModel,
                                IAsyncInitialization, ITabInfoPanel, IHasFiles, ISupportMultiSelect, ISupportBrowser,
                                IShowMessage, IDisposable, IActivatableViewModel, IUseUpdateMeterDialog,
                                ISupportInfoPanel, ILegacyCompliant, IKeyGenOptionUpdate, ISuspendable
    {
        /// <summary>
        /// Runs on activation; d is disposed on deactivation. The whole body is one try block, so
        /// an exception at any step skips every later step, and the method still returns a
        /// completed task.
        /// </summary>
        private Task OnActivated(CompositeDisposable d)
        {
            _ = ShowDebug;
            try
            {
                // The model's own activation is tied to d, so the model is activated and
                // deactivated together with this view model. Models of any other type are not
                // activated here.
                if (Model is SpartanMeterModel smod) smod.Activator.Activate().DisposeWith(d);

                // you can create commands in the constructor, but you cannot guarantee the 
                // View is available yet.  If you are NOT sure, DON'T DO IT.  I wish reactiveUI had a better warning
                _updateFirmwareCommand = ReactiveCommand
                                         .CreateFromObservable(OnFirmwareUpdate, CanUpdateFirmware)
                                         .DisposeWith(d);

                // Each command can execute only while its paired Can* observable is true. For the
                // firmware, options and DFU-mode commands the observable is read when the command
                // is created, so a Can* value set later does not reach a command that already exists.
                _updateOptionsCommand = ReactiveCommand
                                        .CreateFromObservable(OnOptionsUpdate, CanUpdateOptions).DisposeWith(d);

                // This command's CanUpdateDfuMode observable is replaced later in this method from
                // the command's own IsExecuting stream.
                _updateDfuModeCommand = ReactiveCommand
                                        .CreateFromObservable(OnDfuModeUpdate, CanUpdateDfuMode).DisposeWith(d);

                // WhenAnyObservable follows whichever observable CanStartPanelUpdate holds, so the
                // gate for this command can be swapped after it is created.
                _startPanelUpdateCommand = ReactiveCommand
                                           .CreateFromObservable(OnStartPanelUpdate, this.WhenAnyObservable(x => x.CanStartPanelUpdate))
                                           .DisposeWith(d);

                _stopPanelUpdateCommand = ReactiveCommand
                                          .CreateFromObservable(OnStopPanelUpdate, this.WhenAnyObservable(x => x.CanStopPanelUpdate))
                                          .DisposeWith(d);
                // These commands are created after construction, so bindings that read the
                // properties earlier saw no command. Raising change notifications makes those
                // bindings read them again.
                this.RaisePropertyChanged(nameof(UpdateFirmwareCommand));
                this.RaisePropertyChanged(nameof(UpdateOptionsCommand));
                this.RaisePropertyChanged(nameof(UpdateDfuModeCommand));
                this.RaisePropertyChanged(nameof(StartPanelUpdateCommand));
                this.RaisePropertyChanged(nameof(StopPanelUpdateCommand));

                // One handler shows errors from all five commands and the four info-block helpers.
                // Because each ThrownExceptions stream has a subscriber, ReactiveUI does not send
                // these errors to RxApp.DefaultExceptionHandler. The _infoBlock fields are
                // dereferenced without a null check, so they must already exist when activation
                // runs.
                Observable.Merge( _updateFirmwareCommand.ThrownExceptions,
                                  _updateOptionsCommand.ThrownExceptions,
                                  _updateDfuModeCommand.ThrownExceptions,
                                  _startPanelUpdateCommand.ThrownExceptions,
                                  _stopPanelUpdateCommand.ThrownExceptions,
                                  _infoBlock1.ThrownExceptions,
                                  _infoBlock2.ThrownExceptions,
                                  _infoBlock3.ThrownExceptions,
                                  _infoBlock4.ThrownExceptions )
                          .Do(ex => { })
                          .SelectMany(ex => ShowReactiveUnhandledException(ex))
                          .Subscribe()
                          .DisposeWith(d);

                // WhenAnyValue emits the current value on subscribe, so the dose-mode tags are set
                // once at activation and again on each change.
                this.WhenAnyValue(x => x.Dose1Mode)
                    .Subscribe(y => SetDoseModeTags(y));

                // any time the filelist changes, force an update
                this.WhenAnyValue(x => x.MyModel.FileList)
                    .Subscribe(y => { FileList = y; })
                    .DisposeWith(d);

                // update last calibration when it changes
                this.WhenAnyValue(x => x.MyModel.LastCalibration)
                    .Subscribe(y => { LastCalibration = y; })
                    .DisposeWith(d);

                // The alert colour depends on both AlertState and MeterIcon, so a change to either
                // recomputes it on the UI thread.
                this.WhenAnyValue(x => x.AlertState)
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .Subscribe(y => { SetAlertStateColor(); });

                this.WhenAnyValue(x => x.MeterIcon)
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .Subscribe(y => { SetAlertStateColor(); });

                // The assignment inside Select is the whole effect: status updates are turned off
                // while the model is updating live data and back on when it stops.
                this.WhenAnyValue(x => x.MyModel.UpdatingLiveData)
                    .Select(y => DoStatusUpdate = !y)
                    .Subscribe()
                    .DisposeWith(d);

                // Combines the four run-state inputs and waits for 50 ms of quiet, so a burst of
                // changes leads to one check. DistinctUntilChanged drops a tuple equal to the last
                // one. Publish with RefCount shares a single upstream subscription among all
                // subscribers.
                CheckMeterRunState = this.WhenAnyValue(x => x.RunMode,
                                                         x => x.MyModel.MeterRunState,
                                                         x=>x.MyModel.MeterRunStateChange1,
                                                         x=>x.MyModel.MeterRunStateChange2)
                    .Throttle(TimeSpan.FromMilliseconds(50))
                    .DistinctUntilChanged()
                    .ToSignal()
                    .Do(a =>
                        {
                            _ = ShowDebug;
                        })
                    .Publish()
                    .RefCount();
                    
                    // Each distinct, settled run-state combination triggers one
                    // UpdateMeterRunStateChange call.
                    CheckMeterRunState
                    .Subscribe(_ => UpdateMeterRunStateChange())
                    .DisposeWith(d);

                // While the DFU command runs, IsExecuting is true, so CanUpdateDfuMode is set to a
                // single false value; when it finishes it becomes true again.
                this.WhenAnyObservable(x => x.UpdateDfuModeCommand.IsExecuting)
                    .Select(y => !y)
                    .Do(z => CanUpdateDfuMode = Observable.Return(z))
                    .Subscribe()
                    .DisposeWith(d);


                // IsUsbConnection is true only when the current connection's type is USB;
                // DistinctUntilChanged skips reassigning the same connection object.
                this.WhenAnyValue(x => x.MyModel.Connection)
                    .DistinctUntilChanged()
                    .Select(y => ConnectionType.USB == y.ConnectionType)
                    .Do(z =>
                        {
                            IsUsbConnection = z;
                        })
                    .Subscribe()
                    .DisposeWith(d);

                this.WhenAnyValue(x => x.UpdateProgressMessage)
                    .Do(y => { _ = ShowDebug; })
                    .Subscribe();

                // Each distinct progress value starts the async lambda. Select does not await the
                // returned task, so the Container calls run without holding up the pipeline.
                this.WhenAnyValue(x => x.UpdateProgressBar)
                    .DistinctUntilChanged()
                    .Do(y => { _ = ShowDebug; })
                    .Select(async y =>
                            {
                                // The first positive progress value moves the stage to Completed,
                                // tells the container, and takes this meter out of the container's
                                // set. Later positive values skip this branch because the stage is
                                // no longer below Completed.
                                if (y > 0 && UpdateProgressStage.Completed > UpdateStage)
                                {
                                    _ = ShowDebug;
                                    UpdateStage = UpdateProgressStage.Completed;
                                    await Container?.SetUpdateStage(this, UpdateStage);
                                    await Container?.ExcludeMeter(Id);
                                }

                                // Once progress reaches 100 and the stage is not past Finished,
                                // the meter is put back into the container after a five-second
                                // pause.
                                if (y >= 100 && UpdateProgressStage.Finished >= UpdateStage)
                                {
                                    _ = ShowDebug;
                                    await Task.Delay(TimeSpan.FromSeconds(5));
                                    await Container?.IncludeMeter(Id);
                                }
                            }
                           )
                    .Subscribe()
                    .DisposeWith(d);

                // Recomputes block 1 whenever its tag, run time or the model's run state changes,
                // but emits only while the info panel is visible. For example, a RunTime change
                // while the panel is hidden is filtered out, and showing the panel later
                // recomputes the string from current values.
                CheckInfoBlock1 = this.WhenAnyValue(x => x.IsInfoPanelVisible, x => x.InfoTag1, x => x.RunTime, x=>x.Model.MeterRunState)
                    .Select(y => y.Item1)
                    .Where(y => y)
                    .Publish()
                    .RefCount();

                CheckInfoBlock1
                    .Subscribe(_ => { Block1String = TransformMetric(InfoTag1, RunTime); })
                    .DisposeWith(d);

                // Same pattern as block 1, keyed on InfoTag2 and Dose1Config.
                CheckInfoBlock2 = this.WhenAnyValue(x => x.IsInfoPanelVisible, x => x.InfoTag2, x=>x.Dose1Config)
                    .Select(y => y.Item1)
                    .Where(y => y)
                    .Publish()
                    .RefCount();

                CheckInfoBlock2
                    .Subscribe(_ => { Block2String = TransformMetric(InfoTag2, Dose1Config); })
                    .DisposeWith(d);

                // Same pattern, but block 3 depends on both ProjectedDose and Leq, and
                // GetPDoseOrLeq uses InfoTag3 to decide between them.
                CheckInfoBlock3 = this.WhenAnyValue(x => x.IsInfoPanelVisible, x => x.InfoTag3, x => x.ProjectedDose, x=>x.Leq)
                    .Select(y => y.Item1)
                    .Where(y => y)
                    .Publish()
                    .RefCount();

                CheckInfoBlock3
                    .Subscribe(_ => { Block3String = GetPDoseOrLeq(InfoTag3, ProjectedDose, Leq); })
                    .DisposeWith(d);
                
                // Same pattern, keyed on InfoTag4 and Dose.
                CheckInfoBlock4 = this.WhenAnyValue(x => x.IsInfoPanelVisible, x => x.InfoTag4, x => x.Dose)
                    .Select(y => y.Item1)
                    .Where(y => y)
                    .Publish()
                    .RefCount();

                CheckInfoBlock4
                    .Subscribe(_ => { Block4String = TransformMetric(InfoTag4, Dose); })
                    .DisposeWith(d);

                // True only when the meter is online and the info panel is visible, and the meter
                // is not active, no update is in progress and the model is not updating live data.
                // For example, all conditions met gives true; IsActive turning true gives false.
                // DistinctUntilChanged passes on only these transitions, so start and stop fire
                // once per change.
                CheckPanelUpdate =
                    this.WhenAnyValue(x => x.IsOnline,
                                      x => x.IsInfoPanelVisible,
                                      x => x.IsActive,
                                      x => x.IsUpdateInProgress,
                                      x => x.MyModel.UpdatingLiveData,
                                      (a, b, c, e, f) => a && b && !c && !e && !f)
                        .DistinctUntilChanged()
                        .Do(y =>
                            {
                                _ = ShowDebug;
                            })
                        .ObserveOn(RxApp.MainThreadScheduler)
                        .Publish()
                        .RefCount();

                // CanStartPanelUpdate is replaced here, and StartPanelUpdateCommand follows the
                // current observable.
                CheckPanelUpdate
                    .Subscribe(y =>
                               {
                                   CanStartPanelUpdate =
                                       Observable.Return(y);
                               })
                    .DisposeWith(d);

                // CanStopPanelUpdate holds a single value that mirrors IsPanelUpdateActive,
                // including its value at activation.
                this.WhenAnyValue(x => x.IsPanelUpdateActive)
                    .Subscribe(y =>
                               {
                                   CanStopPanelUpdate =
                                       Observable.Return(y);
                               });

                // A true transition invokes StartPanelUpdateCommand. InvokeCommand executes only
                // while the command's CanExecute is true.
                this.WhenAnyObservable(x => x.CheckPanelUpdate)
                    .Where(y => y)
                    .Do(s =>
                        {
                            _ = ShowDebug;
                        })
                    .Select(_ => Unit.Default)
                    .InvokeCommand(StartPanelUpdateCommand)
                    .DisposeWith(d);

                // A false transition invokes StopPanelUpdateCommand, which runs only while
                // CanStopPanelUpdate reports an active panel update.
                this.WhenAnyObservable(x => x.CheckPanelUpdate)
                    .Where(y => !y)
                    .Do(s =>
                        {
                            _ = ShowDebug;
                        })
                    .Select(_ => Unit.Default)
                    .InvokeCommand(StopPanelUpdateCommand)
                    .DisposeWith(d);

                // Fires at activation with the current FileCountInd and again on each change, and
                // asks FileMgr to trigger its automatic processing each time.
                this.WhenAnyValue(x => x.FileCountInd)
                    .Subscribe(ind => { FileMgr.TriggerAuto(true); })
                    .DisposeWith(d);

                // A SerialDisposable disposes its previous Disposable when a new one is assigned,
                // so PanelSub holds at most one live panel subscription; it starts empty at each
                // activation.
                PanelSub = new SerialDisposable { Disposable = Disposable.Empty };
                Disposable.Create(() => { }).DisposeWith(d);
            }
            catch (Exception cth)
            {
                cth.ToFullExceptionString();
            }
            return Task.CompletedTask;
        }

        #region Local Vars

        /// <summary>
        /// Constant value with no setter, so every read returns the same number.
        /// </summary>
        private float MBytesPerSecond
        {
            get
            {
                return 0.006418f;
            }
        }

        #endregion 

        #region Properties

        /// <summary>
        /// Like the other setters below, this raises PropertyChanged only when the new value
        /// differs from the stored one.
        /// </summary>
        public override string InfoPanelColor
        {
            get => _infoPanelColor;
            set => this.RaiseAndSetIfChanged(ref _infoPanelColor, value);
        }

        /// <summary>
        /// A change to any InfoTag property makes its matching CheckInfoBlock pipeline recompute
        /// that block's string while the panel is visible.
        /// </summary>
        public override string InfoTag1
        {
            get => _infoTag1;
            set => this.RaiseAndSetIfChanged(ref _infoTag1, value);
        }

        public override string InfoTag2
        {
            get => _infoTag2;
            set => this.RaiseAndSetIfChanged(ref _infoTag2, value);
        }

        public override string InfoTag3
        {
            get => _infoTag3;
            set => this.RaiseAndSetIfChanged(ref _infoTag3, value);
        }

        public override string InfoTag4
        {
            get => _infoTag4;
            set => this.RaiseAndSetIfChanged(ref _infoTag4, value);
        }

        /// <summary>
        /// Returns null until the helper field has been assigned.
        /// </summary>
        public override string InfoBlock1 => _infoBlock1?.Value;

        public override string InfoBlock2 => _infoBlock2?.Value;

        public override string InfoBlock3 => _infoBlock3?.Value;

        public override string InfoBlock4 => _infoBlock4?.Value;

        /// <summary>
        /// Set by the CheckInfoBlock1 subscription during activation. The other Block strings are
        /// set the same way by their own pipelines.
        /// </summary>
        public string Block1String
        {
            get => _block1String;
            set => this.RaiseAndSetIfChanged(ref _block1String, value);
        }

        public string Block2String
        {
            get => _block2String;
            set => this.RaiseAndSetIfChanged(ref _block2String, value);
        }

        public string Block3String
        {
            get => _block3String;
            set => this.RaiseAndSetIfChanged(ref _block3String, value);
        }

        public string Block4String
        {
            get => _block4String;
            set => this.RaiseAndSetIfChanged(ref _block4String, value);
        }

        public override int InfoPanelInterval
        {
            get => _infoPanelInterval;
            set => this.RaiseAndSetIfChanged(ref _infoPanelInterval, value);
        }


        /// <summary>
        /// A change to RunTime triggers the CheckInfoBlock1 pipeline while the panel is visible.
        /// </summary>
        [KoObservableDuration(format = "tsFormat")]
        public int RunTime
        {
            get => _runTime;
            set => this.RaiseAndSetIfChanged(ref _runTime, value);
        }


        /// <summary>
        /// Dose1Config is the value formatted into block 2.
        /// </summary>
        public int Dose1Config
        {
            get => _dose1Config;
            set => this.RaiseAndSetIfChanged(ref _dose1Config, value);
        }

        /// <summary>
        /// Every change to Dose1Mode reaches SetDoseModeTags through the activation subscription.
        /// </summary>
        public int Dose1Mode
        {
            get => _dose1Mode;
            set => this.RaiseAndSetIfChanged(ref _dose1Mode, value);
        }

        /// <summary>
        /// Every change to AlertState recomputes the alert colour on the main thread.
        /// </summary>
        public int AlertState
        {
            get => _alertState;
            set => this.RaiseAndSetIfChanged(ref _alertState, value);
        }

        public int Dose1Weight
        {
            get => _dose1Weight;
            set => this.RaiseAndSetIfChanged(ref _dose1Weight, value);
        }


        /// <summary>
        /// Dose is the value formatted into block 4.
        /// </summary>
        public float Dose
        {
            get => _dose;
            set => this.RaiseAndSetIfChanged(ref _dose, value);
        }

        #endregion
    }
}
