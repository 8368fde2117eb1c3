using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using CefSharp;
using BrireTo.SelmeVex.G4.Core;
using BrireTo.SelmeVex.G4.Utilities;
using BrireTo.SelmeVex.LDWebSockets;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDDialogServiceStd;
using BrireTo.SDK.LDDialogServiceStd.ViewModels;
using BrireTo.SDK.MimeMex.Properties;
using BrireTo.SDK.LDViewModelsStd.Base;
using BrireTo.SDK.LDViewModelsStd.Interface;
using BrireTo.SDK.LDViewModelsStd.ViewModels;
using Newtonsoft.Json.Linq;

namespace BrireTo.SelmeVex.G4.ViewModels;

public partial class MeterViewModel : BaseViewModel, IAsyncInitialization, IHtmlViewLayout
{
    public static readonly bool HideCancelButton = true;
    public static readonly uint FileListPageSize = 500;
    public static readonly uint MinStableDeltaCount = 30;

    private static readonly Random s_randomNum = new();

    async Task<int> ProcessCertFile(string type, string path, bool approveUnvalidated = false)
    {
        int result = 0;
        // The extension test ignores case, so ".ZIP" also takes the zip path.
        if (path.ToLower().EndsWith(".zip"))
        {
            result = await ProcessSslCertInZipFile(type, path, approveUnvalidated);
        }
        else
        {
            result = await ProcessSslCertInPemFile(type, path, approveUnvalidated);
        }
        return result;
    }

    async Task<int> ProcessSslCertInPemFile(string type, string path, bool approveUnvalidated = false)
    {
        var result = -1;
        var certFilename = "localhost.pem";
        if (ValidatePemFile(path))
        {
            try
            {
                // Any type other than "ssl" uploads as an SSH authorized-keys file. Whatever the
                // type, the file is stored on the meter under the fixed name "localhost.pem".
                using (var source = File.OpenRead(path))
                {
                    await this.MeterTabVM!.Model.Connection.Upload(type == "ssl" ? VerbatimTransferFileType.SslCertificate : VerbatimTransferFileType.SshAuthorizedKeys,
                                                      certFilename, source);
                }
            }
            catch (Exception ex)
            {
                // An upload failure is swallowed, and the install below is still requested.
                ex.ToFullExceptionString();
            }
            // The result stays -1 when the PEM check fails, and no install is requested.
            result = await InstallUploadedCert(type, SecurityParameter.Certificate, approveUnvalidated);
        }
        return result;
    }

    /// <summary>
    ///     Process all of the files in the zip file as appropriate
    /// </summary>
    /// <param name="path"></param>
    /// <param name="approveUnvalidated"></param>
    /// <returns></returns>
    async Task<int> ProcessSslCertInZipFile(string type, string path, bool approveUnvalidated = false)
    {
        var result = 0;
        using (var archive = ZipFile.OpenRead(path))
        {
            ZipArchiveEntry? keyEntry = null;
            ZipArchiveEntry? certEntry = null;
            ZipArchiveEntry? caBundleEntry = null;

            foreach (var entry in archive.Entries)
            {
                // Each name test claims an entry only if its slot is still empty, and the key test
                // runs first, so a name like "private_cert.crt" becomes the key. Later matches of
                // a filled slot fall through to the next test.
                if (keyEntry == null && IsPrivateKeyEntry(entry))
                    keyEntry = entry;
                else if (certEntry == null && IsCertFile(entry))
                    certEntry = entry;
                else if (caBundleEntry == null && IsCaBundle(entry))
                    caBundleEntry = entry;
            }

            // Nothing is uploaded unless both a key and a certificate were found, but the install
            // request below is sent either way and works on whatever the meter already holds.
            if (keyEntry != null && certEntry != null)
            {
                using (var certStream = certEntry.Open())
                using (var memStream = new MemoryStream())
                {
                    certStream.CopyTo(memStream);
                    memStream.Position = 0; // Reset stream position
                    // The certificate goes up first, then the optional CA bundle, then the private
                    // key. Each entry is buffered in memory before upload.
                    await this.MeterTabVM!.Model.Connection.Upload(VerbatimTransferFileType.SslCertificate,
                                                        "certificate.crt", memStream);
                }

                // Upload embedded CA
                if (caBundleEntry != null)
                {
                    using (var certStream = caBundleEntry.Open())
                    using (var memStream = new MemoryStream())
                    {
                        certStream.CopyTo(memStream);
                        memStream.Position = 0; // Reset stream position
                        await this.MeterTabVM!.Model.Connection.Upload(VerbatimTransferFileType.CaBundle,
                                                            "ca_bundle.crt", memStream);
                    }
                }

                using (var certStream = keyEntry.Open())
                using (var memStream = new MemoryStream())
                {
                    certStream.CopyTo(memStream);
                    memStream.Position = 0; // Reset stream position

                    await this.MeterTabVM!.Model.Connection.Upload(VerbatimTransferFileType.SslPrivateKey,
                                                        "private.key", memStream);
                }
            }
            // The install always uses the Sensor format for zip input, while the single-file path
            // uses Certificate.
            result = await InstallUploadedCert(type, SecurityParameter.Sensor, approveUnvalidated);
        }
        return result;
    }

