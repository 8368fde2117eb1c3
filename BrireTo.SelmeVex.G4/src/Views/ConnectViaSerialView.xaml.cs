/*
 * Fills a serial connection view. Baud rates come from the RS232Baud enum and COM ports from a
 * getportlist query to the local SDK service; both selections start from registry values. If the
 * first query fails, the constructor launches the daemon, queries again, asks the service to close
 * down and disposes the temporary view model. The port number and rate go to the dialog's
 * serialConnectionString as "RS232;port;baud" at construction. They are written again when either
 * combo box loses keyboard focus.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows.Input;
using BrireTo.SelmeVex.G4.Dialogs;
using Newtonsoft.Json.Linq;
using BrireTo.SDK.ObviRa.Models;
using BrireTo.SelmeVex.G4.Utilities;
using BrireTo.SDK.LDConnectionStd.Models;
using BrireTo.SDK.LDConnectionStd.Utilities;
using BrireTo.SelmeVex.G4.ViewModels;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LDConnectionStd.Interface;
using CommunityToolkit.Mvvm.DependencyInjection;

namespace BrireTo.SelmeVex.G4.Views
{
    /// <summary>
    /// Interaction logic for ConnectViaSerialView.xaml
    /// </summary>
    public partial class ConnectViaSerialView : UserControl
    {
        OpenNewMeterDialog newMeterDialog;
        List<string> ComPort;
        /// <summary>
        /// These defaults hold only until the constructor replaces them with the registry values.
        /// </summary>
        private int comPort = 1;
        private int baudRate = 9600;

        public ConnectViaSerialView(OpenNewMeterDialog _newMeterDialog = null)
        {
            InitializeComponent();
            newMeterDialog = _newMeterDialog;

            dlgComPort.Items.Clear();
            ComPort = new List<string>();
            foreach (RS232Baud baudRate in Enum.GetValues(typeof(RS232Baud)))
            {
                // Removes the four-character "Baud" text from each member name, so a member named
                // Baud9600 shows as "9600".
                string modifiedBaudRate = baudRate.ToString().Remove(baudRate.ToString().IndexOf("Baud"), 4);
                dlgBaudRate.Items.Add(modifiedBaudRate);
            }
            Connection conn = new Connection();
            conn.Host = SlmConstants.IPv4Localhost;
            conn.Port = MainWindowViewModel.SetupManager.Port;
            // The scheme depends on the port: https only when it equals the SDK's default secure
            // port, http otherwise.
            conn.BaseUrl = $"{(MainWindowViewModel.SetupManager.Port == SlmConstants.DefaultSecurePort ? "https" : "http")}" +
                $"://{SlmConstants.IPv4Localhost}:{MainWindowViewModel.SetupManager.Port}";
            conn.ConnectionType = ConnectionType.TCPIP;
            NewMeterModel newMeterModel = new NewMeterModel(conn, Ioc.Default.GetService<ILogProvider>());

            bool status = newMeterModel.GetJSON("/sdk?func=getportlist", "Ports", out JObject ret);
            if (status == false)
            {
                var tempBaseVM = new BaseViewModel();
                tempBaseVM.mHLDProcess = Ioc.Default.GetService<CommandLineApp>().LaunchLDDaemon(
                    $"-d 0 -p {MainWindowViewModel.SetupManager.Port} -r \"{Ioc.Default.GetService<IStartProcess>().ResolveHLDResourcePath()}\" -c DIRECT;0;800");
                // Second try after the daemon is launched. If it also fails, status stays false
                // and no ports are added.
                status = newMeterModel.GetJSON("/sdk?func=getportlist", "Ports", out ret);
                // The closeDown task is not awaited; TaskUtility.Catch receives it, and disposal
                // of the temporary view model follows at once.
                TaskUtility.Catch((Task)newMeterModel.CallSdkAsync("closeDown", new LDArgs() { { "speed", 1 } }));
                tempBaseVM.Dispose();
            }

            if (status)
            {
                foreach (var port in ret["Ports"])
                {
                    // Each entry reads like "COM3 <name>", built from the port number and name in
                    // the JSON result.
                    dlgComPort.Items.Add($"COM{(int)port["port"]} <{(string)port["name"]}>");
                }
            }

            // Get the default values...
            var lastSerialBaudRateObj = RegistryAccess.Instance.Get<string>("", "LastSerialBaudRate", "115200");
            string lastSerialBaudRateStr = lastSerialBaudRateObj.ToString();
            dlgBaudRate.SelectedValue = lastSerialBaudRateStr;
            // Convert.ToInt32 throws on text that is not a whole number, so the saved rate must be
            // numeric.
            baudRate = Convert.ToInt32(lastSerialBaudRateStr);

            /* 
             * Retrieving the Com Port from the particular RegistryAccess.   
             */
            var strLastComPort = RegistryAccess.Instance.Get<string>("", "LastSerialComPort", "COM1");
            string strComPort = strLastComPort.ToString();
            dlgComPort.SelectedValue = strComPort;
            // Takes the first run of digits, so both "COM3" and "COM3 <name>" give 3. Text with no
            // digits gives an empty match, and Convert.ToInt32 throws on it.
            comPort = Convert.ToInt32(Regex.Match(strComPort, @"\d+").Value);

            if (newMeterDialog != null)
            {
                newMeterDialog.serialConnectionString = $"RS232;{comPort};{baudRate}";
            }
        }
        private void dlgComPort_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            var comPortSelectedValue = (string)dlgComPort.SelectedValue;
            // An empty selection stores 999 in place of a port number.
            if (!string.IsNullOrEmpty(comPortSelectedValue))
                comPort = Convert.ToInt32(Regex.Match(comPortSelectedValue, @"\d+").Value);
            else
                comPort = 999;
            if (newMeterDialog != null)
            {
                newMeterDialog.serialConnectionString = $"RS232;{comPort};{baudRate}";
            }
        }

        private void dlgBaudRate_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // SelectedItem is the stripped rate text, so "9600" becomes 9600. A null selection
            // converts to 0.
            baudRate = Convert.ToInt32(dlgBaudRate.SelectedItem);
            if (newMeterDialog != null)
            {
                newMeterDialog.serialConnectionString = $"RS232;{comPort};{baudRate}";
            }
        }
    }
}
