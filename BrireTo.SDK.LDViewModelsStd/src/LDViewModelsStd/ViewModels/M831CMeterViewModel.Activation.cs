/*
 * Sets up the 831C tab view model when it activates, and decides which multi-select toolbar
 * actions are enabled. HandleActivation activates the model if it supports activation and builds
 * the panel start and stop commands. It sends errors from those commands and from four info-block
 * commands to one error display. It also keeps mode, icon visibility and info-block text in step
 * with property changes. The panel update starts when the meter is online, the info panel is
 * visible and no update is running, and stops when that combination turns false.
 * IsMultiSelectEventEnabled weighs connection type, firmware version and permissions, and sets a
 * tooltip as it decides.
 */
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.DependencyInjection;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.MimeMex.Properties;
using BrireTo.SDK.LDViewModelsStd.Interface;
using ReactiveUI;
using Splat;

namespace BrireTo.SDK.LDViewModelsStd.ViewModels;

/// <summary>
/// This is the root ViewModel for the 831C meter tab.
/// </summary>
public partial class M831CMeterViewModel : M831AMeterViewModel, I831CMeterViewModel, I831AMeterViewModel, ISlmMeterViewModel, IMeterViewModel, ITabViewModel, IAsyncInitialization, ITabInfoPanel, IHasFiles, ILegacyCompliant, IDisposable, ISupportMultiSelect, ISupportBrowser, IShowMessage, IActivatableViewModel, IUseUpdateMeterDialog, IUpdateProgress, IVersionSupport, ICommonMeterCommand, IAgencySupport, ISupportSD2Flash, IKeyGenOptionUpdate, ISupportInfoPanel, IMultiSelectFirmwareUpdate
{
    /// <summary>
    /// Sets up the commands and bindings when the view model is activated.
    /// </summary>
    private async Task HandleActivation(CompositeDisposable d)
    {
        // Any exception in setup, including from GetAllProperties, is logged and not rethrown, so
        // the steps after it are skipped.
        try
        {
            // Models that are not activatable are used as they are.
            if (Model is IActivatableReactiveObject activatable)
            {
                activatable.Activator.Activate();
            }

            // The commands are rebuilt on each activation and disposed with d. Each takes the
            // can-execute observable held by CanStartPanelUpdate or CanStopPanelUpdate at this
            // moment; a later reassignment of those properties does not reach an existing command.
            _startPanelUpdateCommand = ReactiveCommand.CreateFromObservable(OnStartPanelUpdate, CanStartPanelUpdate).DisposeWith(d);
            _stopPanelUpdateCommand = ReactiveCommand.CreateFromObservable(OnStopPanelUpdate, CanStopPanelUpdate).DisposeWith(d);

            // Errors from the two panel commands and the four info-block commands are shown
            // through one subscription. SelectMany runs a display for each error while the stream
            // keeps going.
            Observable.Merge(
                    _startPanelUpdateCommand.ThrownExceptions,
                    _stopPanelUpdateCommand.ThrownExceptions,
                    _infoBlock1.ThrownExceptions,
                    _infoBlock2.ThrownExceptions,
                    _infoBlock3.ThrownExceptions,
                    _infoBlock4.ThrownExceptions)
                .SelectMany(ex => ShowReactiveUnhandledException(ex))
                .Subscribe()
                .DisposeWith(d);

            this.WhenAnyValue(x => x.MeterMode)
                .Subscribe(y => IsAudCalMode = InstrumentMode.AudCal == y)
                .DisposeWith(d);

            // IsActive and IsSelected only trigger a re-evaluation; the result depends on the icon
            // and the auth state.
            this.WhenAnyValue(x => x.InfoIcon, x => x.IsActive, x => x.IsSelected, x => x.IsAuthRequired, x => x.IsAuthenticated)
                .Select(_ =>
                {
                    var visible = false;
                    // With the InfoPanel icon, auth required and the user not authenticated, the
                    // icon is hidden and the panel is also closed. With the same icon and no auth
                    // required, the icon shows.
                    if (ImageId.InfoPanel == InfoIcon)
                    {
                        visible = true;
                        if (IsAuthRequired && !IsAuthenticated)
                        {
                            IsInfoPanelVisible = false;
                            visible = false;
                        }
                    }
                    return visible;
                })
                .Subscribe(y => InfoIconVisible = y)
                .DisposeWith(d);

            // Each block stream emits only while the panel is visible, on any change to its tag or
            // value. Publish and RefCount share one upstream subscription. A Leq change while the
            // panel is hidden does nothing, and opening the panel recomputes Block1String.
            CheckInfoBlock1 = this.WhenAnyValue(x => x.IsInfoPanelVisible, x => x.InfoTag1, x => x.Leq)
                .Select(y => y.Item1)
                .Where(y => y)
                .Publish()
                .RefCount();
            CheckInfoBlock1.Subscribe(_ => Block1String = TransformMetric(InfoTag1, Leq)).DisposeWith(d);

            CheckInfoBlock2 = this.WhenAnyValue(x => x.IsInfoPanelVisible, x => x.InfoTag2, x => x.NumEvents)
                .Select(y => y.Item1)
                .Where(y => y)
                .Publish()
                .RefCount();
            CheckInfoBlock2.Subscribe(_ => Block2String = TransformMetric(InfoTag2, NumEvents)).DisposeWith(d);

            CheckInfoBlock3 = this.WhenAnyValue(x => x.IsInfoPanelVisible, x => x.InfoTag3, x => x.Lpeak)
                .Select(y => y.Item1)
                .Where(y => y)
                .Publish()
                .RefCount();
            CheckInfoBlock3.Subscribe(_ => Block3String = TransformMetric(InfoTag3, Lpeak)).DisposeWith(d);

            CheckInfoBlock4 = this.WhenAnyValue(x => x.IsInfoPanelVisible, x => x.InfoTag4, x => x.Lpeak)
                .Select(y => y.Item1)
                .Where(y => y)
                .Publish()
                .RefCount();
            CheckInfoBlock4.Subscribe(_ => Block4String = TransformMetric(InfoTag4, Lpeak)).DisposeWith(d);

            // If the meter is online and the panel is visible but an update is running, the value
            // is false.
            CheckPanelUpdate = this.WhenAnyValue(x => x.IsOnline, x => x.IsInfoPanelVisible, x => x.IsUpdateInProgress,
                    (online, visible, updating) => online && visible && !updating)
                .Publish()
                .RefCount();
            // Each value is wrapped as a single-value observable.
            CheckPanelUpdate.Subscribe(y => CanStartPanelUpdate = Observable.Return(y)).DisposeWith(d);

            this.WhenAnyValue(x => x.IsPanelUpdateActive)
                .Subscribe(y => CanStopPanelUpdate = Observable.Return(y));

            // A true value starts the panel update and a false value stops it. Going offline,
            // hiding the panel or starting an update therefore stops it. InvokeCommand fires only
            // when the command can execute.
            this.WhenAnyObservable(x => x.CheckPanelUpdate)
                .Where(y => y)
                .Select(_ => Unit.Default)
                .InvokeCommand(StartPanelUpdateCommand)
                .DisposeWith(d);

            this.WhenAnyObservable(x => x.CheckPanelUpdate)
                .Where(y => !y)
                .Select(_ => Unit.Default)
                .InvokeCommand(StopPanelUpdateCommand)
                .DisposeWith(d);

            this.WhenAnyValue(x => x.MyModel.FileOpInProgress)
                .Subscribe(y => FileOpInProgress = y)
                .DisposeWith(d);

            this.WhenAnyValue(x => x.Model.IsAgencySupportEnabled)
                .Subscribe(y => IsAgencySupportEnabled = y)
                .DisposeWith(d);

            // Properties load after the bindings exist, so the values that arrive flow into the
            // derived properties.
            await Model.GetAllProperties();

            PanelSub = await CreateSerialDisposable();
        }
        catch (Exception ex)
        {
            _logProvider?.GetLog(LogType.GeneralLog).Write(BrireTo.SDK.LorvaDex.Core.LogLevel.Error, ex.ToFullExceptionString(int.MaxValue));
        }
    }

