using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDConnectionStd.Models;
using BrireTo.SDK.MimeMex.Properties;
using BrireTo.SDK.LDViewModelsStd.Interface;
using LDConstants = BrireTo.SDK.LorvaDex.Core.SlmConstants;
using System.Reactive.Linq;
using BrireTo.SDK.LDViewModelsStd.Utilities;

namespace BrireTo.SDK.LDViewModelsStd.ViewModels;

/// <summary>
/// Offline known meters, panel icons, multi-select defaults and the Spartan update panel status;
/// connection changes, the messenger hook, the multi-select firmware archive and the multi-meter
/// firmware batch, and meters found in their boot loader.
/// </summary>
public partial class DevicePanelViewModel
{
    /// <summary>
    /// A known meter last seen longer ago than this counts as old.
    /// </summary>
    private static readonly TimeSpan OldOfflineMeterAge = TimeSpan.FromDays(DefaultRecentOfflineMeterDays);

    /// <summary>
    /// Off unless the options say otherwise.
    /// </summary>
    private bool ShouldHideOldOfflineMeters() => _options?.Get("Options", "HideOldOfflineMeters", false) ?? false;

    /// <summary>
    /// Hiding old offline meters takes them off the panel; showing them again loads them.
    /// </summary>
    private async Task ApplyOfflineMeterAgeSettingChange()
    {
        if (_hideOldOfflineMeters)
        {
            foreach (var mvm in ViewModelDictionary.Values.Where(m => !m.IsOnline && IsOldOfflineEntry(DeviceSource?.GetEntry(m.Id))).ToList())
            {
                ViewModelDictionary.TryRemove(mvm.Id, out _);
                await _dispatcherHelper.CheckBeginInvokeOnUi(() => RemoveFromTabHeaderList(mvm));
            }
        }
        else
        {
            await LoadOfflineMeters(true);
        }
    }

    public Task LoadAllOfflineMeters() => LoadOfflineMeters(true);

    private Task LoadInitialOfflineMeters() => LoadRecentOfflineMeters();

    /// <summary>
    /// Every known, unhidden meter that has no view model yet comes into the panel offline, in its
    /// project; without loadAll, meters not seen within OldOfflineMeterAge stay out.
    /// </summary>
    private async Task LoadOfflineMeters(bool loadAll)
    {
        if (DeviceSource == null || _modelFactory == null)
        {
            return;
        }

        foreach (KnownMeterEntry entry in DeviceSource.GetEntries().ToList())
        {
            if (entry.Hidden || entry.IsUnresolved() || ViewModelDictionary.ContainsKey(entry.Id) || (!loadAll && IsOldOfflineEntry(entry)))
            {
                continue;
            }

            try
            {
                var conn = new OfflineConnection(new ConnectionParams
                {
                    connectionType = ConnectionType.Offline,
                    meterType = entry.Type,
                    serialNumber = entry.SerialNumber,
                    host = entry.ActiveHost ?? LDConstants.IPv4Localhost,
                    port = entry.ActivePort,
                    useSecure = entry.ActiveSecure ?? false,
                })
                { IsConnected = false };
                conn.Id = entry.Id;

                IMeterModel model = await _modelFactory.GetMeterModelAsync(conn);
                IMeterViewModel mvm = await CreateNewMeter(model, true, entry.Nickname, entry);
                mvm.HeaderText = MeterKeyProvider.GetMeterKey(entry.Type.ToString(), entry.SerialNumber);
                mvm.AutoDownload = entry.AutoDownload;
                mvm.IsOnline = false;
                mvm.DoStatusUpdate = false;
                if (entry.ProjectId != 0 && TabHeaderList[1].FindItem(entry.ProjectId) is CollectionTabViewModel project)
                {
                    mvm.Parent = project;
                }
                else
                {
                    mvm.Parent = TabHeaderList[0];
                }

                // A found meter may have been listed during the awaits above: it is listed once.
                using (await _lock.LockAsync(default(CancellationToken)))
                {
                    if (ViewModelDictionary.ContainsKey(entry.Id)) continue;
                    await InsertMeterIntoModelDictionaryAndViewCollection(mvm);
                }
                _ = await SetPanelIcons(mvm, isOffline: true);
            }
            catch (Exception e)
            {
                _ = e.ToFullExceptionString();
            }
        }
    }

