/*
 * Decides whether each meter row shows a multi-select checkbox or a warning, based on the
 * container's column state, whether the meter is online, meter-type grouping and the user's
 * permission level. SetMultiSelectCheckVisibilityAsync calls ShowMultiSelectCheckForEventAsync,
 * which also sets the warning tooltip as a side effect. Reactive helpers create, reset and dispose
 * SerialDisposable subscriptions lazily through Observable.Defer, and Dispose relies on them to
 * tear down the status, unbundle and update-timeout subscriptions. Most private members ignore
 * their argument and either assign a property or run an async refresh through
 * Observable.FromAsync.
 */
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDConnectionStd.Models;
using BrireTo.SDK.MimeMex;
using BrireTo.SDK.LDViewModelsStd.Interface;
using BrireTo.SDK.LDViewModelsStd.Utilities;
using BrireTo.SDK.LDViewModelsStd.ViewModels.Dialogs;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using LDConstants = BrireTo.SDK.LorvaDex.Core.SlmConstants;

namespace BrireTo.SDK.LDViewModelsStd.Base
{
#nullable enable
//
// Summary:
//     An abstract base class for all compatible meter view models.
    public abstract partial class MeterViewModelBase : TabViewModelBase, IMeterViewModel, IAgencySupport
    {
        #region Public Methods
        /// <summary>
        /// There are three outcomes. Both indicators are Collapsed when the multi-select column is
        /// off. Both are Hidden when the parent is collapsed, the meter is offline or its type does
        /// not match. Otherwise exactly one of the two is Visible, depending on the permission
        /// check.
        /// </summary>
        public override async Task SetMultiSelectCheckVisibilityAsync()
        {
            if (Container?.IsMultiSelectColumnVisible == true)
            {
                if (IsParentExpanded && IsOnline)
                {
                    // The match is either an exact type match or a shared group; for example, an
                    // M821 row matches a container type of M721 because both map to "x21".
                    if (Model.MeterType == Container.MultiSelectMeterType
                        || IsSameMultiGroupType(Model!.MeterType,
                                                Container.MultiSelectMeterType))
                    {
                        // This call also sets MultiSelectWarningTooltip, so the tooltip is already
                        // current when the warning becomes visible.
                        var showMultiSelect = await ShowMultiSelectCheckForEventAsync(Container.MultiSelectEvent);

                        MultiSelectCheckVisibility = showMultiSelect ? VisibleState.Visible : VisibleState.Hidden;
                        MultiSelectWarningVisibility = showMultiSelect ? VisibleState.Hidden : VisibleState.Visible;

                        return;
                    }
                }

                MultiSelectCheckVisibility = VisibleState.Hidden;
                MultiSelectWarningVisibility = VisibleState.Hidden;
            }
            else
            {
                MultiSelectCheckVisibility = VisibleState.Collapsed;
                MultiSelectWarningVisibility = VisibleState.Collapsed;
            }
        }

        /// <summary>
        /// The result is computed synchronously and wrapped in a completed task. The permission
        /// level comes from UserInfo["Perm"], or is None when not authenticated. If "Perm" is
        /// absent, the level is null, and every lifted comparison against null is false.
        /// </summary>
        public override Task<bool> ShowMultiSelectCheckForEventAsync(MultiSelectEvent eventType)
        {
            var val = false;
            var userPermLevel = IsAuthenticated ? UserInfo!["Perm"]?.ToObject<UserPermissions>() : UserPermissions.None;
            // An offline connection, or a meter that does not require authentication, passes
            // whatever the permission level is.
            var isOfflineOrAuthNotRequired = Model.Connection.ConnectionType == ConnectionType.Offline
                || !IsAuthRequired;

            switch (eventType)
            {
                case MultiSelectEvent.IsAuthenticationRequired:
                    // A required event needs Super or higher, so a user whose level is above None
                    // but below Super passes the optional case but not this one.
                    val = isOfflineOrAuthNotRequired || userPermLevel >= UserPermissions.Super;

                    MultiSelectWarningTooltip = MimeMex.Properties.Resources.GIDS_suppliedCredNotOnMeter;
                    break;
                case MultiSelectEvent.IsAuthenticationOptional:
                    val = isOfflineOrAuthNotRequired || userPermLevel > UserPermissions.None;

                    MultiSelectWarningTooltip = MimeMex.Properties.Resources.GIDS_noSuppliedCredentials;
                    break;
                case MultiSelectEvent.IsOffline:
                case MultiSelectEvent.None:
                // IsOffline, None and any unlisted event always yield false, so the warning shows
                // with the credential tooltip.
                default:
                    val = false;

                    MultiSelectWarningTooltip = MimeMex.Properties.Resources.GIDS_suppliedCredNotOnMeter;
                    break;
            }

            return Task.FromResult(val);
        }

