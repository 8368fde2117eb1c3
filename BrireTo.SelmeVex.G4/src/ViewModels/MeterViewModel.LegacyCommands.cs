// Members of MeterViewModel that send keypad, format / restore, password, cloud-storage, certificate and meter-mode
// requests. Codes no file states are added as the project adds them (MeterViewModel.Codes.cs and 024's enums,
// following on); the README lists them.
using BrireTo.SDK.LDConnectionStd.Interface;
using BrireTo.SDK.LDConnectionStd.Models;
using BrireTo.SDK.LDConnectionStd;
using BrireTo.SDK.LDDialogServiceStd.ViewModels;
using BrireTo.SDK.LDDialogServiceStd;
using BrireTo.SDK.LDViewModelsStd.Base;
using BrireTo.SDK.LDViewModelsStd.Interface;
using BrireTo.SDK.LDViewModelsStd.ViewModels;
using BrireTo.SDK.LDViewModelsStd;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Exceptions;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.MimeMex.Properties;
using BrireTo.SDK.ObviRa.Models;
using BrireTo.SDK.ObviRa;
using BrireTo.SDK.SyleTo;
using BrireTo.SelmeVex.G4.Controls;
using BrireTo.SelmeVex.G4.Core;
using BrireTo.SelmeVex.G4.Dialogs;
using BrireTo.SelmeVex.G4.Helpers;
using BrireTo.SelmeVex.G4.Interface;
using BrireTo.SelmeVex.G4.Models;
using BrireTo.SelmeVex.G4.Utilities;
using BrireTo.SelmeVex.LDWebSockets;
using BrireTo.Tools.WinSpecific.Utilities;
using BrireTo.Tools;
using CefSharp.Wpf;
using CefSharp;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using ConsoleHelper = BrireTo.SelmeVex.VelmeRa.Utilities.ConsoleHelper;
using IWebSocketLogger = BrireTo.SelmeVex.LDWebSockets.IWebSocketLogger;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using NodaTime.TimeZones;
using NodaTime;
using Syncfusion.UI.Xaml.TreeView;
using Syncfusion.Windows.Shared;
using Syncfusion.Windows.Tools.Controls;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.IO;
using System.Linq;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.WebSockets;
using System.Net;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;
using System.Text;
using System.Threading.Tasks;
using System.Threading;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using System.Windows;
using System;

namespace BrireTo.SelmeVex.G4.ViewModels
{
    using LDStrings = BrireTo.SDK.MimeMex.Properties.Resources;

