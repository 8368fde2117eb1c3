/*
 * Window that lets the user pick a serial port and baud rate and then starts a connection to a
 * meter. Every constructor calls Init, which makes a new view model, sets it as DataContext and
 * configures the dialog for an HVM100 over serial; ConfigureConnectionDialog passes the meter type
 * to the view model and shows a fresh serial panel. On Connect, the last connection choices go to
 * the registry, a cancel dialog is made, and SetUpSerialMeter builds the command line for a helper
 * process on a free local port. ConnectMeter closes this window, starts that helper (or the HVM
 * programmer when upgrading an HVM100), connects over localhost and asks the device panel for a
 * meter tab.
 */
using System;
using System.Windows;
using BrireTo.SelmeVex.G4.ViewModels;
using BrireTo.SelmeVex.G4.Views;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SelmeVex.G4.Helpers;
using BrireTo.SelmeVex.G4.Core;
using BrireTo.SelmeVex.G4.Utilities;
using BrireTo.SDK.LorvaDex.Extension;
using System.Windows.Input;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Messaging;
using System.Text.RegularExpressions;
using BrireTo.SDK.LDConnectionStd.Utilities;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LDConnectionStd.Interface;
using BrireTo.SDK.LDConnectionStd.Models;
using BrireTo.SDK.LDViewModelsStd.Base;
using BrireTo.SDK.LDViewModelsStd.Interface;

namespace BrireTo.SelmeVex.G4.Dialogs
{
    using Properties = BrireTo.SDK.MimeMex.Properties;

    /// <summary>
    /// Interaction logic for OpenNewMeterDialog.xaml
    /// </summary>
    public partial class OpenNewMeterDialog : Window
    {
        private const int WM_DEVICECHANGE = 0x0219;
        /// <summary>
        /// At most one of these panel fields is in ConnectionPanel at a time; RemoveAllPanels takes
        /// both out and sets both to null.
        /// </summary>
        private ConnectionTableView CommonConnPanel;
        private ConnectViaSerialView SerialPanel;
        /// <summary>
        /// Created anew by Init; each constructor writes UpgradeMeter on it only after Init has
        /// run.
        /// </summary>
        private OpenNewMeterDlgViewModel viewModel;
        /// <summary>
        /// Set only by the bool constructor, and before Init, so Init can copy it into the new view
        /// model and pick the upgrade title.
        /// </summary>
        private bool _upgradeMeter;

        /// <summary>
        /// Filled in SetUpSerialMeter; COM3 at 9600 bps gives "RS232;3;9600".
        /// </summary>
        public string serialConnectionString = "";
        /// <summary>
        /// Init overwrites this with Serial, so USB is only the value before Init runs.
        /// </summary>
        public ConnectionType connectionType = ConnectionType.USB;
        public ConnectionType lastConnectionType = ConnectionType.USB;
        ConnectionProperties ConnectionProps = new ConnectionProperties();
        /// <summary>
        /// Init overwrites this with HVM100 before anything reads it.
        /// </summary>
        MeterType meterType = MeterType.M831C;
        
        public OpenNewMeterDialog()
        {
            InitializeComponent();
            Owner = Application.Current.MainWindow;
            Init();
            viewModel.UpgradeMeter = false;
        }

        public OpenNewMeterDialog(bool upgradeMeter)
        {
            InitializeComponent();
            Owner = Application.Current.MainWindow;
            _upgradeMeter = upgradeMeter;
            Init();
            viewModel.UpgradeMeter = upgradeMeter;
        }

        public OpenNewMeterDialog(ConnectionType type)
        {
            InitializeComponent();
            Owner = Application.Current.MainWindow;
            // Only ConnectionType.TCPIP gives true for tcpMode; every other type gives false.
            var useTcp = type == ConnectionType.TCPIP;
            Init(useTcp);
            viewModel.UpgradeMeter = false;
        }

        public void Init(bool tcpMode = false)
        {
            // viewModel must exist before ConfigureConnectionDialog, which calls into it.
            viewModel = new OpenNewMeterDlgViewModel();

            DataContext = viewModel;
            connectionType = ConnectionType.Serial;
            meterType = MeterType.HVM100;
            ConfigureConnectionDialog(meterType, connectionType);
            // This overwrites any upgrade title set inside ConfigureConnectionDialog, so the flag
            // is copied and IfUpgradeDisableControls runs again after it to put the upgrade title
            // back.
            Title = Properties.Resources.GIDS_connectToHvm100;
            viewModel.UpgradeMeter = _upgradeMeter;
            IfUpgradeDisableControls();
        }

        private void ConnectButton_Click(object sender, RoutedEventArgs e)
        {
            ConnectButtonHelper();
        }

        private void Hvm100Upgrade_Click(object sender, RoutedEventArgs e)
        {
            // The programmer is launched with no callback here, unlike the upgrade path in
            // ConnectMeter.
            Close();
            CommandLineApp.LaunchHvmProgrammer();
        }