        /// <summary>
        /// Maps both types to a group key and compares the keys. Unlisted types map to "none" and
        /// never count as the same group, even when equal. For example, LxT and LxTse both give
        /// "lxt", so the result is true; M831 and M831C give "831" and "831c", so it is false.
        /// </summary>
        public override bool IsSameMultiGroupType(MeterType left, MeterType right)
        {
            var leftId = left switch
            {
                MeterType.LxT or
                MeterType.LxTse => "lxt",
                MeterType.M831 => "831",
                MeterType.HVM200 or
                MeterType.HVM100 => "hvm",
                MeterType.M831C => "831c",
                MeterType.M730 or
                MeterType.M730IS or
                MeterType.MWD730 => "730",
                MeterType.M821 or
                MeterType.M721 or
                MeterType.M821SE or
                MeterType.M721SE or
                MeterType.Pro616 => "x21",
                _ => "none"
            };

            // This table must stay identical to the left-hand one, or grouping becomes asymmetric.
            var rightId = right switch
            {
                MeterType.LxT or
                MeterType.LxTse => "lxt",
                MeterType.M831 => "831",
                MeterType.HVM200 or
                MeterType.HVM100 => "hvm",
                MeterType.M831C => "831c",
                MeterType.M730 or
                MeterType.M730IS or
                MeterType.MWD730 => "730",
                MeterType.M821 or
                MeterType.M721 or
                MeterType.M821SE or
                MeterType.M721SE or
                MeterType.Pro616 => "x21",
                _ => "none"
            };

            return leftId == rightId && leftId != "none";
        }
        /// <summary>
        /// Emits a single Unit after reporting, so a pipeline can continue past the error; with a
        /// null Container nothing is shown but the Unit is still emitted.
        /// </summary>
        public virtual IObservable<Unit> ShowReactiveUnhandledException(Exception ex)
        {
            Container?.ShowUnhandledException(ex);

            return Observable.Return(Unit.Default);
        }
        /// <summary>
        /// A value of 0 gives the dose label; any other value, including negatives, gives the Leq
        /// label.
        /// </summary>
        public virtual string GetMetricTypeLabel(int metricType) => metricType == 0 ? "% (Dose)" : "dB (Leq)";

        /// <summary>
        /// Indexes DefaultOptionFlags by the enum's numeric value, so a meter type beyond the
        /// array's length throws IndexOutOfRangeException.
        /// </summary>
        public uint GetDefaultOptionMask() => LDConstants.DefaultOptionFlags[(int)Model.MeterType];

        /// <summary>
        /// Firmware and options share one condition: online, not on BLE, and no update running on
        /// this meter or any other. The IntEt update is never available in the base implementation.
        /// </summary>
        public virtual Task SetUpdateAvailability()
        {
            IsFirmwareUpdateAvailable = IsOnline && !Model.IsBleConnection && !IsUpdateInProgress && !IsAnyMeterUpdateInProgress;
            IsOptionsUpdateAvailable = IsOnline && !Model.IsBleConnection && !IsUpdateInProgress && !IsAnyMeterUpdateInProgress;
            IsIntEtUpdateAvailable = false;

            return Task.CompletedTask;
        }
        /// <summary>
        /// These three overloads forward to the model's IAgencySupport implementation.
        /// </summary>
        public virtual Task<(bool, AgencyType)> CheckAgencyApprovedFirmware(string version) => ((IAgencySupport)Model)?.CheckAgencyApprovedFirmware(version)!;
        public virtual Task<(bool, AgencyType)> CheckAgencyApprovedFirmware(string version, MeterType meterType) => ((IAgencySupport)Model)?.CheckAgencyApprovedFirmware(version, meterType)!;
        public virtual Task<(bool, AgencyType)> CheckAgencyApprovedFirmware(string version, MeterType meterType, bool isEnabled) => ((IAgencySupport)Model)?.CheckAgencyApprovedFirmware(version, meterType, isEnabled)!;

