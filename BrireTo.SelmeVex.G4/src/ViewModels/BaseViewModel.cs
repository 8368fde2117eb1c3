using System.Diagnostics;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using BrireTo.SelmeVex.G4.Core;
using VisibleState = BrireTo.SDK.LorvaDex.Core.VisibleState;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SelmeVex.G4.ViewModels
{
    /// <summary>
    /// Base of the main window's tab view models (meter, data file, calibration history, import,
    /// help): the tab header and tooltip, the file the tab shows and the records read from it, the
    /// connection kind, and the helper process a tab may have launched, which Dispose ends.
    /// </summary>
    /// <remarks>
    /// The audio export (<c>ExportAllAudio</c>) is in BaseViewModel.Export.cs, which waits on
    /// CommandLine.
    /// </remarks>
    public partial class BaseViewModel : ObservableObject, ILegacyCompliant
    {
        private string _header = string.Empty;
        private string _headerSuffix = string.Empty;
        private string? _toolTipText;
        private string _nickname = string.Empty;
        private bool _downloadingFile;
        private bool _cSharpVisible = true;
        private double _htmlButtonsPanelHeight;
        private bool _hvmGraphsVisible;
        private bool _activeTab;
        private bool _isDisposed;
        private bool _baseDisposed;
        private string? _baseUrl;

        /// <summary>A helper process (LDDaemon) the tab launched; ended when the tab is disposed.</summary>
        public Process? mHLDProcess;

        public BaseViewModel()
        {
        }

        public BaseViewModel(string header, ConnectionType connectionType, string hldArgs, int port = 0)
        {
            _header = header;
            ConnectionType = connectionType;
            HldArgs = hldArgs;
            Port = port;
        }

        public BaseViewModel(ILDConnection connection)
        {
            Connection = connection;
        }

        public ILDConnection? Connection { get; }
        public ConnectionType ConnectionType { get; set; }
        public string HldArgs { get; } = string.Empty;
        public int Port { get; set; }
        public TabType TabType { get; set; }
        /// <summary>Host of the connection the tab talks to.</summary>
        public string IpAddress { get; set; } = string.Empty;
        /// <summary>Unless a tab sets its own, the local setup manager's address its local pages are read from.</summary>
        public string BaseUrl
        {
            get => _baseUrl ??= $"http://{SDK.LorvaDex.Core.SlmConstants.IPv4Localhost}:{MainWindowViewModel.SetupManager.Port}";
            set => _baseUrl = value;
        }
        public VisibleState TabVisibility { get; set; }
        /// <summary>Whether the tab strip shows the tab's close button.</summary>
        public VisibleState CloseButtonVisibility { get; set; }
        /// <summary>A tab for a connection still being made; the tab strip hides its close button.</summary>
        public bool IsNewTab { get; set; }

        public string Header { get => _header; set => SetProperty(ref _header, value); }
        public string HeaderSuffix { get => _headerSuffix; set => SetProperty(ref _headerSuffix, value); }
        public string? ToolTipText { get => _toolTipText; set => SetProperty(ref _toolTipText, value); }
        public virtual string Nickname { get => _nickname; set => SetProperty(ref _nickname, value); }
        public virtual bool DownloadingFile { get => _downloadingFile; set => SetProperty(ref _downloadingFile, value); }
        public virtual bool CSharpVisible { get => _cSharpVisible; set => SetProperty(ref _cSharpVisible, value); }
        /// <summary>Height of the web page's button strip above the tab's native view; the views set it per record.</summary>
        public double HtmlButtonsPanelHeight { get => _htmlButtonsPanelHeight; set => SetProperty(ref _htmlButtonsPanelHeight, value); }
        public bool HvmGraphsVisible { get => _hvmGraphsVisible; set => SetProperty(ref _hvmGraphsVisible, value); }

        /// <summary>The data file the tab shows, and its copy in the temporary folder.</summary>
        public string? FileName { get; set; }
        public string? TmpFolderFileName { get; set; }

        public SlmRecord? SlmRec { get; set; }
        public HvmRecord? HvmRec { get; set; }
        public SpartanRecord? SpartanRec { get; set; }

        /// <summary>The sheet of the records the tab shows, made when the tab first shows them.</summary>
        public DrasaVex.DrasaVex? DrasaVex { get; set; }

        /// <summary>Whether this is the selected tab; becoming it calls ActiveTabChanged.</summary>
        public bool ActiveTab
        {
            get => _activeTab;
            set
            {
                if (SetProperty(ref _activeTab, value) && value)
                    ActiveTabChanged();
            }
        }

        /// <summary>While set, the status poll leaves this tab alone.</summary>
        public bool SuspendStatus { get; set; }

        /// <summary>Called when the tab becomes the selected one.</summary>
        public virtual void ActiveTabChanged()
        {
        }

        /// <summary>
        /// Expands the file name tokens the options dialog lists: $N file name (fileName, else the
        /// input file's), $F ldbin file name, $S serial number, $L meter location, $T sound record
        /// type, $E epoch time of the start, $Y $M $D $h $m $s the start's date and time. Values come
        /// from records[index]; without a record only $N and $F are filled. Characters a file name
        /// cannot hold become '_'.
        /// </summary>
        public static string ProcessTokenizedFileName(string outpath, IList<ILDRecord>? records, int index, string inputFile,
            string pattern, string soundRecordType = "", string location = "", string fileName = "")
        {
            var record = records != null && index >= 0 && index < records.Count ? records[index] : null;
            var name = string.IsNullOrEmpty(fileName) ? Path.GetFileNameWithoutExtension(inputFile) : fileName;
            var ldbinName = (record as SlmRecord)?.LdbinFileName;
            var start = BrireTo.SDK.LorvaDex.Core.SlmConstants.Epoch.AddSeconds(record?.StartTimeSeconds ?? 0);
            var tokens = new Dictionary<char, string>
            {
                ['N'] = name,
                ['F'] = Path.GetFileNameWithoutExtension(string.IsNullOrEmpty(ldbinName) ? inputFile : ldbinName),
                ['S'] = record?.SerialNumber ?? string.Empty,
                ['L'] = string.IsNullOrEmpty(record?.Location) ? location : record.Location,
                ['T'] = soundRecordType,
                ['E'] = (record?.StartTimeSeconds ?? 0).ToString(),
                ['Y'] = start.ToString("yyyy"),
                ['M'] = start.ToString("MM"),
                ['D'] = start.ToString("dd"),
                ['h'] = start.ToString("HH"),
                ['m'] = start.ToString("mm"),
                ['s'] = start.ToString("ss"),
            };
            var result = new System.Text.StringBuilder();
            for (int i = 0; i < pattern.Length; i++)
            {
                if (pattern[i] == '$' && i + 1 < pattern.Length && tokens.TryGetValue(pattern[i + 1], out var value))
                {
                    result.Append(value);
                    i++;
                }
                else
                {
                    result.Append(pattern[i]);
                }
            }
            foreach (var c in Path.GetInvalidFileNameChars())
                result.Replace(c, '_');
            return result.ToString();
        }

        public virtual bool IsDisposed { get => _isDisposed; set => _isDisposed = value; }

        protected virtual void Dispose(bool disposing)
        {
            // Its own flag: the tab classes set their IsDisposed before calling this last.
            if (_baseDisposed)
                return;
            _baseDisposed = true;
            if (disposing && mHLDProcess != null)
            {
                try
                {
                    if (!mHLDProcess.HasExited)
                        mHLDProcess.Kill();
                }
                catch (InvalidOperationException)
                {
                    // The process has already gone.
                }
                mHLDProcess.Dispose();
                mHLDProcess = null;
            }
            IsDisposed = true;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
