using System;
using System.Linq;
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

namespace BrireTo.SDK.LDViewModelsStd.ViewModels;

/// <summary>
/// Offline known meters, panel icons, multi-select defaults and the Spartan update panel status.
/// </summary>
public partial class DevicePanelViewModel
{
    /// <summary>
    /// A known meter last seen longer ago than this counts as old.
    /// </summary>
    private static readonly TimeSpan OldOfflineMeterAge = TimeSpan.FromDays(30);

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

                await InsertMeterIntoModelDictionaryAndViewCollection(mvm);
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
}