        /// <summary>
        /// Raises OptionUploadFinished with this view model as the sender.
        /// </summary>
        public void OnOptionUploadFinished(bool success) => OptionUploadFinished?.Invoke(this, success);

        #endregion

        #region Protected Methods

        #region Protected Virtual Methods

        protected virtual Task OnUpdateBarChanged(int val) => Task.CompletedTask;
        #endregion

        /// <summary>
        /// Defer builds a fresh SerialDisposable for each subscription. Starting from
        /// Disposable.Empty means the first real assignment has nothing meaningful to dispose.
        /// </summary>
        protected IObservable<SerialDisposable> CreateSerialDisposable()
            => Observable.Defer(() =>
            {
                var serialDisposable = new SerialDisposable
                {
                    Disposable = Disposable.Empty,
                };

                return Observable.Return(serialDisposable);
            });

        /// <summary>
        /// Assigning Empty disposes the current inner subscription but leaves the SerialDisposable
        /// reusable. A null sub makes the comparison false, so it is skipped, as is one already
        /// disposed.
        /// </summary>
        protected IObservable<Unit> CloseSerialSubscription(SerialDisposable? sub)
            => Observable.Defer(() =>
            {
                if (false == sub?.IsDisposed)
                {
                    sub.Disposable = Disposable.Empty;
                }

                return Observable.Return(Unit.Default);
            });

        /// <summary>
        /// Unlike CloseSerialSubscription, this disposes the SerialDisposable itself, so it cannot
        /// hold subscriptions afterwards.
        /// </summary>
        protected IObservable<Unit> DisposeSerialSubscription(SerialDisposable? sub)
            => Observable.Defer(() =>
            {
                if (sub is not null)
                {
                    sub.Disposable = Disposable.Empty;

                    sub.Dispose();
                    sub = null;
                }

                return Observable.Return(Unit.Default);
            });