    private static bool IsOldOfflineEntry(KnownMeterEntry entry) =>
        entry != null && DateTime.Now - LDConstants.Epoch.AddSeconds(entry.LastSeen) > OldOfflineMeterAge;

    /// <summary>
    /// The view model joins the dictionary by its id and shows in its parent's collection.
    /// </summary>
    private Task InsertMeterIntoModelDictionaryAndViewCollection(IMeterViewModel mvm)
    {
        ViewModelDictionary[mvm.Id] = mvm;
        return InsertIntoTabHeaderList(mvm, GetMeterParent(mvm)?.Items);
    }

    /// <summary>
    /// Meter, connection and security icons from the device family, the link and its security;
    /// an offline meter shows its family's gray icon and no link.
    /// </summary>
    private async Task<IMeterViewModel> SetPanelIcons(IMeterViewModel mvm, bool isOffline = false)
    {
        var conn = mvm?.Model?.Connection;
        if (conn == null)
        {
            return mvm;
        }

        var meterIcon = conn.DeviceType switch
        {
            DeviceType.Hvm => isOffline ? ImageId.HVM_Gray : ImageId.HVM,
            DeviceType.Spartan => isOffline ? ImageId.Spartan_Gray : ImageId.Spartan,
            DeviceType.X21 => isOffline ? ImageId.M821_Gray : ImageId.M821,
            DeviceType.Cal => isOffline ? ImageId.Cal_Gray : ImageId.Cal,
            _ => isOffline ? ImageId.SLM_Gray : ImageId.SLM,
        };
        var connectionIcon = isOffline ? ImageId.None : conn.ConnectionType switch
        {
            ConnectionType.USB or ConnectionType.USBMassStorage or ConnectionType.Serial => ImageId.ConnUSB,
            ConnectionType.TCPIP or ConnectionType.WiFi or ConnectionType.WiFiClassic or ConnectionType.HttpProxy => ImageId.ConnEthernet,
            ConnectionType.UDP => ImageId.ConnUDP,
            ConnectionType.BLE or ConnectionType.DFU => ImageId.Bluetooth,
            _ => ImageId.None,
        };
        var securityIcon = conn.IsAuthRequired ? ImageId.AuthReqd : conn.UseSecureComm ? ImageId.Lock : ImageId.None;

        await _dispatcherHelper.CheckBeginInvokeOnUi(() =>
        {
            mvm.MeterIcon = meterIcon;
            mvm.ConnectionIcon = connectionIcon;
            mvm.SecurityIcon = securityIcon;
        });
        return mvm;
    }

    /// <summary>
    /// The column stays up for the event; each meter goes back to checked and re-evaluates whether
    /// it takes part.
    /// </summary>
    private void ResetMultiSelectColumn(MultiSelectEvent eventType)
    {
        MultiSelectEvent = eventType;
        foreach (var mvm in ViewModelDictionary.Values)
        {
            mvm.IsMultiSelectChecked = true;
            mvm.SetMultiSelectCheckVisibilityAsync().SafeFireAndForget();
        }
    }

    /// <summary>
    /// When the event that holds the column ends, the column closes and the selection returns to
    /// its defaults.
    /// </summary>
    private void RestoreMultiSelectDefaults(MultiSelectEvent eventType)
    {
        if (MultiSelectEvent != eventType)
        {
            return;
        }

        IsMultiSelectColumnVisible = false;
        MultiSelectEvent = MultiSelectEvent.None;
        MultiSelectMeterType = MeterType.Unknown;
        MultiSelectSelectedMeterId = 0;
        foreach (var mvm in ViewModelDictionary.Values)
        {
            mvm.IsMultiSelectChecked = true;
            mvm.SetMultiSelectCheckVisibilityAsync().SafeFireAndForget();
        }
    }

    private static string BuildMultiMeterFirmwareUpdatePanelMessage(bool success, string message)
    {
        var head = success ? Resources.GIDS_UpdateSuccess : Resources.GIDS_FirmwareUpdateFailedSimple;
        return string.IsNullOrWhiteSpace(message) ? head : $"{head}: {message}";
    }

