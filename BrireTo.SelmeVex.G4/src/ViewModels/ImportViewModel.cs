/*
 * Imports a recorded data folder as a .ldbin file by driving a local helper daemon. DownloadFile
 * starts the daemon on the given port and connects to it on localhost. It points the daemon at the
 * folder's parent directory, waits for the daemon's file list, and picks the entry whose name
 * matches the folder. It then writes a short header and streams that entry into the output file,
 * publishing progress through Value. The output goes to the caller's destination when one is
 * given, otherwise to a path derived from the meter identity in the folder's OverAll file and the
 * known-meter list; CloseDown and Dispose ask the daemon to shut down over the same base URL.
 */
using BrireTo.SelmeVex.G4.Utilities;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDConnectionStd.Utilities;
using BrireTo.SDK.LDConnectionStd.Interface;
using BrireTo.SDK.ObviRa.Models;
using BrireTo.SDK.LDViewModelsStd.Interface;
using BrireTo.SDK.LDViewModelsStd.ViewModels;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using MM = BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SelmeVex.G4.ViewModels
{
    [System.Runtime.Versioning.SupportedOSPlatform("windows10.0.19041")]
    class ImportViewModel : BaseViewModel
    {
        #region Private Fields

        private double _value;

        private bool _isDisposed;

        private readonly ILogProvider _logProvider;
        private readonly IStartProcess _startProcess;
        private readonly IPersistenceManager _persistenceManager;
        private readonly IDevicePanelViewModel _devicePanelViewModel;
        private readonly KnownMeterReader _knownMeterReader;
        private readonly CommandLineApp _commandLineApp;

        /// <summary>
        /// DownloadFile reuses this field across its steps. It first holds the folder name with
        /// dots replaced, used when naming the file, and then the full output path on success or an
        /// empty string on failure. Its final value is returned as the Message element.
        /// </summary>
        string fileName = "";

        #endregion Private Fields

        #region Public Constructors

        public ImportViewModel(string header,
            ILogProvider logProvider,
            IStartProcess startProcess,
            IPersistenceManager persistenceManager,
            IDevicePanelViewModel devicePanelViewModel,
            CommandLineApp commandLineApp,
            KnownMeterReader knownMeterReader)
            : base(header, MM.ConnectionType.Offline, "", 0)
        {
            // The offline base connection is pointed at localhost because the daemon launched in
            // DownloadFile runs on this machine, and IpAddress later becomes the connection host.
            IpAddress = SlmConstants.IPv4Localhost;
            TabType = Core.TabType.Import;
            _logProvider = logProvider;
            _startProcess = startProcess;
            _persistenceManager = persistenceManager;
            _devicePanelViewModel = devicePanelViewModel;
            _commandLineApp = commandLineApp;
            _knownMeterReader = knownMeterReader;
        }

        #endregion Public Constructors

        #region Public Properties

        public double Value
        {
            get => _value;
            private set => SetProperty(ref _value, value);
        }

        #endregion Public Properties

        #region Public Methods

        /// <summary>
        /// Any exception from the download is caught and discarded, so the caller receives (false,
        /// empty) instead; CreateLdbinFile below lets exceptions propagate.
        /// </summary>
        public async Task<(bool Success, string Message)> ImportFile(string folderPath, int port)
        {
            var result = (false, string.Empty);

            try
            {
                result = await DownloadFile(folderPath, port);
            }
            catch (Exception ex)
            {
                _ = ex.ToFullExceptionString();
            }

            return result;
        }

        public async Task<(bool Success, string Message)> CreateLdbinFile(string folderPath, int port, string destFolder = "")
        {
            return await DownloadFile(folderPath, port, destFolder);
        }

        private async Task<(bool Success, string Message)> DownloadFile(string folderPath, int port, string destFolder = "")
        {
            bool result = true;
            DirectoryInfo dInfo = new(folderPath);
            string destFile = string.Empty;
            // A destination with an extension is taken as a full file path and split. For example,
            // "C:\Out\run.ldbin" gives destFile "run.ldbin" and destFolder "C:\Out", while an
            // empty or extension-less value stays a folder.
            if(!string.IsNullOrEmpty(Path.GetExtension(destFolder)))
            {
                destFile = Path.GetFileName(destFolder);
                destFolder = Path.GetDirectoryName(destFolder);
            }
            UInt32 fileSize = 0;
            int fileIndex = 0;
            long fileStartTime = 0;

            var hldPath = _startProcess.ResolveHLDResourcePath();
            // The resource path is quoted so a path containing spaces stays one argument. The
            // daemon handle is stored in the inherited mHLDProcess, which CloseDown and Dispose
            // check before sending closeDown.
            var hldParams = $"-p {port} -r \"{hldPath}\" -c DIRECT;0;800";

            mHLDProcess = _commandLineApp.LaunchLDDaemon(hldParams);

            // Only the default secure port is addressed over https. Every other port uses plain
            // http. The client is built from these parameters, so Initialization is awaited first.
            ILDConnection connection = new SDK.LDConnectionStd.Models.Connection(new ConnectionParams
            {
                connectionType = MM.ConnectionType.TCPIP,
                host = IpAddress,
                port = (ushort)port,
                isSslRequired = SlmConstants.DefaultSecurePort == port
            });
            await connection.Initialization;
            // BaseUrl is copied from the initialized connection so that CloseDown and Dispose
            // later address the same daemon.
            BaseUrl = connection.BaseUrl;

            NewMeterModel meter = new(connection, _logProvider);

            // GetFileNameWithoutExtension drops only the last dotted part of the folder name, and
            // the remaining dots become underscores, so a folder "Run.01.a" gives "Run_01".
            fileName = Path.GetFileNameWithoutExtension(folderPath);
            fileName = fileName.Replace(".", "_");

            // The daemon receives the folder's parent split into the drive root and the rest, both
            // URL-encoded. A folder "C:\Data\Sess\Rec1" sends root "C:\" and dirname "Data\Sess",
            // and a folder directly under the root sends "." as dirname.
            var rootName = HttpUtility.UrlEncode(dInfo.Root.FullName);
            var dirName = HttpUtility.UrlEncode(dInfo.Parent.FullName.Substring(dInfo.Root.FullName.Length));
            if (string.IsNullOrEmpty(dirName))
            {
                dirName = HttpUtility.UrlEncode(".");
            }
            string command = $"/sdk?func=setfilepath&root={rootName}&dirname={dirName}";
            using (QueryResponse? response = await meter?.SendCommandAsync(command, "Success"))
            {
                result = response?.Success ?? false;
                if (result)
                {
                    // A true return from these helpers is treated as failure, hence the negations.
                    // The second argument to CheckIfFileListReady is always false, because result
                    // is true whenever that line is reached.
                    result = !await MeterViewModel.StartBuildingFileList(meter);
                    if (result)
                    {
                        result = !await MeterViewModel.CheckIfFileListReady(meter, !result);
                    }
                }
            }

            if (result)
            {
                command = "/sdk?func=getDataFileList";
                using (JsonResponse? response = await meter?.SendCommandAsync(command, "DataFiles"))
                {
                    // The import requires both a success flag and a DataFiles array, so a missing
                    // array fails the import rather than throwing in the loop.
                    result = response?.Success == true && response.Json?["DataFiles"] != null;

                    if (result)
                    {
                        foreach (var file in response.Json["DataFiles"])
                        {
                            // Entries are matched against the full folder name, extension
                            // included, and the first match wins. If none matches, or the match
                            // has size zero, fileSize stays 0 and the import fails.
                            if ((string)file["name"] == dInfo.Name)
                            {
                                fileSize = (UInt32)file["size"];
                                fileIndex = (short)file["index"];
                                fileStartTime = (long)file["startTime"];
                                break;
                            }
                        }
                        result = fileSize != 0;
                    }
                }
            }

            if (result)
            {
                try
                {
                    FileInfo outputFile;
                    if (!string.IsNullOrEmpty(destFolder))
                    {
                        string outputFilePath = string.Empty;
                        // Without an explicit file name, the folder name minus its last extension
                        // gets .ldbin, so "Rec1" becomes "Rec1.ldbin".
                        destFile = string.IsNullOrEmpty(destFile)  ? Path.GetFileNameWithoutExtension(folderPath) + ".ldbin" : destFile;
                        outputFilePath = Path.Combine(destFolder, destFile);
                        outputFile = new(outputFilePath);
                        LogFileStd.WriteCommandLineLog($"   => Output path: {outputFilePath}");
                    }
                    else
                    {
                        // Setup the path to save the downloaded file
                        string groupFile = Path.Combine(folderPath, "OverAll");
                        string model = "model";
                        string serial = "serial";
                        string? nickname = null;
                        IMeterViewModel? meterTab = null;
                        try
                        {
                            using BinaryReader reader = new(File.OpenRead(groupFile));
                            // Serial and model are each read as a 10-character field at a fixed
                            // offset and cut at the first NUL. A field that starts with NUL, or
                            // has no NUL in all 10 characters, becomes "Unknown".
                            reader.BaseStream.Seek(0x2C, SeekOrigin.Begin);
                            serial = new string(reader.ReadChars(10));
                            var nullTerminator = serial.IndexOf((char)0x00);
                            if (nullTerminator > 0)
                            {
                                serial = serial.Substring(0, nullTerminator);
                                serial = serial.Trim();
                            }
                            else
                            {
                                serial = "Unknown";
                            }

                            reader.BaseStream.Seek(0x70, SeekOrigin.Begin);
                            model = new string(reader.ReadChars(10));
                            nullTerminator = model.IndexOf((char)0x00);
                            if (nullTerminator > 0)
                            {
                                model = model.Substring(0, nullTerminator);
                                model = model.Trim();
                            }
                            else
                            {
                                model = "Unknown";
                            }

                            model = model.TrimEnd(' ');
                            // Both LxT1 and LxT2 collapse to "LxT" before the type lookup and the
                            // file naming.
                            if (model.Contains("LxT1") || model.Contains("LxT2"))
                            {
                                model = "LxT";
                            }

                            // The known-meter entry with the same type and serial decides the
                            // naming. A visible entry supplies its open tab and a hidden one
                            // supplies its nickname. With no entry, a nickname is read from the
                            // file's user field only when the PushNicknameToUserField option is
                            // on.
                            var tempKme = _knownMeterReader.GetEntries().FirstOrDefault(e => e.Type == TaldeFen.GetMeterTypeFromModel(model) && e.SerialNumber == serial);
                            if (tempKme != null && !tempKme.Hidden)
                            {
                                _ = _devicePanelViewModel.ViewModelDictionary.TryGetValue(tempKme.Id, out meterTab);
                            }
                            else if (tempKme != null)
                            {
                                nickname = tempKme.Nickname;
                            }
                            else if (_persistenceManager.Get("Options", "PushNicknameToUserField", false))
                            {
                                int field = _persistenceManager.Get("Options", "NicknameUserField", 2);
                                // The user field is located from the struct layout as the
                                // UserString offset plus field times MaxStringSize, with field
                                // defaulting to 2. The text is cut at the first NUL and trimmed,
                                // and an empty result means no nickname.
                                int offset = (int)Marshal.OffsetOf<MM.SystemSettings_t>("UserString");
                                reader.BaseStream.Seek(offset + (field * SlmConstants.MaxStringSize), SeekOrigin.Begin);
                                nickname = new string(reader.ReadChars(SlmConstants.MaxStringSize)).Split((char)0x00)[0].Trim();
                                if (string.IsNullOrEmpty(nickname))
                                {
                                    nickname = null;
                                }
                            }
                            reader.Close();
                        }
                        catch (Exception ex)
                        {
                            // Read errors are swallowed, so naming uses whatever was read before
                            // the failure, starting from "model", "serial" and no nickname.
                            _ = ex.ToFullExceptionString();
                        }

                        string outputFilePath = string.Empty;
                        // With no open tab, the file goes under MetersHeader in a folder named
                        // after the nickname or "model serial", such as "LxT 1234". With a tab,
                        // the tab's own folder, type and serial are used.
                        if (meterTab is null)
                        {
                            outputFilePath = CreateDownloadPath.GenerateDownloadFileName(
                                  Path.Combine(SlmConstants.MetersHeader, nickname ?? $"{model} {serial}"),
                                  model,
                                  serial,
                                  fileName,
                                  ".ldbin",
                                  (double)fileStartTime,
                                  0);
                        }
                        else
                        {
                            outputFilePath = CreateDownloadPath.GenerateDownloadFileName(
                                  meterTab.FolderPath,
                                  meterTab.Model.MeterType.ToString(),
                                  meterTab.Model.SerialNumber,
                                  fileName,
                                  ".ldbin",
                                  (double)fileStartTime,
                                  0);
                        }
                        outputFile = new(outputFilePath);
                    }
                    if (!outputFile.Directory.Exists)
                    {
                        outputFile.Directory.Create();
                    }

                    // FileMode.Create overwrites any existing file of the same name, and
                    // FileShare.Read lets other readers open it during the download.
                    using (BinaryWriter ldbinFile = new(outputFile.Open(FileMode.Create, FileAccess.ReadWrite, FileShare.Read)))
                    {
                        // Write the file header.
                        ldbinFile.Write(0x4C44);
                        ldbinFile.Write(0x42494E);
                        ldbinFile.Write(1);
                        ldbinFile.Write(1);
                        // Every header value is written as a 4-byte integer, giving 20 bytes, and
                        // the last one holds the expected payload size.
                        ldbinFile.Write((int)fileSize);

                        await meter.StreamDownload(fileIndex, fileSize, ldbinFile.BaseStream,
                            (state, downloaded, error) =>
                            {
                                // Progress is the fraction downloaded, so 512 of 2048 bytes gives
                                // 0.25. result takes the state reported by each callback, so after
                                // the stream call it reflects the last callback, and any error
                                // other than Success is logged.
                                Value = (double)downloaded / (double)fileSize;
                                result = error == LDError.Success;
                                if (error != LDError.Success)
                                {
                                    LogFileStd.WriteCommandLineLog($"   => File download error: {error}");
                                }
                                return result;
                            }
                        );
                    }

                    if (result)
                    {
                        // On success the returned message is the full output path; on failure it
                        // is empty.
                        fileName = outputFile?.FullName;
                        LogFileStd.WriteCommandLineLog($"   => Download succeeded: {outputFile.Name}");
                        Value = 100;
                        await Task.Delay(0);
                    }
                    else
                    {
                        fileName = string.Empty;
                        try
                        {
                            LogFileStd.WriteCommandLineLog($"   => Download failed: {outputFile.Name}");
                        }
                        catch { }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception while naming, creating or writing the file fails the import
                    // and is logged rather than rethrown.
                    result = false;
                    fileName = string.Empty;
                    LogFileStd.WriteCommandLineLog($"{ex.ToFullExceptionString()}");
                }
            }

            return (result, fileName);
        }
        #endregion Public Methods

        /// <summary>
        /// Asks the helper LDDaemon to close down while it still runs (waiting at most 5 seconds).
        /// createBackup: no query form for it is stated, so the same closeDown request is sent.
        /// </summary>
        public void CloseDown(bool createBackup = true)
        {
            // Nothing is sent when no daemon was started or when it has already exited.
            if (mHLDProcess == null || mHLDProcess.HasExited)
                return;
            try
            {
                var request = WebRequest.Create($"{BaseUrl}/sdk?func=closeDown");
                request.Method = "GET";
                request.Timeout = 5000;
                using (request.GetResponse()) { }
            }
            catch (Exception ex)
            {
                // Failures such as a refused connection or a timeout are swallowed, and the daemon
                // process is neither waited on nor stopped here.
                _ = ex.ToFullExceptionString();
            }
        }

        #region BaseViewModel Overrides

        /// <summary>
        /// This property shares _isDisposed with Dispose, so setting it to true beforehand skips
        /// the daemon shutdown and the port release.
        /// </summary>
        public override bool IsDisposed { get => _isDisposed; set => _isDisposed = value; }

        protected override void Dispose(bool disposing)
        {
            try
            {
                if (!_isDisposed)
                {
                    // The shutdown request and the port release happen only while the daemon is
                    // still running.
                    if (mHLDProcess != null && !mHLDProcess.HasExited)
                    {
                        try
                        {
                            var dUtility = WebRequest.Create($"{BaseUrl}/sdk?func=closeDown");
                            if (dUtility != null)
                            {
                                dUtility.Method = "GET";
                                dUtility.Timeout = 5000;
                                using (dUtility?.GetResponse()) { }
                            }
                        }
                        catch (Exception ex)
                        {
                            _ = ex.ToFullExceptionString();
                        }
                        finally
                        {
                            // This runs in finally, so the port is marked available even when the
                            // closeDown request fails.
                            App.MarkPortAsAvailable((ushort)Port);
                        }
                    }
                    _isDisposed = true;
                }
            }
            finally
            {
                // The base class gets its Dispose call whatever happens above.
                base.Dispose(disposing);
            }
        }

        #endregion BaseViewModel Overrides
    }
}