    public partial class MeterViewModel
    {
        // moved from MeterViewModel.MeterCommandsAndLogin.cs
        public async Task ClickedFormat(FormatRestoreSet formatRestoreSet)
        {
            // msg collects the text of the confirmation box, and nl separates its paragraphs.
            string msg = string.Empty;
            string nl = Environment.NewLine;
            string model = Model.ModelName ?? string.Empty;

            // The leading "M" of a model name is dropped for the messages, so a ModelName of
            // "M123" appears as "123".
            if(model.StartsWith("M"))
            {
                model = model.Substring(1);
            }

            // A meter that is running or paused gets an error and no confirmation, and nothing is
            // sent. GIDS_MUSTSTOPLXT takes the model name for both of its placeholders.
            if (meterOperationState == StateButtons.Run || StateButtons.Pause == meterOperationState)
            {
                msg = string.Format(Resources.GIDS_MUSTSTOPLXT,model,model);
                MsgBox.Show(msg, Resources.GIDS_MUSTSTOP, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // willReboot starts true. Only the last branch below, for a non-HVM200 meter without
            // FormatAndRestore, clears it. It decides the reconnect hint, whether
            // SendFormatRestore sets IsClosing, and whether the tab is closed at the end.
            bool willReboot = true;
            // On an HVM200 every choice reboots. FormatExternal and any choice not listed get the
            // no-Wi-Fi warning.
            if (_isHVM200)
            {
                switch (formatRestoreSet)
                {
                    case FormatRestoreSet.FormatOnly:
                        msg = string.Format(Resources.GIDS_FormatWARNING, model);
                        break;
                    case FormatRestoreSet.FormatAndRestore:
                        msg = string.Format(Resources.GIDS_FORMAT_RESTORE_WITH_WIFI, model);
                        break;
                    case FormatRestoreSet.FormatExternal:
                    default:
                        msg = string.Format(Resources.GIDS_FORMAT_NOT_WIFI_WARN, model);
                        break;
                }

            }
            else if (formatRestoreSet == FormatRestoreSet.FormatAndRestore)
            {
                // On other meters, only FormatAndRestore is treated as rebooting.
                msg = string.Format(Resources.GIDS_FormatRestoreWARNING,model);
            }
            else
            {
                // FormatOnly, RestoreOnly and FormatExternal on a non-HVM200 meter get the
                // detailed warning and keep the tab open afterwards.
                msg = string.Format(Resources.GIDS_FormatWARNING_Detailed, model);
                willReboot = false;
            }

            // The continue question follows the warning after a blank line.
            msg = $"{msg}{nl}{nl}{Resources.GIDS_CONTINUE_Q}{nl}";

            if (willReboot)
            {
                // A rebooting choice also tells the user to wait until the meter reconnects.
                msg = msg + nl + Resources.GIDS_waitUntilMeterReconnected + nl;
            }

            // No is passed as the default result, so the requests go out only after an explicit
            // Yes.
            MessageBoxResult res = MsgBox.Show(msg, "", MessageBoxButton.YesNo, MessageBoxImage.Question,MessageBoxResult.No);
            if (MessageBoxResult.Yes == res)
            {
                // A null result means the reset request failed, and then no format or restore was
                // sent.
                var cmdResult = await SendFormatRestore(formatRestoreSet, willReboot);
                if (cmdResult == null)
                {
                    // After a failed reset the tab stays open, because SendFormatRestore returns
                    // before it sets IsClosing.
                    MsgBox.Show(Resources.GIDS_FailedToResetMeterWhileFormatting);
                    return;
                }

                var result = cmdResult.Success;

                // An "IoError" ResultName is reported as "command sent", not as a failure. It is
                // tested before Success, so such a reply never shows the unsuccessful message.
                if((string)cmdResult.Json?["ResultName"] == "IoError")
                {
                    MsgBox.Show(formatRestoreSet == FormatRestoreSet.FormatAndRestore ? Resources.GIDS_FORMAT_RESTORE_SENT_TO_METER : Resources.GIDS_FORMAT_SENT_TO_METER, Resources.GIDS_SENT_COMMAND, MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else if (!result)
                {
                    // Any other failed reply shows the unsuccessful message that matches the
                    // choice.
                    MsgBox.Show(formatRestoreSet == FormatRestoreSet.FormatAndRestore ? Resources.GIDS_FORMAT_RESTORE_UNSUCCESSFUL : Resources.GIDS_FORMAT_UNSUCCESSFUL);
                }

                // A rebooting choice closes the tab, found by Header, whether the second request
                // succeeded or not. Only a failed reset returns before this point.
                if(willReboot)//close this tab
                {
                    WeakReferenceMessenger.Default.Send(new MessagePayload("CloseActiveTabQuietly", Header));
                }
        }
        }

        /// <summary>
        /// ClickedFormat's requests once the user has agreed: the reset, then the format or restore. Null when the
        /// reset fails.
        /// </summary>
        public async Task<BrireTo.SDK.LorvaDex.Core.JsonResponse> SendFormatRestore(FormatRestoreSet formatRestoreSet, bool willReboot)
        {
            // cmdResult holds the latest reply: first the reset's, then the format or restore
            // request's.
            BrireTo.SDK.LorvaDex.Core.JsonResponse cmdResult;
            // call meter tab command here
            if (MeterTabVM is SlmMeterViewModelBase mvmb && mvmb.Model.MeterType.IsFullSlm())
            {
                // Full SLMs go through the meter tab's own commands: a reset first, then the
                // restore or format.
                cmdResult = await mvmb.MeterResetCommand();
                // A failed or missing reset reply ends the method with null, so ClickedFormat
                // shows the reset-failure message.
                if (!(cmdResult?.Success == true))
                    return null;
                // IsClosing is set only after the reset succeeded and only for a rebooting choice,
                // before the meter is asked to format.
                if (willReboot) IsClosing = true;
                // Only FormatAndRestore and FormatOnly send a second command here. For RestoreOnly
                // or FormatExternal the method returns the reset's reply.
                switch (formatRestoreSet)
                {
                    case FormatRestoreSet.FormatAndRestore:
                        cmdResult = await mvmb.MeterRestoreCommand();
                        break;
                    case FormatRestoreSet.FormatOnly:
                        cmdResult = await mvmb.MeterFormatCommand();
                        break;
                }

            }
            else
            {
                // Other meters are reset through the control-code sendCommand request.
                var cmd = $"/sdk?func=sendCommand&id={(int)ControlCode.CmdReset}";
                cmdResult = await Model.SendCommandAsync(cmd, "Success");
                if(!cmdResult.Success)
                    return null;

                if (willReboot) IsClosing = true;
                // For HVM200 each choice maps to a control code or to a literal id. A choice with
                // no case keeps cmd as the reset request, which the request after this switch then
                // sends again.
                if (IsHVM200)
                {
                    switch (formatRestoreSet)
                    {
                        case FormatRestoreSet.FormatAndRestore:
                            cmd = $"/sdk?func=sendCommand&id={(int)ControlCode.CmdFormatRestore}";
                            break;
                        case FormatRestoreSet.FormatOnly:
                            cmd = $"/sdk?func=sendCommand&id={(int)ControlCode.CmdFormat}";
                            break;
                        case FormatRestoreSet.FormatExternal:
                            cmd = "/sdk?func=sendCommand&id=0x40021";
                            break;
                    }
                }
                else if (Is831C)
                {
                    // For the 831C the one-stop request puts the category in p1, the operation in
                    // p2 and the key in id. FormatAndRestore therefore sends p1=0&p2=130&id=1001.
                    switch (formatRestoreSet)
                    {
                        case FormatRestoreSet.FormatAndRestore:
                            cmd = $"/sdk?func=cmd&p1={(byte)CommandCategory.ONE_STOP_FORMAT_RESET}&p2={(byte)FormatOneStopResetCommand.FormatRestore}&id={(int)CmdKeys.ONE_STOP_FORMAT_RESET}";
                            break;
                        case FormatRestoreSet.RestoreOnly:
                            // RestoreOnly uses the RestoreInternal function code instead of "cmd",
                            // with p1 and p2 both 0 (EXTERNAL, SAVE_CALIBRATION_VALUES).
                            cmd = $"/sdk?func={(int)CommandFunction.RestoreInternal}&p1={(byte)RestoreInternalType.EXTERNAL}&p2={(byte)RestoreInternalOption.SAVE_CALIBRATION_VALUES}";
                            break;
                        case FormatRestoreSet.FormatOnly:
                        // FormatOnly, and any choice not matched, sends p1=0&p2=129&id=1001.
                        default:
                            cmd = $"/sdk?func=cmd&p1={(byte)CommandCategory.ONE_STOP_FORMAT_RESET}&p2={(byte)FormatOneStopResetCommand.Format}&id={(int)CmdKeys.ONE_STOP_FORMAT_RESET}";
                            break;
                        case FormatRestoreSet.FormatExternal:
                            // FormatExternal differs from FormatOnly only in the category:
                            // ONE_STOP_FORMAT_RESET_NOWIFI follows 0, so it sends
                            // p1=1&p2=129&id=1001.
                            cmd = $"/sdk?func=cmd&p1={(byte)CommandCategory.ONE_STOP_FORMAT_RESET_NOWIFI}&p2={(byte)FormatOneStopResetCommand.Format}&id={(int)CmdKeys.ONE_STOP_FORMAT_RESET}";
                            break;
                    }
                }
                else
                {
                    // Meters other than the HVM200 and the 831C get the plain format control code,
                    // whatever the choice.
                    cmd = $"/sdk?func=sendCommand&id={(int)ControlCode.CmdFormat}";
                }

                // This second reply is the one returned, and ClickedFormat reads its Success and
                // ResultName.
                cmdResult = await Model.SendCommandAsync(cmd, "Success");
            }
            return cmdResult;
        }

        // moved from MeterViewModel.MeterCommandsAndLogin.cs
        public async Task MeterLeftButtonCommand()
        {
            // The key id is the KbCommands ordinal, so LEFT sends id=0. The reply is not checked.
            // The cmdDelay wait after it spaces out key presses sent one after another.
            string cmd = $"/sdk?func=sendKeyCommand&id={(int)KbCommands.LEFT}";
            await Model.SendCommandAsync(cmd, "Success");
            await Task.Delay(cmdDelay);
        }

        // moved from MeterViewModel.MeterCommandsAndLogin.cs
        public async Task MeterUpButtonCommand()
        {
            // UP is ordinal 1.
            string cmd = $"/sdk?func=sendKeyCommand&id={(int)KbCommands.UP}";
            await Model.SendCommandAsync(cmd, "Success");
            await Task.Delay(cmdDelay);
        }

        // moved from MeterViewModel.MeterCommandsAndLogin.cs
        public async Task MeterRightButtonCommand()
        {
            // RIGHT is ordinal 2.
            string cmd = $"/sdk?func=sendKeyCommand&id={(int)KbCommands.RIGHT}";
            await Model.SendCommandAsync(cmd, "Success");
            await Task.Delay(cmdDelay);
        }

        // moved from MeterViewModel.MeterCommandsAndLogin.cs
        public async Task MeterDownButtonCommand()
        {
            // DOWN is ordinal 3.
            string cmd = $"/sdk?func=sendKeyCommand&id={(int)KbCommands.DOWN}";
            await Model.SendCommandAsync(cmd, "Success");
            await Task.Delay(cmdDelay);
        }

        // moved from MeterViewModel.MeterCommandsAndLogin.cs
        public async Task MeterEnterCommand()
        {
            // ENTER is ordinal 4. The reply's Success is read but does not change what the method
            // does.
            string cmd = $"/sdk?func=sendKeyCommand&id={(int)KbCommands.ENTER}";
            BrireTo.SDK.LorvaDex.Core.JsonResponse cmdResult =
                await Model.SendCommandAsync(cmd, "Success");
            var result = cmdResult.Success;
            await Task.Delay(cmdDelay);
        }

        // moved from MeterViewModel.MeterCommandsAndLogin.cs
        public async Task MeterToolsCommand()
        {
            // TOOLS is ordinal 5.
            string cmd = $"/sdk?func=sendKeyCommand&id={(int)KbCommands.TOOLS}";
            await Model.SendCommandAsync(cmd, "Success");
            await Task.Delay(cmdDelay);
        }

        // moved from MeterViewModel.MeterCommandsAndLogin.cs
        public async Task MeterResetButtonCommand()
        {
            // RESETBUTTON is ordinal 6. This is the keypad key, not the reset control code used by
            // SendFormatRestore.
            string cmd = $"/sdk?func=sendKeyCommand&id={(int)KbCommands.RESETBUTTON}";
            await Model.SendCommandAsync(cmd, "Success");
            await Task.Delay(cmdDelay);
        }

        // moved from MeterViewModel.MeterCommandsAndLogin.cs
        public async Task MeterLeftSoftkeyCommand()
        {
            // The soft keys follow at ordinals 7 to 9, SOFTKEYLEFT first.
            string cmd = $"/sdk?func=sendKeyCommand&id={(int)KbCommands.SOFTKEYLEFT}";
            await Model.SendCommandAsync(cmd, "Success");
            await Task.Delay(cmdDelay);
        }

        // moved from MeterViewModel.MeterCommandsAndLogin.cs
        public async Task MeterMiddleSoftkeyCommand()
        {
            // SOFTKEYMIDDLE is ordinal 8.
            string cmd = $"/sdk?func=sendKeyCommand&id={(int)KbCommands.SOFTKEYMIDDLE}";
            await Model.SendCommandAsync(cmd, "Success");
            await Task.Delay(cmdDelay);
        }

        // moved from MeterViewModel.MeterCommandsAndLogin.cs
        public async Task MeterRightSoftkeyCommand()
        {
            // SOFTKEYRIGHT is ordinal 9.
            string cmd = $"/sdk?func=sendKeyCommand&id={(int)KbCommands.SOFTKEYRIGHT}";
            await Model.SendCommandAsync(cmd, "Success");
            await Task.Delay(cmdDelay);
        }

        // moved from MeterViewModel.MeterCommandsAndLogin.cs
        /// <summary>
        /// NoEnter Command sends a right key press followed by an enter after 100 ms
        /// </summary>
        public async Task<bool> MeterNoEnterCommand()
        {
            //send right key then enter key
            string cmd = $@"/sdk?func=sendKeyCommand&id={(int)KbCommands.RIGHT}";
            // Enter is sent only when the right key was accepted, and only after the 100 ms pause.
            BrireTo.SDK.LorvaDex.Core.JsonResponse cmdResult =
                await Model.SendCommandAsync(cmd, "Success");
            if (cmdResult.Success)
            {
                await Task.Delay(100);
                cmd = $@"/sdk?func=sendKeyCommand&id={(int)KbCommands.ENTER}";
                cmdResult = await Model.SendCommandAsync(cmd, "Success");
            }
            // A failure of either press is kept in sLastCommandError. The value returned is the
            // success of the last request sent.
            if (!cmdResult.Success)
            {
                sLastCommandError = cmdResult.ErrorMsg;
            }

            return cmdResult.Success;
        }

        // moved from MeterViewModel.ClockAndCertificates.cs
        public void InterposeEncryption(string message, Action<string> callback)
        {
            JObject res;
            byte[] data = null;
            string postdata = "";
            string response = "";
            var logger = Ioc.Default.GetService<ILogProvider>();
            // The connection is built on its parameters (host, port, scheme): its client is made when it is built.
            Connection ConnConfigure = new Connection(new ConnectionParams
            {
                host = SlmConstants.IPv4Localhost,
                port = MainWindowViewModel.SetupManager.Port,
                useSecure = MainWindowViewModel.SetupManager.Port == SlmConstants.DefaultSecurePort,
                connectionType = ConnectionType.TCPIP,
            });
            // The connection's Initialization task is waited on here, so the encode requests below
            // can run synchronously against the setup manager's local daemon. The daemon is on
            // SetupManager.Port, and the connection is secure only when that port equals
            // DefaultSecurePort.
            AsyncHelper.RunSync(() => ConnConfigure.Initialization);
            // pcMeterModel serves only the PC-side "encode" requests. Every property and Wi-Fi
            // request still goes to this tab's Model.
            NewMeterModel pcMeterModel = new NewMeterModel(ConnConfigure, logger);

            // The message carries "(name:value)". postdata is the text after the first '(' up to
            // the next ':', and response is the text after the first ':' up to the next ')'. For
            // "AddWifi(home:pw)" that gives postdata "home" and response "pw".
            if (message.IndexOf('(') >= 0 )
            {
                postdata = message.Substring(message.IndexOf('(') + 1);
                if (postdata.IndexOf(':') >= 0)
                {
                    postdata = postdata.Substring(0, postdata.IndexOf(':'));
                }
            }
            if (message.IndexOf(':') >= 0)
            {
                response = message.Substring(message.IndexOf(':') + 1);
                if (response.IndexOf(')') >= 0)
                {
                    response = response.Substring(0, response.IndexOf(')'));
                }
            }

            // For AddWifi, an 831C has a non-empty password base64-encoded by the PC daemon first.
            // Then the ssid and password are posted as a JSON body.
            if (message.Contains("AddWifi"))
            {
                if (Is831C && response != "")
                    response = pcMeterModel.GetBase64String("/sdk?func=encode&b64=true", response);
                var json = "{" + "\"ssid\":\"" + postdata + "\", \"password\":\"" + response + "\"" + "}";
                data = Encoding.ASCII.GetBytes(json);
                // The callback receives script for the page: setupNets() on success, an error
                // alert on failure.
                if (Model.GetJSON("/sdk?func=AddWifi", data, "Success", out res))
                {
                    if (callback != null)
                        callback("setupNets();");
                }
                else
                {
                    if (callback != null)
                        callback("alert(\"Error adding WiFi.\");");
                }
            }
            else
            {
                if (message.Contains("SendProperty"))
                {
                    // SendProperty runs on a background task. The method returns before the
                    // property is written, and no callback reports the outcome.
                    _ = Task.Run(() =>
                    {
                        if (message.Contains("TAG_SFTP_PASSWORD"))
                        {
                            // The SFTP password is encrypted by RClone and written with type code
                            // 0x6.
                            response = RClone.EncryptPassword(response);
                            data = Encoding.ASCII.GetBytes(response);
                            Model.GetJSON($"/sdk?func=setproperty&tagid={(uint)PropertyTag.SftpPassword}&type={(uint)0x6}", data, "Success", out res);

                        }
                        else if (message.Contains("TAG_SMTP_PASSWORD"))
                        {
                            // The SMTP password is base64-encoded through the PC daemon and
                            // written with type code 0xC.
                            response = pcMeterModel.GetBase64String("/sdk?func=encode&b64=true", response);
                            data = Encoding.ASCII.GetBytes(response);
                            Model.GetJSON($"/sdk?func=setproperty&tagid={(uint)PropertyTag.SmtpPassword}&type={(uint)0xC}", data, "Success", out res);

                        }
                    });
                }
                else if (message.Contains("SendTestEmail"))
                {
                    JObject json = null;
                    try
                    {
                        // For SendTestEmail the response part is itself JSON with a "password"
                        // field. JSON that cannot be parsed leaves json null, so nothing is sent
                        // and no callback runs.
                        json = JObject.Parse(response);
                        response = (string)json["password"];
                    }
                    catch
                    {
                        json = null;
                    }

                    if (json != null)
                    {
                        // An empty or missing password is left as it is, and only a real one is
                        // replaced by its encoded form.
                        if (!string.IsNullOrEmpty(response))
                        {
                            json["password"] = pcMeterModel.GetBase64String("/sdk?func=encode&b64=true", response);
                        }

                        // The JSON, with the password replaced, is sent back compact and
                        // ASCII-encoded.
                        response = json.ToString(Newtonsoft.Json.Formatting.None);
                        data = Encoding.ASCII.GetBytes(response);
                        if (Model.GetJSON("/sdk?func=sendtestemail", data, "Success", out res))
                        {
                            // The page learns the outcome through testEmailStatus() or
                            // sendTestEmailFail().
                            callback("testEmailStatus()");
                        }
                        else
                        {
                            callback("sendTestEmailFail()");
                        }
                    }
                }
            }
        }

        // moved from MeterViewModel.ClockAndCertificates.cs
        public Task DoCloudStorageConfigure(string message, Action<string> msgBoxCB)
        {
            // The work runs on the thread pool. message is a JSON object whose "type" selects the
            // storage and whose other fields depend on that type.
            return Task.Run(async () =>
            {
                var args = JObject.Parse(message);
                // A missing "type" is read as 0 and cast to CloudStorage.
                var type = (CloudStorage)((int?)args["type"] ?? 0);

                // json stays null for a type no case handles. The failure message is cleared only
                // when every request below succeeds.
                var json = (string)null;
                var authMessage = Resources.GIDS_METER_AUTHORIZATION_FAILURE;

                switch (type)
                {
                    case CloudStorage.SFTP:
                        var password = (string)args["password"];
                        // The password is encrypted only when "newpassword" is true. Otherwise it
                        // is passed on as it came.
                        if ((bool?)args["newpassword"] ?? false)
                        { 
                            password = RClone.EncryptPassword(password); 
                        }

                        // A missing "port" defaults to "22".
                        json = RClone.ConfigureSFTP((string)args["host"], (string)args["user"], password, (string)args["port"] ?? "22");
                        break;

                    case CloudStorage.Dropbox:
                        // Dropbox is the one case that awaits an authorization step before the
                        // config is available.
                        json = await RClone.AuthorizeDropbox();
                        break;

                    case CloudStorage.GoogleDrive:
                        json = RClone.ConfigureGoogleDrive();
                        break;
                }

                // With no config produced, no request is sent and the failure message is shown.
                if (!string.IsNullOrEmpty(json))
                {
                    var data = Encoding.ASCII.GetBytes(json);
                    // The three requests run in order and && stops at the first failure: the
                    // storage type as a value, a settings latch with marksettingschanged=false,
                    // then the config posted as the body. args is reused for each reply.
                    if (Model.GetJSON($"/sdk?func=setproperty&tagid={(uint)PropertyTag.CloudStorageType}&type={(uint)DataType.Int}&value={(uint)type}", "Success", out args) &&
                        Model.GetJSON("/sdk?func=latchsettings&data=1&marksettingschanged=false", "Success", out args) &&
                        Model.GetJSON($"/sdk?func=setproperty&tagid={(uint)PropertyTag.CloudStorageConfig}&type={(uint)DataType.CloudStorage}", data, "Success", out args))
                    {
                        authMessage = string.Empty;
                    }
                }

                if (!string.IsNullOrEmpty(authMessage))
                {
                    // msgBoxCB is called on the pool thread, and only on failure.
                    msgBoxCB(authMessage);
                }
            });
        }

        // moved from MeterViewModel.ClockAndCertificates.cs
        private void UploadCertificate(string type)
        {
            // The dialog, upload and install run on a task that nothing awaits. type is the
            // command parameter: "ssl" selects the SSL certificate kind for a PEM upload.
            Task.Run(async () =>
            {
                // Configure open file dialog box
                var filter = Resources.GIDS_FILE_FILTER_ZIP_PEM;
                // The dialog offers zip by default, and the filter comes from the resources.
                var ext = ".zip";

                var ofvm = new OpenFileDialogViewModel()
                {
                    InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                    DefaultExt = ext,
                    Filter = filter,
                    OpenFile = true,
                    Multiselect = false,
                };

                await DialogService.InvokeFile(ofvm);
                // result 0 means no failure message, so a cancelled dialog shows nothing.
                int result = 0;

                try
                {
                    if (ofvm.Result == true)
                    {
                        var path = ofvm.FilePath;
                        // The value comes from InstallUploadedCert's verificationResult. 2 makes
                        // the user confirm, and on Yes the same file is sent again with approval.
                        result = await ProcessCertFile(type, path, false);
                        if (result == 2)
                        {
                            var resMsgBox = await DialogService.InvokeDialog(new MessageDialogViewModel { Message = Resources.GIDS_CERT_NOT_VERIFIED, Button = LDMessageBoxButton.YesNo });
                            {
                                if (resMsgBox == LDMessageBoxResult.Yes)
                                {
                                    result = await ProcessCertFile(type, path, true);
                                }
                            }
                        }
                    }
                }
                catch { }

                // Any nonzero result shows the failure message, including a 2 that the user
                // declined. Exceptions above are swallowed, and result keeps its last value.
                if (result != 0)
                {
                    await DialogService.InvokeDialog(new MessageDialogViewModel
                    { 
                        Message = Resources.GIDS_CERT_UPLOAD_FAILED 
                    });
                }
            })
            ;
        }

        // moved from MeterViewModel.DisposeAndDatabaseExport.cs
    async Task<int> ProcessCertFile(string type, string path, bool approveUnvalidated = false)
    {
        int result = 0;
        // The extension test ignores case. A ".zip" path is read as an archive, and any other path
        // as a single PEM file.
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

        // moved from MeterViewModel.DisposeAndDatabaseExport.cs
    async Task<int> ProcessSslCertInPemFile(string type, string path, bool approveUnvalidated = false)
    {
        // -1 stays the result when ValidatePemFile rejects the file, so the caller shows the
        // upload failure.
        var result = -1;
        // A PEM file is always uploaded under this fixed name.
        var certFilename = "localhost.pem";
        if (ValidatePemFile(path))
        {
            try
            {
                using (var source = File.OpenRead(path))
                {
                    // "ssl" uploads the file as the SSL certificate, and any other type as SSH
                    // authorized keys.
                    await this.MeterTabVM!.Model.Connection.Upload(type == "ssl" ? VerbatimTransferFileType.SslCertificate : VerbatimTransferFileType.SshAuthorizedKeys,
                                                      certFilename, source);
                }
            }
            catch (Exception ex)
            {
                // An upload exception is only turned into a string. The install request below is
                // still sent.
                ex.ToFullExceptionString();
            }
            // A PEM install uses the Certificate format.
            result = await InstallUploadedCert(type, SecurityParameter.Certificate, approveUnvalidated);
        }
        return result;
    }

        // moved from MeterViewModel.DisposeAndDatabaseExport.cs
    /// <summary>
    ///     Process all of the files in the zip file as appropriate
    /// </summary>
    /// <param name="path"></param>
    /// <param name="approveUnvalidated"></param>
    /// <returns></returns>
    async Task<int> ProcessSslCertInZipFile(string type, string path, bool approveUnvalidated = false)
    {
        // The result comes from the install request at the end of the block.
        var result = 0;
        using (var archive = ZipFile.OpenRead(path))
        {
            ZipArchiveEntry? keyEntry = null;
            ZipArchiveEntry? certEntry = null;
            ZipArchiveEntry? caBundleEntry = null;

            // The first entry matching each kind is kept, tested as key, then certificate, then
            // bundle. "private.key", "certificate.crt" and "ca_bundle.crt" each land in their own
            // slot.
            foreach (var entry in archive.Entries)
            {
                if (keyEntry == null && IsPrivateKeyEntry(entry))
                    keyEntry = entry;
                else if (certEntry == null && IsCertFile(entry))
                    certEntry = entry;
                else if (caBundleEntry == null && IsCaBundle(entry))
                    caBundleEntry = entry;
            }

            // Files are uploaded only when both a key and a certificate were found. The CA bundle
            // is optional. The upload order is certificate, CA bundle, key.
            if (keyEntry != null && certEntry != null)
            {
                using (var certStream = certEntry.Open())
                using (var memStream = new MemoryStream())
                {
                    certStream.CopyTo(memStream);
                    // The entry is copied into memory so that Upload gets a stream that starts at
                    // position 0.
                    memStream.Position = 0; // Reset stream position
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
            // The install is requested with the Sensor format even when the archive lacked a key
            // or a certificate.
            result = await InstallUploadedCert(type, SecurityParameter.Sensor, approveUnvalidated);
        }
        return result;
    }

        // moved from MeterViewModel.DisposeAndDatabaseExport.cs
    async Task<int> InstallUploadedCert(string type, SecurityParameter certFormat, bool approve)
    {
        // The type, the format as an int and approval as 1 or 0 go in the query. On success the
        // completion dialog is shown.
        if (Model!.GetJSON($"/sdk?func=certinstall&type={type}&certFormat={(int) certFormat}&approve={(approve ? 1 : 0)}",
                          "Success", out var response))
        {
            await DialogService.InvokeDialog(new MessageDialogViewModel
            {
                Message = Resources.GIDS_CERT_UPLOAD_COMPLETE
            });
        }
        // The meter's verificationResult is returned. With no reply, or no such field, the result
        // is 0.
        return (int) (response?["verificationResult"] ?? 0);
    }

        // moved from MeterViewModel.DisposeAndDatabaseExport.cs
    static bool IsCaBundle(ZipArchiveEntry entry)
    {
        // Check if the entry is a CA bundle based on common conventions
        var name = entry.Name.ToLower();
        // "certificate.crt" is excluded by name because it contains both ".crt" and "ca" (in
        // "certifiCAte"), so it would otherwise be taken as the bundle.
        return name.Contains(".crt") && (name.Contains("ca") || name.Contains("bundle")) &&
               name != "certificate.crt";
    }

        // moved from MeterViewModel.DisposeAndDatabaseExport.cs
    static bool IsCertFile(ZipArchiveEntry entry)
    {
        // Check if the entry is a certificate file based on common extensions and keywords
        var name = entry.Name.ToLower();
        // A name like "server_cert.crt" qualifies. A name that also contains "bundle" does not.
        return name.Contains(".crt") && name.Contains("cert") && !name.Contains("bundle");
    }

        // moved from MeterViewModel.DisposeAndDatabaseExport.cs
    static bool IsPrivateKeyEntry(ZipArchiveEntry entry)
    {
        // Check if the entry is a private key file based on common extensions
        var name = entry.Name.ToLower();
        // ".key" or "private" anywhere in the name is enough. Because this test runs first,
        // "private_cert.crt" is taken as the key.
        return name.Contains(".key") || name.Contains("private");
    }

        // moved from MeterViewModel.cs
        public ICommand UploadCertificateCommand
        {
            get
            {
                // The command is built once and reused. CanManageCertificates decides whether it
                // can run, and its string parameter becomes the certificate type.
                _uploadCertifcateCommand ??= new RelayCommand<string>(this.UploadCertificate, CanManageCertificates);
                return _uploadCertifcateCommand;
            }
        }

        /// <summary>
        /// SetMeterMode's requests: the mode property, then its latch. Null when the meter refuses the mode,
        /// false when the latch fails.
        /// </summary>
        public async Task<bool?> WriteMeterMode(InstrumentMode mode)
        {
            // The mode goes out as an int property value. A refusal returns null before any latch
            // is sent.
            var cmd = $"/sdk?func=setProperty&tagid={(uint)PropertyTag.InstrumentMode}&value={(int)mode}&type=int";
            var response = await Model.SendCommandAsync(cmd, "Success");
            if (!response.Success)
                return null;
            // The latch uses data=2. Its success becomes the result, so a refused latch gives
            // false rather than null.
            cmd = "/sdk?func=LATCHSETTINGS&data=2&marksettingschanged=true";
            response = await Model.SendCommandAsync(cmd, "Success");
            return response.Success;
        }

        // moved from MeterViewModel.ClockAndCertificates.cs (TAG_MODE)
        /// <summary>
        /// Sets the mode of the meter
        /// </summary>
        /// <param name="mode"></param>
        /// <returns></returns>
        public async Task<bool> SetMeterMode(InstrumentMode mode)
        {
            bool result = false;

            // A meter in RunPending is refused with a warning and nothing is sent, so the method
            // returns false.
            if (this.meterOperationState == StateButtons.RunPending)
            {
                MsgBox.Show(Resources.GIDS_CANT_CHANGE_MODE_WHILE_RUN_PENDING,
                    Resources.GIDS_WARNING, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else if (await ClickedReset())
            {
                // The mode is written only after ClickedReset returned true. If it did not, the
                // method returns false with no further message.
                var written = await WriteMeterMode(mode);
                if (written != null)
                {
                    result = true;
                    // A failed latch makes the result false and tries a meter reset. Only when
                    // that reset also fails is the not-finalized warning shown.
                    if (written == false)
                    {
                        result = false;

                        if (!await MeterResetCommand())
                        {
                            MsgBox.Show(Resources.GIDS_MODE_CHANGE_NOT_FINALIZED,
                                Resources.GIDS_MESSAGE,
                                MessageBoxButton.OK,
                                MessageBoxImage.Warning);
                        }
                    }
                }
                else
                {
                    // A null from WriteMeterMode means the meter refused the mode property.
                    MsgBox.Show(Resources.GIDS_MODE_CHANGE_CMD_FAILED,
                        Resources.GIDS_MESSAGE,
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }

            if (result)
            {//Dirty trigger
                // On success the config manager is told to update its files, with this meter as
                // the payload, and the method waits 200 ms before returning true.
                WeakReferenceMessenger.Default.Send(new MessagePayload("UpdateConfigManagerFiles", this));

                await Task.Delay(200);
            }

            return result;
        }
    }
}