        private void ConnectButtonHelper()
        {
            // Returns with nothing done when no COM port is selected; with SerialPanel null the ?.
            // gives null, so having no panel at all also returns.
            if (null == CommonConnPanel && null == SerialPanel?.dlgComPort.SelectedValue)
                return;
            Cursor = Cursors.Wait;
            ConnectCancelDlg cancelDlg = null;

            // Enum names are stored before any connection attempt, so they persist even when
            // connecting fails.
            RegistryAccess.Instance.Set(string.Empty, @"LastConnectionType", connectionType.ToString());
            RegistryAccess.Instance.Set(string.Empty, @"Last831ConnectionType", viewModel.last831ConnType.ToString());
            RegistryAccess.Instance.Set(string.Empty, @"LastHvm200ConnectionType", viewModel.lastHvm200ConnType.ToString());
            RegistryAccess.Instance.Set(string.Empty, @"LastMeterType", meterType.ToString());

            // Owned by the main window, not this one, because ConnectMeter closes this dialog
            // while the cancel dialog stays open.
            cancelDlg = new ConnectCancelDlg()
            {
                Owner = Application.Current.MainWindow
            };

            if (null != CommonConnPanel)
            {
                var connection = (ConnectionParameters) CommonConnPanel.dlgConnectionTable.SelectedItems[0];
                var ind = CommonConnPanel.ConnectionParamsList.IndexOf(connection);

                var type = connection.CatalogId;
            }
            else
            {
                // ConnectMeter is async void, so control comes back here once it reaches an await
                // that is not yet complete, and the cancel dialog is shown then.
                SetUpSerialMeter(cancelDlg);
            }

            // Any exception from Show is swallowed.
            try
            {
                cancelDlg.Show();
            }
            catch
            {
            }

            Doze.Delay(100);
        }

        private void SetUpSerialMeter(ConnectCancelDlg cancelDlg)
        {
            var hostName = string.Empty;
            var password = string.Empty;
            var serNum = string.Empty;
            var meterName = string.Empty;

            UsbDevice device = null;
            var port = 0;
            // The label reads like "COM3 : 9600 bps".
            cancelDlg.meterInfoString.Content = $"{SerialPanel.dlgComPort.SelectedValue} : {SerialPanel.dlgBaudRate.SelectedValue} bps";

            connectionType = ConnectionType.Serial;

            // The baud list holds strings, so "9600" is parsed to 9600.
            var baudRate = Convert.ToInt32((string)SerialPanel.dlgBaudRate.SelectedValue);
            // Every non-digit is stripped from the port name, so "COM12" becomes 12.
            var com = Convert.ToInt32(Regex.Replace((string)SerialPanel.dlgComPort.SelectedValue, "[^\\d]", ""));

            if (null != SerialPanel)
            {
                // The same free local port goes into the helper's -p argument and into
                // ConnectMeter, which dials it on localhost.
                port = App.GetNextAvailablePort();
                serialConnectionString = $@"RS232;{com};{baudRate}";
                // Helper arguments: numeric device type, port, resource path and the RS232
                // connection string, plus -ignorePassword.
                var args = $@"-d {(int)viewModel.DeviceType} -p {port} -r ""{Ioc.Default.GetService<IStartProcess>().ResolveHLDResourcePath()}"" -c {serialConnectionString} -ignorePassword";
                // The argument string is passed as connectionString; it is never empty, so
                // ConnectMeter takes its connect branch, with empty serial number and name and USB
                // id 0.
                ConnectMeter(cancelDlg, device, args, port, serNum, meterName, 0);
            }

            // Port and baud rate are kept as the last serial choices.
            RegistryAccess.Instance.Set(string.Empty, "LastSerialComPort", SerialPanel.dlgComPort.SelectedValue);
            RegistryAccess.Instance.Set(string.Empty, "LastSerialBaudRate", SerialPanel.dlgBaudRate.SelectedValue);
        }

        private void ShowSerial()
        {
            // RemoveAllPanels leaves SerialPanel null, so the check below always passes and a new
            // serial view is made each time.
            RemoveAllPanels();
            SetLastConnectionType(meterType, ConnectionType.Serial);
            
            if (null == SerialPanel)
            {
                SerialPanel = new ConnectViaSerialView();
                ConnectButton.IsEnabled = true;
            }

            ConnectionPanel.Children.Add(SerialPanel);
            // Sizing to content first gives CenterWindow a fresh ActualWidth and ActualHeight to
            // centre with.
            SizeToContent = SizeToContent.WidthAndHeight;
            CenterWindow(this);
        }

        private void SetLastConnectionType(MeterType meter, ConnectionType connType)
        {
            // Cleared first so that only an M831C over TCP/IP, with HLD upgrade off and upgrade
            // mode on, turns it back on.
            viewModel.ShowUpgradeIntEt = false;

            // Setting HVM831C
            if (meter == MeterType.M831C)
            {
                // Kept per meter type; ConnectButtonHelper writes last831ConnType and
                // lastHvm200ConnType to the registry.
                viewModel.last831ConnType = connType;

                // Setting TCP/IP for HVM831C when the HLD upgrade is not used
                if (ConnectionType.TCPIP == connType && !App.UseHLDUpgrade)
                {
                    viewModel.ShowUpgradeIntEt = _upgradeMeter; 
                }
            }
            else if(meter == MeterType.HVM200)
            {
                viewModel.lastHvm200ConnType = connType;
            }
        }