    async Task<int> InstallUploadedCert(string type, SecurityParameter certFormat, bool approve)
    {
        // The confirmation dialog appears only when the meter answers "Success". The verification
        // result is still read from the response when it does not.
        if (Model!.GetJSON($"/sdk?func=certinstall&type={type}&certFormat={(int) certFormat}&approve={(approve ? 1 : 0)}",
                          "Success", out var response))
        {
            await DialogService.InvokeDialog(new MessageDialogViewModel
            {
                Message = Resources.GIDS_CERT_UPLOAD_COMPLETE
            });
        }
        // The result is 0 when there is no response or it has no "verificationResult" field.
        return (int) (response?["verificationResult"] ?? 0);
    }


    static bool IsCaBundle(ZipArchiveEntry entry)
    {
        // Check if the entry is a CA bundle based on common conventions
        var name = entry.Name.ToLower();
        // The name "certificate.crt" is excluded so that a certificate carrying "ca" in its name
        // is not also taken as the bundle. "certificate.crt" contains "ca", so without this test
        // it would match.
        return name.Contains(".crt") && (name.Contains("ca") || name.Contains("bundle")) &&
               name != "certificate.crt";
    }
    static bool IsCertFile(ZipArchiveEntry entry)
    {
        // Check if the entry is a certificate file based on common extensions and keywords
        var name = entry.Name.ToLower();
        // The "bundle" test keeps names like "ca_cert_bundle.crt" out of the certificate slot.
        return name.Contains(".crt") && name.Contains("cert") && !name.Contains("bundle");
    }

    static bool IsPrivateKeyEntry(ZipArchiveEntry entry)
    {
        // Check if the entry is a private key file based on common extensions
        var name = entry.Name.ToLower();
        // The test is a substring check, not an extension check: "mykey.keystore" or
        // "private_notes.txt" also match.
        return name.Contains(".key") || name.Contains("private");
    }

    public override bool IsDisposed
    {
        get => _isDisposed;
        set => _isDisposed = value;
    }

    protected override void Dispose(bool disposing)
    {
        try
        {
            // Repeated Dispose calls return here. The finally block still passes each call on to
            // the base class.
            if (_isDisposed) return;

            IsClosing = true;

            if (disposing)
            {                
                CalEvent -= CalResponseReceived;
                if (_htmlBrowser != null)
                {
                    _htmlBrowser.ConsoleMessage -= OnHtmlBrowserConsoleMessage;
                    _htmlBrowser.LoadingStateChanged -= OnHtmlBrowserLoadingStateChanged;
                    _htmlBrowser.IsBrowserInitializedChanged -= OnIsBrowserInitializedChanged;
                    _htmlBrowser = null;
                }
                // The three subscriptions are disposed only while a meter tab exists.
                if (MeterTabVM != null)
                {
                    _connectionChangedDisposible.Dispose();
                    _sessionCookieUpdatedDisposible.Dispose();
                    _userInfoChangeDisposable.Dispose();
                }

                if (HasConnectedWebSocket)
                {
                    Log.Debug("OnDispose(): Closing WebClient");
                    WebClient.OnClose -= Socket_OnClose;
                    WebClient.OnOpen -= Socket_OnOpen;
                    WebClient.OnError -= Socket_OnError;
                    WebClient.OnMessage -= Socket_OnMessage;
                    WebClient.CloseAsync();
                    Log.Debug("OnDispose(): WebClient.CloseAsync() - Done");

                }

                // The list is cleared on the UI thread because bound controls may still be reading
                // it.
                _dispatcherHelper.CheckBeginInvokeOnUi(() =>
                {
                    MeterStatusList?.Clear();
                    MeterStatusList = null;
                });
            }

            // The meter is told to close down before its port is marked as available, so the port
            // is not handed out while the process still holds it.
            if (mHLDProcess != null)
            {
                using (Model?.SendCommandAsync("/sdk?func=closeDown&Speed=1", "Success"))
                {
                    App.MarkPortAsAvailable((ushort)Port);
                }
            }

            // This is set only after cleanup completes. If an exception is thrown earlier, a later
            // Dispose call runs the cleanup again.
            IsDisposed = true;
        }
        finally
        {
            base.Dispose(disposing);
        }
    }

