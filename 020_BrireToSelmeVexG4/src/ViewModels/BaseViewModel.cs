using System.Diagnostics;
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
    /// The audio export helpers (<c>ExportAllAudio</c>, <c>ProcessTokenizedFileName</c>) are still
    /// to be written.
    /// </remarks>
    public class BaseViewModel : ObservableObject, ILegacyCompliant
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
        /// <summary>Host of the connection the tab talks to, and the address its pages are read from.</summary>
        public string IpAddress { get; set; } = string.Empty;
        public string BaseUrl { get; set; } = string.Empty;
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