        /// <summary>
        /// The finally block guarantees base.Dispose runs even if cancelling or disposing one of
        /// these members throws.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (!_isDisposed)
                {
                    if (disposing)
                    {
                        // Cancel is called before Dispose so pending update work is signalled
                        // before the token source is released.
                        UpdateCts?.Cancel();
                        UpdateCts?.Dispose();

                        // Subscribe is required because the deferred body does nothing until
                        // subscribed.
                        DisposeSerialSubscription(StatusSub).Subscribe();
                        DisposeSerialSubscription(UnbundleSub).Subscribe();
                        DisposeSerialSubscription(UpdateTimeoutSub).Subscribe();

                        UpdateVm?.Dispose();
                        UpdateVm = null;

                        _disposables?.Dispose();
                        _disposables = null;
                    }

                    IsDisposed = true;
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        #endregion

        #region Open Private Methods
        /// <summary>
        /// Priority order is Downloading, then Offline, then AutoDownloadEnabled, then HasFiles or
        /// NoFiles. For example, an online meter with files, not downloading and with auto-download
        /// on, yields AutoDownloadEnabled.
        /// </summary>
        private FileState GetFileState()
        {
            var fileState = Model.HasFiles ? FileState.HasFiles : FileState.NoFiles;

            if (IsDownloading)
            {
                fileState = FileState.Downloading;
            }
            else if (!IsOnline)
            {
                fileState = FileState.Offline;
            }
            else if (AutoDownload.IsAutoDownloadOn(Container!.AutoDownloadDefault))
            {
                fileState = FileState.AutoDownloadEnabled;
            }

            return fileState;
        }

        /// <summary>
        /// Pushes the setting to the device panel without awaiting it. When the download manager
        /// supports automation, it then starts or stops monitoring this meter, depending on whether
        /// the event counts as on given the container default.
        /// </summary>
        private void UpdateAutoDownloadSettings(DownloadEvent autoDownload)
        {
            DevPanelVM?.SetAutoDownload(Id, autoDownload).SafeFireAndForget();

            if (DevPanelVM?.DownloadManager is IAutomatedDownloadManager man)
            {
                if(autoDownload.IsAutoDownloadOn(Container!.AutoDownloadDefault))
                {
                    man.StartMonitoringFiles(this);
                }
                else man.StopMonitoring(this);
            }
        }

        /// <summary>
        /// Queries permissions, stores the returned level into UserInfo, and sends a keepalive only
        /// for a nonzero level, discarding its result. A zero level or a failed call clears
        /// UserInfo.
        /// </summary>
        private async Task CheckAuthAndKeepAlive()
        {
            const string PermCmd = "getPermissions";
            using (var result = await Model.CallSdkAsync(PermCmd))
            {
                if (result?.Success ?? false)
                {
                    // UserInfo is assumed non-null here; ParseJsonAndCheckAuthLevel only calls
                    // this method when IsAuthenticated is true.
                    UserInfo!["Perm"] = result.Json!["Perm"];
                    if ((int)(result.Json?["Perm"] ?? 0) != 0)
                    {
                        const string KeepAliveCmd = "keepalive";
                        using (var result2 = await Model.CallSdkAsync(KeepAliveCmd))
                        {
                            return;
                        }
                    }
                    else UserInfo = null;
                }
                else UserInfo = null;
            }
        }

        /// <summary>
        /// The tuple is ignored, and each subscription reruns SetStatusUpdateFunc.
        /// </summary>
        private IObservable<Unit> InvokeSetupStatusInfoManager((bool IsActive, bool IsOnline, bool IsViewOpen) _)
            => Observable.FromAsync(
                async () =>
                {
                    await SetStatusUpdateFunc();
                });

        private void SetCanStartStatusUpdate(bool _) => CanStartStatusUpdate = Observable.Return(_);
        private void SetCanStopStatusUpdate(bool _) => CanStopStatusUpdate = Observable.Return(_);
        private void SetCanStartUnbundleUpdate(bool _) => CanStartUnbundleUpdate = Observable.Return(_);

        /// <summary>
        /// Errors from parsing or the permission call are caught, so the returned observable
        /// completes instead of erroring and ending an outer pipeline.
        /// </summary>
        private IObservable<Unit> ParseJsonAndCheckAuthLevel(JObject _)
            => Observable.FromAsync(
                async () =>
                {
                    try
                    {
                        await ParseJson(_);

                        if (IsAuthenticated)
                        {
                            await CheckAuthAndKeepAlive();
                        }
                    }
                    catch (Exception) { }
                });

        /// <summary>
        /// Same as ParseJsonAndCheckAuthLevel but without the permission check and keepalive.
        /// </summary>
        private IObservable<Unit> ParseJsonResetAuth(JObject _)
            => Observable.FromAsync(
                async () =>
                {
                    try
                    {
                        await ParseJson(_);
                    }
                    catch (Exception) { }
                });

        private void SetOnline(bool _)
        {
            IsOnline = _;
        }

        /// <summary>
        /// The timestamp is ignored, and StartAsync begins the check as soon as this method is
        /// called, not on subscription.
        /// </summary>
        private IObservable<bool> CheckDownloading(DateTime dt) => Observable.StartAsync(async () => await CheckIsDownloadingTimeStamp());

        private void SetDownloading(bool _) => IsDownloading = _;

        /// <summary>
        /// Attach and detach must be paired with the same handler instance, or the handler stays
        /// subscribed.
        /// </summary>
        private void AttachToUpdateProgress(EventHandler<ProgressEventArgs> ev) => UpdateProgress += ev;
        private void DetachFromUpdateProgress(EventHandler<ProgressEventArgs> ev) => UpdateProgress -= ev;

        /// <summary>
        /// The flag is ignored; availability is re-evaluated from current state.
        /// </summary>
        private IObservable<bool> FirmwareUpdateAvailableChanged(bool _) => Observable.FromAsync(
            async () => await FirmwareUpdateAvailableChanged());

        private void SetCanUpdateFirmware(bool _) => CanUpdateFirmware = Observable.Return(_);

        private IObservable<bool> OptionsUpdateAvailableChanged(bool _) => Observable.FromAsync(
            async () => await OptionsUpdateAvailableChanged());

        private void SetCanUpdateOptions(bool _) => CanUpdateOptions = Observable.Return(_);

        /// <summary>
        /// Stores the observable itself, whereas the sibling setters wrap a bool in
        /// Observable.Return.
        /// </summary>
        private void SetCanUpdateIntEt(IObservable<bool> _) => CanUpdateIntEt = _;

        private void SetInterval(int _) => StatusInterval = _;

        private void SetProgressBarVisibility(bool _) => IsProgressBarVisible = _;
        private void SetProgressMessage(string _) => UpdateMessage = _;
        private void SetProgressValue(int _) => UpdateBar = _;
        private void SetProgressRate(double _) => UpdateProgressSpeed = _;

        /// <summary>
        /// Sets the same property as SetProgressBarVisibility.
        /// </summary>
        private void SetUpdateProgressVisible(bool _) => IsProgressBarVisible = _;

        private void SetUpdateProgressMessage(string _) => UpdateMessage = _;

        private IObservable<Unit> InvokeOnUpdateBarChanged(int _) => Observable.FromAsync(
            async () => await OnUpdateBarChanged(_));

        private IObservable<Unit> InvokeSetMultiSelectCheckVisibilityAsync(Unit _) => Observable.FromAsync(
            async () => await SetMultiSelectCheckVisibilityAsync());

        /// <summary>
        /// Returns the assigned value, so it can serve as a projection that also records the user
        /// info.
        /// </summary>
        private JObject SetUserInfo(JObject _) => UserInfo = _;

        /// <summary>
        /// Only the first of the two download events is applied.
        /// </summary>
        private void OnAutoDownloadChanged((DownloadEvent, DownloadEvent) _) => UpdateAutoDownloadSettings(_.Item1);

        #endregion

        #region Updates

        /// <summary>
        /// The stage list is ignored, and the stage handling reads current state instead.
        /// </summary>
        private IObservable<Unit> OnUpdateStageChanged(IList<UpdateProgressStage> tpl)
            => Observable.FromAsync(
                async () => await OnUpdateStageChanged());

        /// <summary>
        /// The tuple's fields are not read; each emission reruns the public SetUpdateAvailability.
        /// </summary>
        private IObservable<Unit> SetUpdateAvailability((bool y, 
                                                         bool fup, 
                                                         bool fua, 
                                                         bool ofp, 
                                                         UpdateKind k, 
                                                         bool ib) tpl) 
            => Observable.FromAsync(
                async () => await SetUpdateAvailability());

        private void SetIsFirmwareAgencyApproved(bool y) => IsFirmwareAgencyApproved = y;
        private void SetAgency(AgencyType y) => Agency = y;

        private void UpdateIsOnline(bool v) => Model.IsOnline = v;
        /// <summary>
        /// Active and view-open state both follow the single connected flag.
        /// </summary>
        private void UpdateIsConnected(bool v)
        {
            Model.IsActive = v;
            Model.IsViewOpen = v;
        }
        /// <summary>
        /// With no file manager, both file updates do nothing.
        /// </summary>
        private void SetFileCount(int count) => FileMgr?.UpdateFileCount(count);
        private void SetFilesFileOp(bool isFileOp) => FileMgr?.UpdateFileOp(isFileOp);
        #endregion
    }
}
