/*
 * Runs a meter view model's panel-status polling, its firmware, options and DFU update flows, and
 * its unbundle status stream. Panel polling feeds a shared SerialDisposable that writes each reply
 * into Model.PanelInfoJson until it is stopped. The options and DFU flows each make a new
 * cancellation source, reset the progress state and let a file be chosen before the update routine
 * runs. The firmware flow opens the update dialog instead. The unbundle stream parses replies into
 * Model.StatusJson, and stopping it can finish the update and restart the local connection.
 */
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using ReactiveUI;
using Humanizer;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LDConnectionStd.Interface;
using BrireTo.SDK.ObviRa.Interface;
using BrireTo.SDK.MimeMex.Properties;
using BrireTo.SDK.LDViewModelsStd.Interface;
using BrireTo.SDK.LDViewModelsStd.ViewModels;
using BrireTo.SDK.LDDialogServiceStd;
using BrireTo.SDK.LDViewModelsStd.ViewModels.Dialogs;
using System.Reactive.Threading.Tasks;

namespace BrireTo.SDK.LDViewModelsStd.Base
{
    public abstract partial class SpartanMeterViewModelBase<T>: MeterViewModelBase, ISpartanMeterViewModel
    {
        #region Properties

        /// <inheritdoc />
        public override string InfoBlock3 => _infoBlock3?.Value ?? null;

        /// <inheritdoc />
        public override string InfoBlock4 => _infoBlock4?.Value ?? null;

        /// <inheritdoc />
        public bool IsSdCardInError => _isSdCardInError.Value;

        /// <inheritdoc />
        public bool IsSdCardPresent => _isSdCardPresent.Value;

        /// <inheritdoc />
        public bool IsFirmwareFlashMismatch => _isFirmwareFlashMismatch.Value;

        /// <inheritdoc />
        public SerialDisposable PanelSub
        {
            // The setter raises a change notification only when a different SerialDisposable
            // instance is assigned.
            get => _panelSub;
            set => this.RaiseAndSetIfChanged(ref _panelSub, value);
        }

        /// <inheritdoc />
        public bool IsPanelUpdateActive
        {
            get => _isPanelUpdateActive;
            set => this.RaiseAndSetIfChanged(ref _isPanelUpdateActive, value);
        }

        /// <inheritdoc />
        public bool Suspended
        {
            get => _suspended;
            set => this.RaiseAndSetIfChanged(ref _suspended, value);
        }

        /// <inheritdoc />
        public T MyModel => Model as T;
        /// <summary>
        /// Gives callers of the non-generic interface the same object, which is null when Model is
        /// not a T because of the as-cast.
        /// </summary>
        ISpartanMeterModel ISpartanMeterViewModel<ISpartanMeterModel>.MyModel => MyModel;
        public UpdateType LastUpdateType { get; set; }
        public bool IsDfuMode { get; set; } = false;
        public UpdateType UpdateType { get; set; }

        public IObservable<Unit> CheckMeterRunState { get; set; }
        public IObservable<int> UpdateBarTimeout { get; set; }
        public IObservable<int> UpdateStageTimeout { get; set; }
        public IObservable<bool> CheckInfoBlock1 { get; set; }
        public IObservable<bool> CheckInfoBlock2 { get; set; }
        public IObservable<bool> CheckInfoBlock3 { get; set; }
        public IObservable<bool> CheckInfoBlock4 { get; set; }
        public IObservable<bool> CheckPanelUpdate { get; set; }

        public bool IsBleDisabled { get; set; } = false;
        public bool IsBleDowngrade { get; set; } = false;
        #endregion Properties

        #region Commands

        public virtual ReactiveCommand<Unit, Unit> StartPanelUpdateCommand => this._startPanelUpdateCommand; 

        public virtual ReactiveCommand<Unit, Unit> StopPanelUpdateCommand => this._stopPanelUpdateCommand;

        public virtual ReactiveCommand<Unit, Unit> UpdateDfuModeCommand => this._updateDfuModeCommand;

