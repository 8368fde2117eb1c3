/*
 * Routes notifications from the notifier to the device panel's handlers by their string name. The
 * handlers cover rebuilding the tabs, DFU and bootloader detection, download progress timestamps,
 * multi-select column state and firmware updates, and refreshing connections. Most cases read
 * their data from a JObject payload, and the multi-select cases default missing integer fields to
 * 0. A helper closes the Spartan meters and, if that succeeds, opens a push-settings dialog
 * listing the connected meters of the same category.
 */
using System;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Runtime.CompilerServices;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.MVVM;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDConnectionStd;
using BrireTo.SDK.LDDialogServiceStd;
using BrireTo.SDK.ObviRa.Interface;
using BrireTo.SDK.SyleTo;
using BrireTo.SDK.TelvoTec;
using BrireTo.SDK.LDViewModelsStd.Base;
using BrireTo.SDK.LDViewModelsStd.Interface;
using BrireTo.SDK.LDViewModelsStd.Utilities;
using BrireTo.SDK.LDViewModelsStd.ViewModels.Dialogs;
using NodaTime.Extensions;
using Splat;
using Humanizer;

namespace BrireTo.SDK.LDViewModelsStd.ViewModels
{
    public partial class DevicePanelViewModel : ReactiveObservableBase, IDevicePanelViewModel, IDisposable, IShowMessage
    {
        #region Message Receiver

        /// <summary>
        /// Receive messages from notifier
        /// </summary>
        /// <param name="payload"></param>
        private async Task OnReceiveMessage(MessagePayload payload)
        {
            // Notification names with no matching case are ignored.
            switch (payload.Notification)
            {
                case "ResetViews":
                    await InitTabLists();
                    break;

                case "FoundDfuDevice":
                    // A DFU device counts as expected when an updating meter was waiting for DFU
                    // mode, or when a recovery window is still open and an earlier DFU file path
                    // is known. The file path comes from that meter, or else from LastDfuFilePath.
                    var updatingMeterVm = await CheckUpdatingMetersExpectingDfuMode();

                    string filePath = updatingMeterVm?.UpdateFilePath;
                    if (string.IsNullOrWhiteSpace(filePath))
                        filePath = LastDfuFilePath;

                    // The hint holds only before the deadline. With a deadline of 10:05 UTC, a
                    // device found at 10:03 counts and one found at 10:06 does not.
                    bool hasDfuRecoveryHint =
                        DateTime.UtcNow < _dfuRecoveryPendingUntilUtc &&
                        !string.IsNullOrWhiteSpace(LastDfuFilePath);

                    // The expected path also needs a non-blank file path, so a meter with no file
                    // and no stored path falls to the unexpected branch.
                    if ((updatingMeterVm != null || hasDfuRecoveryHint) &&
                        !string.IsNullOrWhiteSpace(filePath))
                    {
                        // With only the recovery hint, DfuMeterType keeps its earlier value.
                        if (updatingMeterVm != null)
                            DfuMeterType = updatingMeterVm.Model.MeterType;

                        LastDfuFilePath = filePath;
                        // Setting MinValue closes the recovery window, so a later DFU device
                        // cannot reuse the same hint.
                        _dfuRecoveryPendingUntilUtc = DateTime.MinValue;
                        // This branch passes false and the unexpected branch passes true.
                        await MeterInDfuModeUpdate(false);
                    }
                    else
                    {
                        // The unexpected-device call is skipped when the suppression check returns
                        // true.
                        if (ShouldSuppressUnexpectedDfuDeviceMessage())
                            break;

                        await MeterInDfuModeUpdate(true);
                    }
                    break;

                case "FoundMeterInBootLoader":
                    if(payload.MessageObj is JObject json)
                    {
                        int id = (int)json["id"];
                        string sn = (string)json["sn"];
                        MeterType mt = (MeterType)(int)json["type"];
                        await UpdateMeterInBootLoader(id, sn, mt);
                    }
                    break;

                case "PushSettingsToAll":
                    // The push is started without being awaited, so message handling goes on at
                    // once. A MessageObj that is not a MeterViewModelBase is passed on as null.
                    PushSettingsToAll(payload.MessageObj as MeterViewModelBase).SafeFireAndForget(false, (Action<Exception>)null);
                    break;

                case "FileDownloadProgress":
                    {
                        if (!(payload.MessageObj is JObject progressJson))
                            break;

                        // The "header" field holds the disk path used to find the meter view
                        // model, whose last download time is set to local time.
                        string diskPath = (string)progressJson["header"];
                        if (string.IsNullOrEmpty(diskPath))
                            break;

                        if (GetViewModel(diskPath) is MeterViewModelBase mvm)
                            mvm.LastDownloadTimeStamp = DateTime.Now;
                        break;
                    }

                case "ShowMultiSelectColumn":
                    if (payload.MessageObj is JObject showJson)
                    {
                        // A missing EventType or MeterType becomes 0.
                        var eventType = (MultiSelectEvent)((int?)showJson["EventType"] ?? 0);
                        var meterType = (MeterType)((int?)showJson["MeterType"] ?? 0);
                        // Event values are compared as their underlying integers. An event lower
                        // than the current one is ignored, and an equal or higher one replaces it.
                        // For example, with current 2, a message with 1 changes nothing, while one
                        // with 3 takes over.
                        if (MultiSelectEvent > eventType) break;
                        MultiSelectEvent = eventType;
                        MultiSelectMeterType = meterType;
                        IsMultiSelectColumnVisible = true;
                    }
                    break;

                case "HideMultiSelectColumn":
                    IsMultiSelectColumnVisible = false;
                    break;

                case "ResetMultiSelectColumn":
                    if (payload.MessageObj is JObject resetJson)
                    {
                        var eventType = (MultiSelectEvent)((int?)resetJson["EventType"] ?? 0);
                        ResetMultiSelectColumn(eventType);
                    }
                    break;

                case "RestoreMultiSelectDefaults":
                    if (payload.MessageObj is JObject restoreJson)
                    {
                        var eventType = (MultiSelectEvent)((int?)restoreJson["EventType"] ?? 0);
                        RestoreMultiSelectDefaults(eventType);
                    }
                    break;

                case "MultiSelectFirmwareFileChange":
                    if (payload.MessageObj is JObject fwJson)
                    {
                        // The selection changes only when the id maps to a non-null view model
                        // whose model key equals the message key. The firmware file and version
                        // below are set either way.
                        int meterId = (int?)fwJson["Id"] ?? 0;
                        string meterKey = fwJson["Key"]?.ToString() ?? string.Empty;

                        if (ViewModelDictionary.TryGetValue(meterId, out var vm) && vm != null)
                        {
                            if (meterKey == vm.Model?.ModelKey)
                            {
                                MultiSelectSelectedMeterId = meterId;
                                MultiSelectSelectedMeterKey = meterKey;
                                MultiSelectSelectedMeterVm = vm;
                            }
                        }

                        // An absent field gives an empty string rather than null.
                        MultiSelectFirmwareFile = fwJson["FilePath"]?.ToString() ?? string.Empty;
                        MultiSelectCurrentFirmwareVersion = fwJson["Version"]?.ToString() ?? string.Empty;
                    }
                    break;

                case "MultiSelectFirmwareUpdate":
                    if (payload.MessageObj is JObject updateJson)
                    {
                        MultiSelectFirmwareFile = updateJson["FilePath"]?.ToString() ?? string.Empty;
                        MultiSelectCurrentFirmwareVersion = updateJson["Version"]?.ToString() ?? string.Empty;
                        var fileType = (UpdateFileType)((int?)updateJson["FileType"] ?? 0);
                        // The update uses the extracted files the view model already holds,
                        // together with the file type from the message.
                        await RunMultiSelectFirmwareUpdateStampedeTypeAsync(MultiSelectExtractedFiles, fileType);
                    }
                    break;

                case "DiscoverMeters":
                    // A discovery request just refreshes the connection service's connections.
                    await _connectionService.RefreshConnections();
                    break;
            }
        }

