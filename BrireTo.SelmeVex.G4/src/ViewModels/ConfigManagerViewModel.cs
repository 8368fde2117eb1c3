using System.Collections.ObjectModel;
using System.IO;
using System.Net;
using System.Threading;
using BrireTo.SelmeVex.G4.Core;
using BrireTo.SelmeVex.G4.Utilities;
using BrireTo.SDK.LDConnectionStd.Interface;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.ObviRa.Models;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.MimeMex.Properties;

namespace BrireTo.SelmeVex.G4.ViewModels
{
    /// <summary>
    /// The setup manager tab: property files on the PC (served by a local LDDaemon on Port) and on
    /// the selected meter, side by side. PropertiesObjects holds the four panes in PropsIndex order:
    /// PC measurement, meter measurement, PC system, meter system.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows10.0.19041")]
    public class ConfigManagerViewModel : BaseViewModel
    {
        /// <summary>
        /// The PC combo's entries in the order ConfigManagerView adds them (and selects them by
        /// meter model): 831C, 831, LxT, LxT SE, HVM200, HVM100.
        /// </summary>
        private static readonly MeterType[] s_pcComboTypes =
            { MeterType.M831C, MeterType.M831, MeterType.LxT, MeterType.LxTse, MeterType.HVM200, MeterType.HVM100 };

        private readonly IConnectionService _connectionService;
        private readonly ILogProvider _logProvider;
        private readonly IStartProcess _startProcess;
        private readonly CommandLineApp _commandLineApp;
        private PropertyType _whichPropertyType = PropertyType.Measurement;
        private int _pcSelectedModelIndex = -1;
        private string _pcSelectedModel = string.Empty;
        private bool _showPushToSelected;
        private bool _showSettingsPushResults;
        private bool _setToActiveChkBoxVisible = true;
        private string _selectedMeterHeader = string.Empty;

        public ConfigManagerViewModel(IConnectionService connectionService, ILogProvider logProvider, IStartProcess startProcess, CommandLineApp commandLineApp)
            : base(Resources.GIDS_SETUP_MANAGER, ConnectionType.Offline, "", App.SetupManagerPort)
        {
            _connectionService = connectionService;
            _logProvider = logProvider;
            _startProcess = startProcess;
            _commandLineApp = commandLineApp;
            TabType = Core.TabType.Setup;
            IpAddress = SlmConstants.IPv4Localhost;
            BaseUrl = $"http://{IpAddress}:{Port}";
            PropertiesObjects = new List<PropertyState>
            {
                new() { Manager = PropertyState.ManagerType.PC },
                new() { Manager = PropertyState.ManagerType.SLM },
                new() { Manager = PropertyState.ManagerType.PC },
                new() { Manager = PropertyState.ManagerType.SLM },
            };
            StartHLD();
        }

        /// <summary>The meter selected in the main window, which the meter panes show.</summary>
        public MeterViewModel? ActiveMeter => MainWindow.MainWindowVM?.SelectedMeter as MeterViewModel;

        /// <summary>The local LDDaemon's port (the base keeps it as int).</summary>
        public new ushort Port => (ushort)base.Port;

        public List<PropertyState> PropertiesObjects { get; }

        public ObservableCollection<SettingsPushResult> ListBoxData { get; } = new();

        public PropertyType WhichPropertyType { get => _whichPropertyType; set => SetProperty(ref _whichPropertyType, value); }

        /// <summary>Whether a measurement property file is open in the PC pane.</summary>
        public bool IsMeasurementPropertiesOpen => !string.IsNullOrEmpty(PropertiesObjects[(int)PropsIndex.PcMeasProps].FileName);

        /// <summary>The PC combo's entry; kept in the options as LastSelectedMeterType, which the view starts from.</summary>
        public int PcSelectedModelIndex
        {
            get => _pcSelectedModelIndex;
            set
            {
                if (SetProperty(ref _pcSelectedModelIndex, value) && value >= 0)
                    App.Options.Set(string.Empty, "LastSelectedMeterType", value);
            }
        }

        public string PcSelectedModel { get => _pcSelectedModel; set => SetProperty(ref _pcSelectedModel, value); }
        public bool ShowPushToSelected { get => _showPushToSelected; set => SetProperty(ref _showPushToSelected, value); }
        public bool ShowSettingsPushResults { get => _showSettingsPushResults; set => SetProperty(ref _showSettingsPushResults, value); }
        public bool SetToActiveChkBoxVisible { get => _setToActiveChkBoxVisible; set => SetProperty(ref _setToActiveChkBoxVisible, value); }
        public string SelectedMeterHeader { get => _selectedMeterHeader; set => SetProperty(ref _selectedMeterHeader, value); }

        /// <summary>The meter entry last chosen in the meter dropdown.</summary>
        public string? setupMgrDropDownSelection { get; set; }

        /// <summary>Maps a PC combo index to its meter type; an index outside the combo gives Unknown.</summary>
        public MeterType ConvertSelectToMeterType(int index)
            => index >= 0 && index < s_pcComboTypes.Length ? s_pcComboTypes[index] : MeterType.Unknown;

        /// <summary>Selects the PC combo entry of the given meter type; a type the combo lacks leaves it unchanged.</summary>
        public void SwitchDirectToMeterType(MeterType meterType)
        {
            int index = Array.IndexOf(s_pcComboTypes, meterType);
            if (index < 0)
                return;
            PcSelectedModelIndex = index;
            PcSelectedModel = TaldeFen.GetModelFromMeterType(meterType);
        }

        /// <summary>Starts the local LDDaemon that serves the PC's property files on Port.</summary>
        public void StartHLD()
        {
            var hldParams = $"-p {Port} -r \"{_startProcess.ResolveHLDResourcePath()}\" -c DIRECT;0;800";
            mHLDProcess = _commandLineApp.LaunchLDDaemon(hldParams);
        }