        public virtual IObservable<Unit> OnStartPanelUpdate()
        {
            // Set before subscribing, so the flag is already true when the first panel reply
            // arrives.
            IsPanelUpdateActive = true;
            var panelObs = MyModel.StartPanelUpdateRx(StatusInterval);
            // Created once and reused. Assigning its Disposable disposes the previous one, so a
            // second start replaces the earlier subscription instead of stacking a second poller.
            if (PanelSub == null)
                PanelSub = new SerialDisposable { Disposable = Disposable.Empty };
            // When the model returns no observable, null is assigned, which still disposes any
            // earlier subscription.
            PanelSub.Disposable = panelObs?.Subscribe(
                x =>
                {
                    if (x != null)
                    {
                        // Only a JObject survives the as-cast, so a JSON array reply sets
                        // PanelInfoJson to null.
                        if (x.Json != null)
                            Model.PanelInfoJson = x.Json as JObject;
                    }
                    // Each reply is disposed once its JSON has been taken, so no reply object
                    // outlives its callback.
                    x?.Dispose();
                },
                ex =>
                {
                },
                () =>
                {
                });

            // Completes at once without emitting, because polling continues through PanelSub
            // rather than through this return value.
            return Observable.Empty<Unit>(Unit.Default);
        }

        public virtual IObservable<Unit> OnStopPanelUpdate()
        {
            IsPanelUpdateActive = false;

            // Disposing the inner subscription while keeping the SerialDisposable lets a later
            // start reuse it.
            if (PanelSub != null)
            {
                PanelSub.Disposable = Disposable.Empty;
            }

            return Observable.Empty<Unit>(Unit.Default);
        }

        #endregion Commands

        #region Methods

        public override IObservable<Unit> OnFirmwareUpdate()
        {
            UpdateType = UpdateType.Firmware;
            // A new source per run keeps a cancel from an earlier run from affecting this one.
            UpdateCts = new System.Threading.CancellationTokenSource();
            // The dialog opens with firmware as the only update it offers, and its file path comes
            // from the newest known firmware file.
            UpdateVm = new UpdateMeterDialogViewModel(this, _cache)
            {
                IsModal = false,
                IsFirmwareChecked = true,
                IsOptionsChecked = false,
                IsIntEtChecked = false,
                IsUpdateAllChecked = false,
                LastFirmwareFilePath = GetLatestFirmwareUpdateFilePath(),
                LastOptionsFilePath = string.Empty,
                LastIntEtFilePath = string.Empty,
                CanDoFirmwareUpdate = FirmwareUpdateAvailable,
                CanDoOptionsUpdate = false,
                CanDoIntEtUpdate = false,
                UpdateNotice = UpdateNotice,
            };
            // Copies the path the dialog was built with, so the view model and dialog begin on the
            // same file.
            UpdateFilePath = UpdateVm.LastFirmwareFilePath;
            UpdateVm.IsFirmwareChecked = true;
            UpdateVm.IsUpdateAllChecked = true;
            UpdateVm.LastUpdateType = UpdateType.Firmware;
            ResetProgress();
            IsUpdateInProgress = true;
            UpdateStage = UpdateProgressStage.Start;
            UpdateView = UpdateProgressView.Progress;

            // StartAsync begins the task immediately without a subscriber, so the dialog is opened
            // but its result is not awaited here.
            Observable.StartAsync(async () =>
            {
                return await DialogService.InvokeCustom(UpdateVm).ConfigureAwait(false);
            });

            // Emits one Unit right away, before the dialog closes.
            return Observable.Return(Unit.Default);
        }

        private async System.Threading.Tasks.Task HandleUpdatePathAsync(string path, UpdateFileType uft)
        {
            UpdateFilePath = path;
            if (string.IsNullOrEmpty(UpdateFilePath))
            {
                IsUpdateInProgress = false;
                IsUpdatePanelVisible = false;
                LDStateFlags.IsAnyMeterUpgrading = false;
            }
            else
            {
                await UpdateMeterAsync(UpdateFilePath, uft, UpdateCts.Token);
            }

        }