    #region Cal
    public async Task<JObject> ExportToDatabase()
    {
        JObject results;
        if (MeterTabVM is M831CMeterViewModel vm)
        {
            var showDebug = MeterTabVM?.ShowDebug == true;
            results = await vm.DownloadSanitizedDatabase();
        }
        else
        {
            results = new() { ["Result"] = "Failed" };
        }

        return results;
    }
    public async Task<JObject> CopySelectedMetersTo831C(JObject sysProps)
    {
        JObject results = new();
        if (MeterTabVM is M831CMeterViewModel vm)
        {
            var showDebug = MeterTabVM?.ShowDebug == true;

            // get a copy of the users DB from the 831C
            // Publish the users DB to all of the 831C in the selected devices list

            var localFile = GetPathProgData.ProgDataMisc("tempUsers.lddb");
            results = await vm.CopyDatabaseFromMeter(localFile);
            // This cast throws if the property is missing or cannot convert to int. It runs before
            // the copy result is checked.
            var SetyBits = (int) sysProps["TAG_SCHEDULING_ENABLE"]!;
            if ((string?) results["Result"] == "Success")
            {
                // When the copy succeeds, this replaces the results object with the one returned
                // for the selected meters.
                results = vm.DevPanelVM!.CopyDatabaseToSelectedMeters(SendKeyAndState, localFile, SetyBits, MeterTabVM!);  // copy for each selected meter tab
            }
            else
            {
                results["Result"] = "Failed - Unable to copy";
            }
        }
        else
        {
            results["Result"] = "Failed";
        }
        return results;
    }

    async Task<LDError> ReadTableCalHistory(IMeterModel meter, IList<Calibration> calHistory, PreampType preampType)
    {
        var result = default(LDError);
        if (meter is M831CModel meter831C)
        {
            (result, var history) = await meter831C.Read831CCalHistory2(preampType);
            // Records are added only when the read reports no error, and they are appended to
            // whatever the caller's list already holds.
            if (result == default)
            {
                for (int i = 0; i < history.datRdgCnt; ++i)
                {
                    var cal = new Calibration
                    {
                        TimeEnd = history.achEndTim[i],
                        ResultN = history.aiN2Ok[i],
                        FailN = history.afN2Rms[i],
                        Rdg1 = history.aiAvgN2[i],
                        Rdg2 = history.aiRms[i],
                        ChangeN = history.afChangeN2[i],
                        TimeStart = history.aiEndTim[i], //Just here to report Humidty
                    };
                    calHistory.Add(cal);
                }
            }
        }
        else if (meter is M831CModel_V5 meter831C_V5)
        {
            (result, var history) = await meter831C_V5.Read831CCheckHistory(preampType);
            if (result == default)
            {
                for (int i = 0; i < history.datRdgCnt; ++i)
                {
                    // 831C's that receive the RTC from the IOIF may have a pair of '1979-01-01 00:00' channel cal records
                    // at the start of the database (the year chosen relates to the GPS epoch rollover, see https://en.wikipedia.org/wiki/GPS_time#09-APR-2019).
                    // These records should be filtered out.
                    if (history.achEndTim[i].StartsWith("1979-01-01 00:00"))
                        continue;

                    var cal = new Calibration
                    {
                        TimeEnd = history.achEndTim[i],
                        Rdg1 = history.aTimChkNom[i], // Nominal
                        Rdg2 = history.aTimChkRdg[i], // Actual
                        ChangeN = history.aSensChkVal[i],
                        FailN = history.aSensChkLim[i],
                        ResultN = (uint) history.aTimChkResult[i]
                    };
                    calHistory.Add(cal);
                }
            }
        }
        else
            result = LDError.M831C_Model_Exp_Fail + 1;

        return result;
    }
    #endregion
}