        /// <summary>
        /// Writes the record's measurement or system properties as a property file at path (the
        /// property header named after the file, then the settings). False when it cannot be written.
        /// </summary>
        public bool SavePropertyFile(SlmRecord slmRecord, PropertyType type, string url, string path)
        {
            try
            {
                byte[] bytes;
                if (type == PropertyType.Measurement)
                {
                    var file = new BareMeasPropFile_t { MeasProps = slmRecord.MeasProperties };
                    file.PropHeader.name = Path.GetFileNameWithoutExtension(path);
                    bytes = file.StructToByteArray();
                }
                else
                {
                    bytes = slmRecord.SysProperties.StructToByteArray();
                }
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllBytes(path, bytes);
                return true;
            }
            catch (Exception ex)
            {
                _logProvider?.GetLog(LogType.GeneralLog)?.Write(LogLevel.Error, $"SavePropertyFile {path} ({url}): {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Copies the open property file of the given kind from one side to the other (download
        /// from source, upload to destination), under newName when given. True when the upload
        /// was accepted.
        /// </summary>
        public async Task<bool> TransferPropertyFile(ILDConnection source, ILDConnection destination, PropertyType type,
            TransferDirection direction, LDChromiumWebBrowser sourceBrowser, LDChromiumWebBrowser destinationBrowser,
            string modelNumber, string? newName = null)
        {
            var (from, to) = type == PropertyType.Measurement
                ? (direction == TransferDirection.ToPc ? (PropsIndex.SlmMeasProps, PropsIndex.PcMeasProps) : (PropsIndex.PcMeasProps, PropsIndex.SlmMeasProps))
                : (direction == TransferDirection.ToPc ? (PropsIndex.SlmSysProps, PropsIndex.PcSysProps) : (PropsIndex.PcSysProps, PropsIndex.SlmSysProps));
            var remoteName = PropertiesObjects[(int)from].FileName;
            if (string.IsNullOrEmpty(remoteName))
                return false;
            var destName = string.IsNullOrEmpty(newName) ? remoteName : newName;
            if (!await CopyPropertyFile(source, destination, type, remoteName, destName,
                    await sourceBrowser.GetSessionId(), await destinationBrowser.GetSessionId()))
                return false;
            PropertiesObjects[(int)to].FileName = destName;
            return true;
        }

        /// <summary>
        /// Pushes the PC's measurement property file to a meter as meterFileName; with setToActive
        /// the meter then latches its settings.
        /// </summary>
        public async Task<bool> TransferAllMeasProps(bool setToActive, string? meterFileName, string pcsid, string ssid, MeterViewModel meterVM)
        {
            var pcName = PropertiesObjects[(int)PropsIndex.PcMeasProps].FileName;
            if (string.IsNullOrEmpty(pcName) || meterVM?.Model?.Connection == null)
                return false;
            using var pcMeterModel = await NewMeterModel.CreateLocalHostMeterModel(_logProvider, Port, null);
            if (!await CopyPropertyFile(pcMeterModel.Connection, meterVM.Model.Connection, PropertyType.Measurement, pcName,
                    string.IsNullOrEmpty(meterFileName) ? pcName : meterFileName, pcsid, ssid))
                return false;
            if (!setToActive)
                return true;
            using var response = await meterVM.Model.SendCommandAsync("/sdk?func=LATCHSETTINGS&data=1&marksettingschanged=true", "Success");
            return response?.Success ?? false;
        }

        /// <summary>
        /// Downloads the property file (measurement or system) from source and uploads it to destination, each
        /// side's requests under the session id its page gave (when given).
        /// </summary>
        private async Task<bool> CopyPropertyFile(ILDConnection source, ILDConnection destination, PropertyType type, string remoteName, string destName,
            string? sourceSid, string? destSid)
        {
            var fileType = type == PropertyType.Measurement ? VerbatimTransferFileType.MeasurementProperties : VerbatimTransferFileType.SystemProperties;
            var (oldSourceSid, oldDestSid) = (source.SessionId, destination.SessionId);
            try
            {
                source.SessionId = string.IsNullOrEmpty(sourceSid) ? oldSourceSid : sourceSid;
                destination.SessionId = string.IsNullOrEmpty(destSid) ? oldDestSid : destSid;
                var query = $"/v2/sdk?func=download&type={(int)fileType}&filename={Uri.EscapeDataString(remoteName)}";
                using var stream = await source.GetStreamAsync(query, CancellationToken.None);
                using var buffer = new MemoryStream();
                await stream.CopyToAsync(buffer);
                buffer.Position = 0;
                var result = await destination.Upload(fileType, destName, buffer);
                return (string?)result?["Result"] != "Failed";
            }
            catch (Exception ex)
            {
                _logProvider?.GetLog(LogType.GeneralLog)?.Write(LogLevel.Error, $"Property file {remoteName} not transferred: {ex.Message}");
                return false;
            }
            finally
            {
                (source.SessionId, destination.SessionId) = (oldSourceSid, oldDestSid);
            }
        }

        /// <summary>Asks the local LDDaemon to close down and frees its port.</summary>
        protected override void Dispose(bool disposing)
        {
            if (!IsDisposed && mHLDProcess != null && !mHLDProcess.HasExited)
            {
                try
                {
                    var request = WebRequest.Create($"{BaseUrl}/sdk?func=closeDown");
                    request.Timeout = 5000;
                    using (request.GetResponse()) { }
                }
                catch (Exception ex)
                {
                    _ = ex.ToFullExceptionString();
                }
                finally
                {
                    App.MarkPortAsAvailable(Port);
                }
            }
            base.Dispose(disposing);
        }
    }
}