        public override IObservable<Unit> OnOptionsUpdate()
        {
            UpdateCts = new System.Threading.CancellationTokenSource();
            ResetProgress();
            IsUpdateInProgress = true;
            UpdateType = UpdateType.Options;
            UpdateStage = UpdateProgressStage.Start;
            UpdateView = UpdateProgressView.Progress;
            UpdateMessage = Resources.GIDS_updatingOptions + "...";
            UpdateBar = 0;
            UpdateFilePath = GetLatestOptionsUpdateFilePath();
            // The file type depends on both the meter type and the update kind, and it is passed
            // on to choosing the file and to the update.
            var uft = FileTypes.GetFileType(Model.MeterType, UpdateType.Options);

            // The continuation gets the chosen path. A null or empty path ends the flow by
            // clearing the in-progress, panel-visible and global upgrading flags, so no update is
            // sent.
            return ChooseUpdateFile(uft, UpdateFilePath).ContinueWithAsync(async path =>
            {
                UpdateFilePath = path;
                if (string.IsNullOrEmpty(UpdateFilePath))
                {
                    IsUpdateInProgress = false;
                    IsUpdatePanelVisible = false;
                    LDStateFlags.IsAnyMeterUpgrading = false;
                }
                else
                {
                    await UpdateMeterAsync(UpdateFilePath, uft, UpdateCts.Token);
                }
            }).ToObservable();
        }

        public virtual IObservable<Unit> OnDfuModeUpdate()
        {
            UpdateCts = new System.Threading.CancellationTokenSource();
            ResetProgress();
            IsUpdateInProgress = true;
            // DFU starts at the switch stage and uses the second progress view, unlike the other
            // flows, which start at Start with the first view.
            UpdateStage = UpdateProgressStage.SwitchToDfu;
            UpdateView = UpdateProgressView.Progress2;
            UpdateMessage = Resources.GIDS_updatingFirmware + "...";
            UpdateBar = 0;
            UpdateFilePath = string.Empty;

            // The path the developer panel last used for DFU wins. Otherwise the newest firmware
            // file is suggested.
            if (!string.IsNullOrEmpty(DevPanelVM?.LastDfuFilePath))
            {
                UpdateFilePath = DevPanelVM?.LastDfuFilePath;
            }

            if (string.IsNullOrEmpty(UpdateFilePath))
            {
                UpdateFilePath = GetLatestFirmwareUpdateFilePath();
            }
            var uft = FileTypes.GetFileType(Model.MeterType, UpdateType.Firmware);
            return ChooseUpdateFile(uft, UpdateFilePath).ContinueWithAsync(async path =>
            {
                UpdateFilePath = path;
                if (string.IsNullOrEmpty(UpdateFilePath))
                {
                    IsUpdateInProgress = false;
                    IsUpdatePanelVisible = false;
                    LDStateFlags.IsAnyMeterUpgrading = false;
                }
                else
                {
                    // Remembers the chosen file and the meter type on the developer panel, so the
                    // next DFU run suggests the same file.
                    if (DevPanelVM != null)
                    {
                        DevPanelVM.LastDfuFilePath = UpdateFilePath;
                        DevPanelVM.DfuMeterType = Model.MeterType;
                    }
                    await UpdateDfuModeAsync(UpdateFilePath, uft, UpdateCts.Token);
                }
              
            }).ToObservable();
        }