        #endregion.

        /// <summary>
        /// Closes all Spartan meters on the filtered connection list
        /// </summary>
        private async Task CloseAllSpartans<T, M>(T meter) where T : ISpartanMeterViewModel<M> where M : class, ISpartanMeterModel
        {
            // The dialog is built only when closing the meters reports success.
            bool result = await CloseAllSpartans<T, M>();

            if (result)
            {
                // A new dialog replaces any earlier one, and its list is cleared before it is
                // filled.
                _pushSettingsToAllDlgVM = new PushSettingsDialogViewModel(meter.Model.MeterType) { IsModal = true };
                _pushSettingsToAllDlgVM.PushList.Clear();

                // GetActiveDtoForBatch can produce null entries, which the loop skips.
                MeterType mt = meter.Model.MeterType;

                // Retrieve all meters that are part of the same category as the meter
                var smList = _connectionService.GetActiveConnections().Where(c => c.MeterType.IsInSameCategory(mt)).ToList()
                    .Select(GetActiveDtoForBatch<T, M>).ToList();

                foreach (var m in smList)
                {
                    if (m == null) continue;

                    // Only connected meters are listed. Their push selection is cleared first, so
                    // the dialog opens with none of them selected.
                    if (m.IsConnected)
                    {
                        if (m.IsSelectedForSettingsPush)
                            m.IsSelectedForSettingsPush = false;

                        _pushSettingsToAllDlgVM.PushList.Add(m);
                    }
                }

                // Pop the dialog
                DialogService.InvokeCustom(_pushSettingsToAllDlgVM, null);
            }
        }
    }
}