    /// <summary>
    /// Determines if the Multi-Select event on the Multi-Select tool bar should be
    /// enabled or not.
    /// </summary>
    public async Task<bool> IsMultiSelectEventEnabled(MultiSelectEvent eventType)
    {
        // Permissions are read from the "Perm" entry only when the user is authenticated. A
        // missing entry or an unauthenticated user gives 0.
        var permissions = (UserPermissions)(IsAuthenticated ? ((int?)UserInfo?["Perm"]).GetValueOrDefault() : 0);
        var isUsb = ConnectionType.USB == Model.Connection.ConnectionType;
        var supportsAccounts = Model.FirmwareVersion.VersionGreaterOrEqualTo(4u, 1u, 0u, 0u);
        bool enabled;

        switch (eventType)
        {
            case MultiSelectEvent.FirmwareUpdate:
                var supportsUpdate = Model.FirmwareVersion.VersionGreaterOrEqualTo(3u, 0u, 6u, 0u);
                enabled = supportsUpdate && (isUsb || permissions >= UserPermissions.Admin || !IsAuthRequired);
                MultiSelectWarningTooltip = Resources.GIDS_suppliedCredNotOnMeter;
                return enabled;

            case MultiSelectEvent.DownloadFiles:
                // Downloading has no firmware check.
                enabled = isUsb || permissions >= UserPermissions.User || !IsAuthRequired;
                MultiSelectWarningTooltip = Resources.GIDS_suppliedCredNotOnMeter;
                return enabled;

            case MultiSelectEvent.ManageUsers:
                enabled = supportsAccounts && (isUsb || permissions >= UserPermissions.Admin);
                MultiSelectWarningTooltip = supportsAccounts ? Resources.GIDS_suppliedCredNotOnMeter : Resources.GIDS_firmwareUpgradeReqToEnAcct;
                return enabled;

            case MultiSelectEvent.NewUser:
                // Short-circuiting means the meter is queried for a missing admin account only
                // after the firmware, USB and permission checks have not already decided the
                // result.
                enabled = supportsAccounts && (isUsb || permissions >= UserPermissions.Admin || await Model.MissingAdminAccount());
                MultiSelectWarningTooltip = supportsAccounts ? Resources.GIDS_suppliedCredNotOnMeter : Resources.GIDS_firmwareUpgradeReqToEnAcct;
                return enabled;

            // Unknown events are disabled, and the tooltip is left unchanged.
            default:
                return false;
        }
    }
}