        public override IObservable<RawResponse> OnStartUnbundleUpdate()
        {
            // A disposed SerialDisposable would dispose any new assignment at once, so it is
            // replaced as well as created when missing.
            if (UnbundleSub == null || UnbundleSub.IsDisposed)
            {
                UnbundleSub = new SerialDisposable { Disposable = Disposable.Empty };
            }
            var requestKey = "G";
            var unbundleObs = Model.StartUnbundleUpdateRx(requestKey);
            UnbundleSub.Disposable = unbundleObs?.Subscribe(
                raw =>
                {
                    var jsonStr = string.Empty;
                    // Starts as a failure, so an unsuccessful reply or an unexpected exception
                    // still yields a Failed status.
                    var json = new JObject() { ["Result"] = "Failed" };
                    try
                    {
                        if (raw?.Success == true)
                        {
                            // The raw data is sanitized first and parsed only when the reply
                            // reports success.
                            jsonStr = raw.CleanRawDataViaRegex(raw.Data, JsonSanitization.SqStringRegexOnly);
                            json = JObject.Parse(jsonStr);
                        }
                    }
                    catch (Newtonsoft.Json.JsonReaderException jrex)
                    {
                        jrex.ToFullExceptionString();
                        // Malformed JSON stores the raw reply text as Result instead of "Failed",
                        // so the zeroing below does not apply to it.
                        json = new JObject() { ["Result"] = raw?.ToString() };

                    }
                    catch(Exception ex)
                    {
                        ex.ToFullExceptionString();
                    }
                    finally
                    {
                        // Only while unbundling is active does a failed status also carry Mode 0
                        // and Runtime 0. For example, an unsuccessful reply gives
                        // {"Result":"Failed","Mode":0,"Runtime":0}.
                        if (IsUnbundleUpdateActive)
                        {
                            if (json["Result"]?.ToString() == "Failed")
                            {
                                json["Mode"] = 0;
                                json["Runtime"] = 0;
                            }
                        }
                    }

                    if (json.ToString().Length > 0)
                        Model.StatusJson = json;  // Status is updated thru this property!  Status should not be updated elsewhere!

                },
                ex =>
                {
                    ex.ToFullExceptionString();
                },
                () =>
                {
                });
            // The model's stream itself is returned, so a caller's subscription is separate from
            // UnbundleSub and ending one leaves the other running.
            return unbundleObs;
        }

        public override IObservable<Unit> OnStopUnbundleUpdate()
        {
            // Cleared first, so status replies arriving after this point no longer get Mode and
            // Runtime zeroed.
            IsUnbundleUpdateActive = false;
            // Deferred, so the finish request goes out only when the result is subscribed, once
            // per subscription.
            return Observable.Defer(async () =>
            {
                if (MyModel.AreFilesValid())
                {
                    var response = await MyModel.FinishUpdateAsync();

                    // Only a valid reply with value "1" shows the two notices and restarts the
                    // local connection. Any other reply still completes with a Unit.
                    if (response.IsValid() && response.ResponseValue == "1")
                    {
                            DialogService.ShowInfo(Resources.GIDS_unbundlingPleaseChangePassword, Resources.GIDS_pleaseRestart, "PwChanged");
                            DialogService.ShowInfo(Resources.GIDS_changingPasswordToFactoryDefault, Resources.GIDS_pleaseWait, "Restarting", 1200);
                            ReloadLocal();
                    }
                }

                return Observable.Return(Unit.Default);
            });
        }

        public virtual async Task<JObject> GetDefaultSettings()
        {
            // Fetched on the first call and cached after that. A null result leaves the cache
            // empty, so the next call fetches again.
            if (_defaultSettings == null)
            {
                // X21 meters request the "x21" defaults, and every other meter type requests
                // "730".
                var model = Model.MeterType.IsX21() ? "x21" : "730";
                _defaultSettings = await GetJson($"/sdk?func=downloaddefaults&type={model}");
            }
            return _defaultSettings;
        }

        /// <summary>
        /// Sends an SDK query to the meter and returns the reply when it is a JSON object, else null.
        /// </summary>
        public async Task<JObject> GetJson(string query)
        {
            // The response is disposed when the method returns, and the continuation may run off
            // the calling thread.
            using var resp = await Model.Connection.GetJsonAsync(query).ConfigureAwait(false);
            return resp?.Json as JObject;
        }

        /// <summary>
        /// Restarts the local helper connection, so it reconnects with the meter's factory password.
        /// </summary>
        private void ReloadLocal() => (Model.Connection as IDaemonConnection)?.Restart();

        #endregion Methods
    }
}