    /// <summary>
    /// The meter's update panel shows the result; it stays open only when asked.
    /// </summary>
    private Task SetSpartanUpdatePanelStatusAsync(IMeterViewModel mvm, string message, bool keepPanelVisible = false)
    {
        return _dispatcherHelper.CheckBeginInvokeOnUi(() =>
        {
            mvm.ResultMessage = message;
            mvm.IsUpdatePanelVisible = keepPanelVisible;
        });
    }

    private void ProcessMessage(object other, MessagePayload payload) => OnReceiveMessage(payload).SafeFireAndForget();

    /// <summary>
    /// A found or changed connection comes into the meter's view model (a new meter gets one); a
    /// lost one takes the meter offline. Listeners then hear which meter changed and how.
    /// </summary>
    private async void _connectionService_ConnectionChange(object sender, ConnectionAggregationEventArgs e)
    {
        try
        {
            ViewModelDictionary.TryGetValue(e.Id, out IMeterViewModel mvm);
            var type = await CheckForDfuMeter(e, mvm);
            if (type == ConnectionAggregationType.LostConnection)
            {
                if (mvm != null)
                {
                    mvm = await SetToOffline(mvm);
                }
            }
            else if (mvm == null)
            {
                await ActivateMeter(e.NewConnection);
                ViewModelDictionary.TryGetValue(e.Id, out mvm);
            }
            else
            {
                await ActivateConnection(mvm, e.NewConnection);
                await CheckUpdatingMeters(mvm);
            }

            if (mvm != null)
            {
                MeterAvailabilityChanged?.Invoke(this, new MeterAvailabilityChangedEventArgs(mvm, type));
            }
        }
        catch (Exception ex)
        {
            _ = ex.ToFullExceptionString();
        }
    }

    /// <summary>
    /// The selected meter's own archive utility unzips the multi-select firmware file.
    /// </summary>
    private Task<ExtractedFiles> OnGetFilesFromZipArchive(string filePath) =>
        MultiSelectSelectedMeterVm is IMultiSelectFirmwareUpdate firmVm
            ? firmVm.ExtractFilesFromArchive(filePath)
            : Task.FromResult(new ExtractedFiles { SelectedFilePath = filePath });

    /// <summary>
    /// The selected meter picks the full or patch image for its current version.
    /// </summary>
    private Task<ExtractedFiles> OnGetFullOrPatchUpdateFile(ExtractedFiles extracted, string version) =>
        MultiSelectSelectedMeterVm is IMultiSelectFirmwareUpdate firmVm
            ? firmVm.SelectCorrectUpdateFile(extracted, version)
            : Task.FromResult(extracted);

    /// <summary>
    /// While a meter update already runs, it claims the DFU device, so no unexpected-device prompt.
    /// </summary>
    private bool ShouldSuppressUnexpectedDfuDeviceMessage() => DfuModeUpdateInProgress || IsAnyMeterUpdateInProgress;

    private Task HideMultiSelectColumnForRunningOperationAsync() =>
        _dispatcherHelper.CheckBeginInvokeOnUi(() => IsMultiSelectColumnVisible = false);