        private void RemoveAllPanels()
        {
            if (null != CommonConnPanel)
            {
                ConnectionPanel.Children.Remove(CommonConnPanel);
                CommonConnPanel = null;
            }

            if (null != SerialPanel)
            {
                ConnectionPanel.Children.Remove(SerialPanel);
                SerialPanel = null;
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void CenterWindow(OpenNewMeterDialog dialog)
        {
            var ownerWindow = dialog.Owner;
            // Height is the owner's less 40; the position centres on the owner, so an owner at
            // Left 100 and 1000 wide with a 400-wide dialog gives Left 100 + (1000 − 400) / 2 =
            // 400.
            dialog.Height = ownerWindow.Height - 40;
            dialog.Left = ownerWindow.Left + ((ownerWindow.Width - dialog.ActualWidth) / 2);
            dialog.Top = ownerWindow.Top + ((ownerWindow.Height - dialog.ActualHeight) / 2);
        }

        public void ConfigureConnectionDialog(MeterType meter, ConnectionType connType)
        {
            meterType = meter;
            connectionType = connType;

            // The view model gets this dialog and the meter type to set up its meter-specific
            // state.
            viewModel.ConfigureConnByMeterType(this, meter);

            ShowSerial();
            // Always Serial, whatever connType was passed.
            lastConnectionType = ConnectionType.Serial;

            // Only the title changes, and only when the view model's UpgradeMeter is true.
            IfUpgradeDisableControls();
        }

        private void IfUpgradeDisableControls()
        {
            if (viewModel.UpgradeMeter)
            {
                Title = Properties.Resources.GIDS_ConnectToUpgradeFirmware;
            }
        }

        /// <summary>
        /// The dialog closes first so the meter view can take over; the cancel dialog stays open
        /// until the meter tab is shown or the programmer finishes, and closes if no tab can be made.
        /// </summary>
        private async void ConnectMeter(ConnectCancelDlg cancelDlg, LDDeviceNode device, string connectionString, int connectionPort,
            string connectionSerNum, string connectionMeterName = "", int connectionUsbID = 0)
        {
            try
            {
                Close();
                MeterViewModel newMeter = null;
                if (connectionString != string.Empty)
                {
                    // An HVM100 in upgrade mode gets the programmer instead of the helper; its
                    // callback closes the cancel dialog.
                    if (MeterType.HVM100 == meterType && viewModel.UpgradeMeter)
                    {
                        CommandLineApp.LaunchHvmProgrammer(() =>
                        {
                            cancelDlg.Close();
                        });
                    }
                    else {
                        // The helper serves the meter on connectionPort of this machine; the tab is
                        // opened the way the device panel opens one: connection, model, tab model.
                        var hld = Ioc.Default.GetService<CommandLineApp>().LaunchLDDaemon(connectionString);
                        // The serial number comes in empty from the serial path; the port is
                        // narrowed to ushort for ConnectionParams.
                        var conn = await Connection.FactoryCreateAsync(new ConnectionParams { connectionType = connectionType, deviceType = viewModel.DeviceType,
                            meterType = meterType, serialNumber = connectionSerNum, host = SlmConstants.IPv4Localhost, port = (ushort)connectionPort, id = connectionUsbID });
                        var model = await Ioc.Default.GetService<IModelFactory>().GetMeterModelAsync(conn);
                        // A tab is used only when a model was built and CreateNewMeter returns a
                        // MeterViewModelBase; otherwise everything started here is undone.
                        if (model != null && await Ioc.Default.GetService<IDevicePanelViewModel>().CreateNewMeter(model, false, connectionMeterName) is MeterViewModelBase tabVm)
                        {
                            newMeter = await MeterViewModel.FactoryCreateAsync(conn, tabVm);
                            // The helper process is handed to the meter view model instead of
                            // being killed here.
                            newMeter.mHLDProcess = hld;
                            // The new meter goes out in a "ShowMeterInOrgG4" message for whichever
                            // recipient shows it.
                            WeakReferenceMessenger.Default.Send(new MessagePayload("ShowMeterInOrgG4", newMeter));
                        }
                        else
                        {
                            // The failure path closes the cancel dialog, disposes the connection
                            // and kills the helper if one was started.
                            cancelDlg.Close();
                            conn.Dispose();
                            hld?.Kill();
                        }
                    }
                }
                else
                {
                    MsgBox.Show(Properties.Resources.GIDS_NO_METER_DETECTED, string.Empty, MessageBoxButton.OK, MessageBoxImage.None);
                    Cursor = Cursors.Arrow;
                }
            }
            catch (Exception e)
            {
                // Since this method is async void, any exception, including one from an awaited
                // call, is shown here as a message.
                MsgBox.Show(string.Format("Something went wrong while trying to connect.\n\n{0}", e.Message),
                    string.Empty, MessageBoxButton.OK, MessageBoxImage.None);
            }
        }
    }
}
