/*
 * Reads and caches the connected meter's firmware version, and turns the upgrade-outcome bits of
 * the meter's status flags into a user message. It also holds the bindable state for tabs,
 * calibration prompts, model flags, login details and file-list paging, along with the reset,
 * reboot and close-down flows. CheckUpgradeStatusFlags forces a fresh GetMeterFirmwareVersion
 * read, which falls back from the MeterFirmwareVersion cache to the tab model, then to a status
 * document, then to polling the meter's status page. Reset and reboot both check
 * meterOperationState first, and stop a running or paused meter only after the user confirms.
 * Reboot also sets IsClosing before asking the tab to close.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reactive.Concurrency;
using System.Reactive.Subjects;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.Messaging;
using BrireTo.SelmeVex.G4.Core;
using BrireTo.SelmeVex.G4.Dialogs;
using BrireTo.SelmeVex.G4.Utilities;
using BrireTo.SelmeVex.LDWebSockets;
using BrireTo.SDK.LorvaDex;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDDialogServiceStd;
using BrireTo.SDK.MimeMex.Properties;
using BrireTo.SDK.SyleTo;
using BrireTo.SDK.LDViewModelsStd;
using BrireTo.SDK.LDViewModelsStd.Base;
using BrireTo.SDK.LDViewModelsStd.Interface;
using BrireTo.SDK.LDViewModelsStd.ViewModels;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Syncfusion.UI.Xaml.TreeView;
using Syncfusion.Windows.Shared;
namespace BrireTo.SelmeVex.G4.ViewModels;

public partial class MeterViewModel : BaseViewModel, IAsyncInitialization, IHtmlViewLayout
{
    // Calling this method also clears the flags in the status portion of the document.
    // To prevent this and leave the flags alone, set clearFlag = false.
    public async Task<string> CheckUpgradeStatusFlags(JObject jStatus, bool clearFlag = true)
    {
        // The message comes from bit 29 of nErrorFlags (firmware versus options upgrade) and the
        // three-bit outcome field in bits 26 to 28. The result is an empty string when no outcome
        // is recorded.
        string errmsg = "";
        // Forcing the read empties the cache, so a version cached before an upgrade is not
        // reported. jStatus is passed on so its fw_ver can be used when the tab model has no
        // version.
        var fi = await GetMeterFirmwareVersion(jStatus, true);
        // A null document or a missing nErrorFlags gives 0, which reaches the final branch: an
        // empty message and no clearing.
        var errorFlags = (uint?)jStatus?["nErrorFlags"] ?? 0;

        // When bit 29 is set, the firmware-upgrade messages are used and a version line is added.
        // When it is clear, the options-upgrade messages are used without the version.
        bool wasSet = (errorFlags & 0x20000000u) != 0;
        // Outcome field values are 1 in progress, 2 success, 3 downgrade, 4 same version and 7
        // failure; 0, 5 and 6 match none of the flags below. Example: nErrorFlags 0x28000000 masks
        // to 0x08000000, so isSuccess and wasSet are both true.
        var maint = errorFlags & (0x1C000000u); // 00011100-00000000-00000000-00000000 = 469,762,048
        bool isInProg  = (maint == 0x04000000u); // 00000100-00000000-00000000-00000000 =  67,108,864
        bool isSuccess = (maint == 0x08000000u); // 00001000-00000000-00000000-00000000 = 134,217,728
        bool isDwngrd  = (maint == 0x0C000000u); // 00001100-00000000-00000000-00000000 = 201,326,592
        bool isSame    = (maint == 0x10000000u); // 00010000-00000000-00000000-00000000 = 268,435,456
        bool isFail    = (maint == 0x1C000000u); // 00011100-00000000-00000000-00000000 = 469,762,048
        
        string successUpDwn = wasSet ? Resources.GIDS_FIRMUPG_G4_SUCCESS : Resources.GIDS_OPTIONS_UPG_G4_SUCCESS;
        string sameVersion  = wasSet ? Resources.GIDS_FIRMUPG_G4_SAME : Resources.GIDS_OPTIONS_UPG_G4_SAME;
        // Without bit 29, a downgrade reports the options success text, since only the firmware
        // case has a downgrade message.
        string successDown  = wasSet ? Resources.GIDS_FIRMUPG_G4_SUCCESS_DWNGRADE : Resources.GIDS_OPTIONS_UPG_G4_SUCCESS ;
        string statusMsgErr = wasSet ? Resources.GIDS_FIRMUPG_G4_FAIL :Resources.GIDS_OPTIONS_UPG_G4_FAIL;

        // The success, same and downgrade cases need a non-empty version. If the read returns
        // nothing they fall through to the final branch, so the message is empty and the flags are
        // kept for a later check.
        if (isSuccess && !string.IsNullOrEmpty(fi))
        {
            // With bit 29 set, the text is followed by a blank line and the firmware version label
            // with fi; otherwise only the text is returned.
            errmsg = wasSet ? $"{successUpDwn}\n\n{Resources.GIDS_FIRMWARE_VERSION}: {fi}" : successUpDwn;
        }
        else if (isSame && !string.IsNullOrEmpty(fi))
        {
            errmsg = wasSet ? $"{sameVersion}\n\n{Resources.GIDS_FIRMWARE_VERSION}: {fi}" : sameVersion;
        }
        else if (isDwngrd && !string.IsNullOrEmpty(fi))
        {
            errmsg = wasSet ? $"{successDown}\n\n{Resources.GIDS_FIRMWARE_VERSION}: {fi}" : successDown;
        }
        else if (isFail)
        {
            errmsg = statusMsgErr;
        }
        else if (isInProg)
        {
            // An upgrade that is still running keeps its flags, so a later call can report the
            // final outcome.
            errmsg = Resources.GIDS_upgradeInProgress;
            clearFlag = false;
        }
        else
        {
            errmsg = string.Empty;
            clearFlag = false;
        }

        if (clearFlag)
        {
            // The mask covers bits 26 to 29, so the outcome field and the firmware bit are cleared
            // together and the next check starts from zero.
            uint errIclear = 0x3C000000u;
            await Model.ClearErrorFlagsAsync(errIclear).ConfigureAwait(false);
        }
        return errmsg;
    }


    /// <summary>
    /// Returns the cached version unless forceRead is set. Otherwise it tries the tab model's
    /// FirmwareVersion, then the given or tab-model status document, then asks the meter for its
    /// status page. A result that fails IsValidVersion is replaced by an empty string, which is
    /// cached too.
    /// </summary>
    public async Task<string> GetMeterFirmwareVersion(JObject jStatus = null, bool forceRead = false)
    {
        if (forceRead)
        {
            MeterFirmwareVersion = string.Empty;
        }

        if (string.IsNullOrEmpty(MeterFirmwareVersion))
        {
            MeterFirmwareVersion = MeterTabVM?.Model?.FirmwareVersion;
        }

        if (string.IsNullOrEmpty(MeterFirmwareVersion))
        {
            // ??= keeps a caller-supplied document and falls back to the tab model's StatusJson
            // only when none was passed.
            jStatus ??= MeterTabVM?.Model?.StatusJson;

            if (jStatus == null)
            {
                const int maxTries = 3;
                var tryCnt = maxTries;
                do
                {
                    // The response is disposed at the end of each attempt; only the Status object
                    // taken from its Json is kept.
                    using (var resp = await Model.SendCommandAsync("/sdk?func=getPageStatus", "Success"))
                    {
                        jStatus = (resp?.Success ?? false) ? (JObject)resp.Json?["Status"] : null;
                        // A failed read waits one second before the next try; a successful one
                        // waits only a millisecond before breaking out.
                        await Task.Delay(jStatus == null ? 1000 : 1);
                    }
                    // The loop ends on the first Status object, or when tryCnt, counted down from
                    // maxTries, is no longer positive. If every attempt fails, jStatus stays null
                    // and the version becomes empty.
                    if (jStatus != null) break;
                } while (tryCnt-- > 0);
            }

            // fw_ver is tried before fwVer; with neither key, or no document at all, the empty
            // string token is used.
            MeterFirmwareVersion = (string)(jStatus?["fw_ver"] ?? jStatus?["fwVer"] ?? (JToken)string.Empty);
        }

        // If we still don't have a version string, assume something's wrong and make the string empty.
        if (!IsValidVersion(MeterFirmwareVersion)) MeterFirmwareVersion = string.Empty;

        return MeterFirmwareVersion;
    }
    
    public float GetMeterMajorMinorVersion()
    {
        // Uses whatever GetMeterFirmwareVersion last cached; an empty cache parses to 0.
        return GetMeterMajorMinorVersion(MeterFirmwareVersion);
    }
    
    /// <summary>
    /// version must not be null. With no dot, or a dot at index 0, no trimming is done, and any
    /// text that fails to parse returns 0. Example: "10.2.3" becomes "10.2" and returns 10.2f, and
    /// "1.10" returns 1.1, the same as "1.1".
    /// </summary>
    public float GetMeterMajorMinorVersion(string version)
    {
        // Only do this if there's a decimal in the version string.
        if(version.IndexOf('.') > 0)
        {
            // Some "reference" firmware versions (like OEM relabel versions) may have
            // more digits after the decimal. Keep this to two.
            // Example:  "1.50.0.0" may look like a string but as a float -> 1.5
            var split = version.Split('.');
            var maj = split[0];
            var min = split[1];
            version = $"{maj}.{min}";
        }
        
        // Invariant culture keeps the dot as the decimal separator whatever the PC's regional
        // settings are.
        _ = float.TryParse(version, NumberStyles.Any, CultureInfo.InvariantCulture, out float Meter_version);
        return Meter_version;
    }

    /// <summary>
    /// Each ASCII character encodes to one UTF-8 byte and every other character to more, so the
    /// counts match only for a non-empty, all-ASCII string.
    /// </summary>
    private bool IsValidVersion(string ver) {
        return !string.IsNullOrEmpty(ver) && Encoding.UTF8.GetByteCount(ver) == ver.Length;
    }

    /// <summary>
    /// Returns the run of digits at the end of str, right-padded with '0' to at least three
    /// characters. Examples: "AB12" gives "120" and "AB1234" gives "1234". A string with no
    /// trailing digits, or an empty one, gives "000".
    /// </summary>
    public string DigitsAtEndOfString(string str)
    {
        string ret = string.Empty;
        bool done = false;
        // i walks left while it points at a digit and stops at the last non-digit or at -1, so
        // Substring(i+1) is exactly the digit run.
        int i = str.Length - 1;

        while (!done)
        {
            if (i >= 0 && char.IsDigit(str[i])) {
                i--;
            } else {
                done = true;
            }
        }
        ret = str.Substring(i+1);
        while (ret.Length <3 ) {
            ret += "0";
        }
        return ret;
    }

    /// <summary>
    /// Returns Success with the default version when the meter replies with a nonzero code or a
    /// zero length; only connect, send and read failures change the error.
    /// </summary>
    private LDError GetIntEtVersion(out string version)
    {
        var error = LDError.Success;
        // IPAddress.Parse throws FormatException for text that is not an IP address. That happens
        // before the try blocks, so it reaches the caller rather than becoming an LDError.
        var ip_v4 = new IPEndPoint(IPAddress.Parse(IpAddress), Port);
        // hard coding this because getting the real version is a little more complicated
        version = "2.301";
        
        using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
        {
            try
            {
                socket.Connect(ip_v4);
            }
            catch
            {
                error = LDError.SBCTCPErrorStartingClientSocket;
            }

            if(error == LDError.Success)
            {
                // This is a fixed four-byte request. The reply read below is a 32-bit error code,
                // a 32-bit length, then that many bytes of version text.
                var versionQuery = new byte[4] { 19, 0, 0, 0 };
                // A short send counts as a write failure, and the read is skipped.
                if (socket.Send(versionQuery, versionQuery.Length, SocketFlags.None) < versionQuery.Length)
                {
                    error = LDError.IoErrorFailedWrite;
                }
            }

            if (LDCore.Succeeded(error))
            {
                try
                {
                    // The NetworkStream is created without socket ownership, so disposing it
                    // leaves the socket to the outer using block.
                    using (var ns = new NetworkStream(socket))
                    {
                        using (var r = new BinaryReader(ns))
                        {
                            try
                            {
                                // BinaryReader reads little-endian integers. If the meter closes
                                // the connection early, ReadInt32 throws and the inner catch
                                // reports a failed read.
                                var errorCode = r.ReadInt32();
                                if(errorCode == (uint)LDError.Success)
                                {
                                    var length = r.ReadInt32();
                                    if (length > 0)
                                    {
                                        // If the stream ends before length bytes arrive, ReadBytes
                                        // returns a shorter array. GetString with the full length
                                        // then throws, which also becomes a failed read.
                                        byte[] tmp = r.ReadBytes(length);
                                        version = Encoding.Default.GetString(tmp, 0, length);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                _ = ex.Message;
                                error = LDError.IoErrorFailedRead;
                            }
                        }
                    }
                }
                catch(Exception ex)
                {
                    // This catch covers failures while creating the stream or reader, which lie
                    // outside the inner try.
                    _ = ex.Message;
                    error = LDError.IoErrorFailedRead;
                }
            }
        }

        return error;
    }

    /// <summary>
    /// Returns true only when a close is already under way, after telling the connection dialog to
    /// close, so the caller can stop its own work. Otherwise it returns false and does nothing.
    /// </summary>
    public bool CloseAndReturn(string errorMsg) {
        if (IsClosing) {
            // Close the connection dialog, it's still there 
            WeakReferenceMessenger.Default.Send(new MessagePayload("CloseCancelConnectionDlg", string.Empty));
            IsClosing = true;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Closes the web socket and, when nicely, asks the meter to close its session; CloseDown(false)
    /// follows a connection that did not go ahead, so the meter is not asked.
    /// </summary>
    public void CloseDown(bool nicely = true)
    {
        if (HasConnectedWebSocket)
        {
            // The four handlers are removed before Close, so none of them runs on this view model
            // for events raised during or after the close.
            Log.Debug("CloseDown(): Closing WebClient");
            WebClient.OnClose -= Socket_OnClose;
            WebClient.OnOpen -= Socket_OnOpen;
            WebClient.OnError -= Socket_OnError;
            WebClient.OnMessage -= Socket_OnMessage;
            WebClient.Close();
            Log.Debug("CloseDown(): WebClient.Close() - Done");
        }
        // Returning early skips only the closeDown request; the web socket above is closed in both
        // cases.
        if (!nicely) return;
        // The task is not awaited, so the closeDown request is sent and this method returns
        // without waiting for a reply; the response is disposed once it arrives.
        _ = Model.SendCommandAsync("/sdk?func=closeDown&Speed=1", "Success").ContinueWith(t =>
        {
            // Disposes a completed response. Reading Exception on a faulted or cancelled task
            // marks the exception as observed, so it is not raised as unobserved.
            if (t.Status == TaskStatus.RanToCompletion) t.Result?.Dispose();
            else _ = t.Exception;
        }, TaskScheduler.Default);
    }

    /// <summary>
    /// Called when a page reports the meter lost: when the web socket is down too, the tab is
    /// closed with the lost-connection notice.
    /// </summary>
    public void CheckLostConnection()
    {
        // Both conditions are needed: a counted loss alone, while the web socket is still
        // connected, does not close the tab.
        if (lostConnectionCounter > 0 && !HasConnectedWebSocket)
            WeakReferenceMessenger.Default.Send(new MessagePayload(Messages.CloseMeterTab, this));
    }
    
    #region *********************** Properties *********************** 
    public ObservableCollection<DataFileInfo> MeasDataFileList { get; set; }
    public ObservableCollection<SlmStatusItem> MeterStatusList { get; set; }
    public ObservableCollection<string> SetupFilesOnSlm { get; set; }
    public ObservableCollection<string> SetupFilesOnPc { get; set; }
    public bool ShowExpandedStatus { get; set; }
    public string OutputFilePath { get; set; }
    public string PathName { get; set; }
    public TileViewItemState MeterManagerState { get; set; }
    public bool MeterDataViewActive { get; set; }

    public bool EnableDataMgrButtons
    {
        get => _enableDataMgrButtons;
        set => SetProperty(ref _enableDataMgrButtons, value);
    }

    public bool IsQueryingFileList
    {
        get { return this._isQueryingFileList; }
        set { SetProperty(ref this._isQueryingFileList, value); }
    }

    public bool IsDataManagerTabVisible
    {
        get => _isDataManagerTabVisible;
        set => SetProperty(ref _isDataManagerTabVisible, value);
    }

    /// <summary>
    /// Unlike the other tab flags, this one is a Visibility, so it can bind directly to an
    /// element's Visibility.
    /// </summary>
    public Visibility IsCalibrateTabVisible
    {
        get => _isCalibrateTabVisible;
        set => SetProperty(ref _isCalibrateTabVisible, value);
    }
    public bool IsMaintenanceTabVisible
    {
        get => _isMaintenanceTabVisible;
        set => SetProperty(ref _isMaintenanceTabVisible, value);
    }

    /// <summary>
    /// The maintenance tab shows when the meter needs no login, or to a user above Perm 2 (the
    /// level that also gets the C# view back after a cancelled login).
    /// </summary>
    private void SetMaintTabVisibility() => IsMaintenanceTabVisible = !IsLoginReq || (int)(UserInfo?["Perm"] ?? 0) > 2;
    public bool IsAudioStreamTabVisible
    {
        get => _isAudioStreamTabVisible;
        set => SetProperty(ref _isAudioStreamTabVisible, value);
    }
    public bool IsAudioStreamingActive
    {
        get => _isAudioStreamingActive;
        set => SetProperty(ref _isAudioStreamingActive, value);
    }

    public string SingleFileProgressBarLabel
    {
        get => _singleFileProgressBarLabel;
        set => SetProperty(ref _singleFileProgressBarLabel, value);
    }

    public string AllFilesProgressBarLabel
    {
        get => _allFilesProgressBarLabel;
        set => SetProperty(ref _allFilesProgressBarLabel, value);
    }

    public double ProgressAllFiles
    {
        get => _progressAllFiles;
        set
        {
            // Accepts 0 as a reset and otherwise only larger values, so a late, smaller progress
            // report is ignored. Example: at 40, setting 35 does nothing, 50 is stored, and 0
            // starts over.
            if (value == 0 || value > _progressAllFiles)
            {
                SetProperty(ref _progressAllFiles, value);
            }
        }
    }

    public bool IsCalibratingWithScreengrabber
    {
        get => _isCalibratingWithScreengrabber;
        set => SetProperty(ref _isCalibratingWithScreengrabber, value);
    }

    public bool CalibrateShowYesButton
    {
        get => _calibrateShowYesButton;
        set => SetProperty(ref _calibrateShowYesButton, value);
    }

    public bool CalibrateShowNoButton
    {
        get => _calibrateShowNoButton;
        set => SetProperty(ref _calibrateShowNoButton, value);
    }

    public bool CalibrateShowCancelButton
    {
        get => _calibrateShowCancelButton;
        set => SetProperty(ref _calibrateShowCancelButton, value);
    }

    public bool CalibrateShowOkayButton
    {
        get => _calibrateShowOkayButton;
        set => SetProperty(ref _calibrateShowOkayButton, value);
    }

    public string CalibrateDlgText
    {
        get => _calibrateDlgText;
        set => SetProperty(ref _calibrateDlgText, value);
    }

    public bool ScreengrabberZoomButtonEnabled
    {
        get => _screengrabberZoomButtonEnabled;
        set => SetProperty(ref _screengrabberZoomButtonEnabled, value);
    }

    public bool IsLxT
    {
        get => _isLxT;
        set => SetProperty(ref _isLxT, value);
    }

    public bool IsLxTse
    {
        get => _isLxTse;
        set => SetProperty(ref _isLxTse, value);
    }

    public bool Is831
    {
        get => _is831;
        set => SetProperty(ref _is831, value);
    }

    public bool Is831A
    {
        get => _is831A;
        set => SetProperty(ref _is831A, value);
    }

    public bool Is831C
    {
        get => _is831C;
        set => SetProperty(ref _is831C, value);
    }
  
    public bool IsHVM200
    {
        get => _isHVM200;
        set
        {
            // IsHVM is updated only when this flag actually changed, so IsHVM can recompute and
            // notify its own change.
            if (SetProperty(ref _isHVM200, value)) IsHVM = value;
        }
    }

    public bool IsHVM100
    {
        get => _isHVM100;
        set
        {
            if(SetProperty(ref _isHVM100, value)) IsHVM = value;
        }
    }

    public bool IsHVM
    {
        // The value is derived from the two HVM flags; _isHVM is kept only so SetProperty can
        // raise a change notification.
        get => IsHVM100 || IsHVM200;
        set
        {
            // Whatever value is passed is replaced by the derived one. Example: with IsHVM100
            // true, setting IsHVM200 to false still stores true here.
            value = IsHVM100 || IsHVM200;
            SetProperty(ref _isHVM, value);
        }
    }

    public bool IsDosimeter
    {
        get => _isDosi;
        set => SetProperty(ref _isDosi, value);
    }
    public bool IsMultiFileType
    {
        get => _isMultiFileType;
        set => SetProperty(ref _isMultiFileType, value);
    }
    /// <summary>
    /// Computed from three model flags on each read.
    /// </summary>
    public bool HideFormatBtn => Is831A || IsLxT || IsLxTse;

    public bool ShowTopNavPanel
    {
        get => _showTopNavPanel;
        set => SetProperty(ref _showTopNavPanel, value);
    }

    public string SlmModeButtonTooltip
    {
        get => _slmModeButtonTooltip;
        set => SetProperty(ref _slmModeButtonTooltip, value);
    }

    public string FftModeButtonTooltip
    {
        get => _fftModeButtonTooltip;
        set => SetProperty(ref _fftModeButtonTooltip, value);
    }

    public string AudCalModeButtonTooltip
    {
        get => _audCalModeButtonTooltip;
        set => SetProperty(ref _audCalModeButtonTooltip, value);
    }

    public string Rt60ModeButtonTooltip
    {
        get => _rt60ModeButtonTooltip;
        set => SetProperty(ref _rt60ModeButtonTooltip, value);
    }

    public string LoginNickname
    {
        get => this._loginNickname;
        set {
            SetProperty(ref this._loginNickname, value);
            // SetProperty raises PropertyChanged only when the value changes; this extra call
            // raises it on every set, even an unchanged one.
            OnPropertyChanged("LoginNickname");
        }
    }

    public bool IsLoginReq
    {
        get => this._isLoginReq;
        set => SetProperty(ref this._isLoginReq, value);
    }

    public JObject UserInfo
    {
        // Reads straight from the connection and returns null when Model or Connection is null.
        get => Model?.Connection?.LoginUserInfo;
        set
        {
            // The update runs only when User or Perm differ from the stored info; a change in
            // other fields alone does not store the new object.
            if (value?["User"] != Model.Connection.LoginUserInfo?["User"] ||
                value?["Perm"] != Model.Connection.LoginUserInfo?["Perm"])
            {
                Model.Connection.LoginUserInfo = value;
                OnPropertyChanged("UserInfo");
                // Maintenance-tab access is recomputed from the new Perm. For example, Perm 3
                // shows the tab even when a login is required.
                SetMaintTabVisibility();
                if (value != null)
                {
                    try
                    {
                        var permStr = SecurityPermHelpers.GetSecurePermString((int)(value?["Perm"] ?? 0));
                        // The nickname is the Name field, two spaces, then the permission text. If
                        // building it throws, the previous nickname stays.
                        LoginNickname = $"{value["Name"]}  {permStr}";
                    }
                    catch (Exception ex) { _ = ex.Message; }
                }
            }
        }
    }

    // Forcing this to 1 instead of zero if there's no results. Having zero pages may cause a crash or unexpected behavior.
    public uint PageCount => (uint)Math.Max((previousFileCount/FileListPageSize)+(previousFileCount%FileListPageSize != 0 ? 1 : 0), 1);

    /// <summary>
    /// Clamps the page to the range 1 to the page count, which is previousFileCount divided by
    /// FileListPageSize, rounded up, with a minimum of 1. Example: 45 files at 20 per page give 3
    /// pages, so 5 becomes 3 and 0 becomes 1.
    /// </summary>
    public uint CurrentPageNum {
        get => _currentPageNum;
        set {
            var count = (uint)Math.Max((previousFileCount / FileListPageSize) + (previousFileCount % FileListPageSize != 0 ? 1 : 0), 1);
            if (value > count)
                value = (uint)Math.Max((previousFileCount / FileListPageSize) + (previousFileCount % FileListPageSize != 0u ? 1 : 0), 1u);
            else if (value < 1)
                value = 1;
            // The file list is refreshed only when the stored page actually changed and no refresh
            // is already pending.
            if (SetProperty(ref _currentPageNum, value) && !RefreshFileListPending ) RefreshDataFileList();
        }
    }
    #endregion

    /// <summary>
    /// Two non-null model names match when they are equal, or when both contain the same family
    /// text: "831", "LxT" or "730". The check is case-sensitive, and a null name never matches.
    /// Example: "831A" and "831C" match.
    /// </summary>
    private bool CompareModelNumbers(string model1, string model2)
    {
        var retval = false;
        if(model1 != null && model2 != null)
        {
            if (model1 == model2) retval = true;
            else if(model1.Contains("831") && model2.Contains("831")) retval = true;
            else if(model1.Contains("LxT") && model2.Contains("LxT")) retval = true;
            else if(model1.Contains("730") && model2.Contains("730")) retval = true;
        }
        return retval;
    }
    
    private void GetHeaderFromConnection(JObject jsonObject)
    {
        // Nothing changes unless there is a Status object holding sSerialNumber.
        if (jsonObject["Status"] != null && jsonObject["Status"]["sSerialNumber"] != null)
        {
            string SerialNumber = (string)jsonObject["Status"]["sSerialNumber"];
            // This local shadows the Model property inside the block. sModel must be present
            // whenever sSerialNumber is, since Contains is called on it.
            string Model = (string)jsonObject["Status"]["sModel"];
            if (Model.Contains("LxT SE"))
            {
                Model = SlmConstants.ModelNameLxT;
            }
            else if (Model.Contains("LxT1") || Model.Contains("LxT2"))
            {
                Model = SlmConstants.ModelNameLxT;
            }

            // The header is the model text, a space, then the serial number, with the SE and
            // LxT1/LxT2 variants shown under the single LxT model name.
            this.Header = Model + " " + SerialNumber;
        }
    }

    /// <summary>
    /// Returns true when a reset command was sent. A running or paused meter is stopped first,
    /// after an OK, and unsaved data is offered for saving. Cancelling either prompt returns false
    /// without resetting.
    /// </summary>
    public async Task<bool> ClickedReset()
    {
        bool resetMeter = true;

        // If the meter is running, you must stop it. You cannot reset a running meter
        if (meterOperationState == StateButtons.Run || StateButtons.Pause == meterOperationState)
        {
            var result = MsgBox.Show(Resources.GIDS_MUST_STOP_BEFORE_RESET, Resources.GIDS_MUSTSTOP,
                MessageBoxButton.OKCancel, MessageBoxImage.None);
            
            resetMeter = MessageBoxResult.OK == result;
            if (resetMeter)
            {
                // The 500 ms pauses after stop and store give the meter time before the next
                // command.
                await MeterStopCommand();
                await Task.Delay(500); // Might need a moment for the meter to catch up
            }
        }

        // If unsaved data is present, the user MUST save the data 
        // prior to resetting the meter.
        if (resetMeter && CheckForUnsavedData())
        {
            // Yes saves and then resets, No resets without saving, and Cancel aborts.
            var result = MsgBox.Show(Resources.GIDS_UNSAVED_DATA_WARNING, Resources.GIDS_SAVE + "?",
                MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            // Don't reset the meter
            resetMeter = !(MessageBoxResult.Cancel == result);
            
            // DO SAVE DATA
            if (MessageBoxResult.Yes == result)
            {
                await MeterStoreCommand();
                await Task.Delay(500);                
            }
        }

        if (resetMeter)
        {
            await MeterResetCommand(); // Will update the meter state to Stop
        }

        return resetMeter;
    }

    public async Task ClickedReboot()
    {
        // Starting with Success lets a meter that is not running go straight to the reboot
        // confirmation.
        JsonResponse jsonResponse = new JsonResponse{Success = true};
        
        // The meter or Graph must be stopped
        if (meterOperationState == StateButtons.Run || meterOperationState == StateButtons.Pause)
        {
            string modelName = Model?.ModelName ?? string.Empty;
            // A leading "M" is dropped from the model name in the prompt; for example, "MX1" is
            // shown as "X1".
            if (modelName.StartsWith("M")) modelName = modelName.Substring(1);
            var msgTxt = string.Format(Resources.GIDS_MUST_STOP_REBOOT, modelName);
            var result = MsgBox.Show(msgTxt, Resources.GIDS_MUSTSTOP,
                MessageBoxButton.OKCancel, MessageBoxImage.None);

            if (result == MessageBoxResult.OK)
            {
                jsonResponse = await Model?.StopAsync();
                // A failed stop leaves jsonResponse unsuccessful, so the reboot prompt below is
                // skipped. Cancelling the stop prompt leaves it successful, so the reboot prompt
                // still appears.
                if (!jsonResponse.Success)
                    MsgBox.Show(Resources.GIDS_STOP_COMMAND_ERROR,
                        Resources.GIDS_ERROR, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // If still good, proceed
        if (jsonResponse.Success)
        {
            var result = MsgBox.Show(Resources.GIDS_ARE_YOU_SURE, Resources.GIDS_rebootMeter,
                MessageBoxButton.OKCancel, MessageBoxImage.Question);
            if (result == MessageBoxResult.OK)
            {
                // IsClosing is set before the reboot command so that CloseAndReturn reports the
                // close while the meter goes down.
                IsClosing = true;
                jsonResponse = await Model?.RebootAsync();
                if (!jsonResponse.Success)
                    MsgBox.Show(Resources.GIDS_REBOOT_COMMAND_ERROR,
                        Resources.GIDS_ERROR, MessageBoxButton.OK, MessageBoxImage.Error);

                // CloseActiveTabQuietly will trigger closing  this entire tab
                WeakReferenceMessenger.Default.Send(new MessagePayload("CloseActiveTabQuietly", Header));
            }
        }
    }
}