    /// <summary>
    /// Runs one meter's update from the extracted archive and waits until it finishes, fails or
    /// times out. A failure to start is recorded as the meter's result.
    /// </summary>
    private async Task RunSingleMeterFirmwareUpdateFromMultiSelectAsync(IMultiSelectFirmwareUpdate meter, ExtractedFiles extracted, UpdateFileType uft)
    {
        var mvm = meter as IMeterViewModel;
        using var cts = new CancellationTokenSource(MultiMeterFinalUpdateTaskTimeout);
        try
        {
            await meter.MultiSelectUpdateMeterAsync(extracted, uft, cts.Token).ConfigureAwait(false);
            await ObserveUpdateTransition(meter, UpdateProgressStage.Finished, (int)MultiMeterFinalUpdateTaskTimeout.TotalSeconds, cts.Token)
                .DefaultIfEmpty(false);
        }
        catch (Exception ex)
        {
            if (mvm != null)
            {
                RecordMultiMeterFirmwareUpdateResult(mvm, false, ex.Message, null);
                await ClearQueuedSpartanUpdateAsync(mvm).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Each selected Spartan meter is updated in turn; each meter reports into the batch instead of
    /// its own dialog, and one summary of versions and results is shown at the end.
    /// </summary>
    private async Task ProcessSpartanMetersSequentially(IList<IMultiSelectFirmwareUpdate> list, ExtractedFiles extracted, UpdateFileType uft)
    {
        var toVersion = $"{extracted.UpdateOrDfuVersion?.Trim()}-{extracted.BaseOrBleVersion?.Trim()}".Trim('-');
        lock (_multiMeterFirmwareUpdateBatchLock)
        {
            _multiMeterFirmwareUpdateBatchResults.Clear();
            foreach (var mvm in list.OfType<IMeterViewModel>())
            {
                _multiMeterFirmwareUpdateBatchResults[GetMultiMeterFirmwareUpdateKey(mvm)] = new MultiMeterFirmwareUpdateResult
                {
                    Meter = mvm,
                    ModelName = GetMultiMeterFirmwareUpdateModelName(mvm),
                    SerialNumber = mvm.Model?.SerialNumber ?? string.Empty,
                    FromVersion = GetMultiMeterFirmwareUpdateActualVersion(mvm),
                    ToVersion = toVersion,
                };
            }
            _multiMeterFirmwareUpdateBatchActive = true;
        }

        List<MultiMeterFirmwareUpdateResult> results;
        try
        {
            foreach (var meter in list)
            {
                await _spartanUpdateSemaphore.WaitAsync().ConfigureAwait(false);
                try
                {
                    await RunSingleMeterFirmwareUpdateFromMultiSelectAsync(meter, extracted, uft).ConfigureAwait(false);
                }
                finally
                {
                    _spartanUpdateSemaphore.Release();
                }
            }

            // Meters still reconnecting get a short grace to report before the summary.
            var graceEnd = DateTime.Now + MultiMeterFinalSummaryGraceTimeout;
            while (DateTime.Now < graceEnd && GetBatchResults().Any(r => !r.Completed))
            {
                await Task.Delay(TimeSpan.FromSeconds(1)).ConfigureAwait(false);
            }
        }
        finally
        {
            results = GetBatchResults();
            lock (_multiMeterFirmwareUpdateBatchLock)
            {
                _multiMeterFirmwareUpdateBatchActive = false;
                _multiMeterFirmwareUpdateBatchResults.Clear();
            }
        }

        await ShowInfoMessageAsync(Resources.GIDS_INFO, BuildMultiMeterFirmwareUpdateVersionSummary(results)).ConfigureAwait(false);
    }

    private List<MultiMeterFirmwareUpdateResult> GetBatchResults()
    {
        lock (_multiMeterFirmwareUpdateBatchLock)
        {
            return _multiMeterFirmwareUpdateBatchResults.Values.ToList();
        }
    }

    /// <summary>
    /// The device service found the meter in its boot loader and left it out; once the user agrees,
    /// the meter's view model flashes the firmware file it last used (or the last DFU file). The
    /// meter is taken back in afterwards either way.
    /// </summary>
    private async Task UpdateMeterInBootLoader(int id, string sn, MeterType mt)
    {
        try
        {
            if (ViewModelDictionary.TryGetValue(id, out IMeterViewModel mvm) && mvm != null
                && await ShowConfirmUpdateDfuMeter($"{MeterKeyProvider.GetMeterKey(mt, sn)}: {Resources.GIDS_foundDfuMeterFinishUpgrading}"))
            {
                UpdateKind = UpdateKind.Bootloader;
                mvm.UpdateCts = new CancellationTokenSource();
                await mvm.UpdateMeterAsync(FirstNonEmpty(mvm.UpdateFilePath, LastDfuFilePath),
                    FileTypes.GetFileType(mt, UpdateType.Firmware), mvm.UpdateCts.Token);
            }
        }
        catch (Exception ex)
        {
            _ = ex.ToFullExceptionString();
        }
        finally
        {
            await IncludeMeter(id);
        }
    }
}
