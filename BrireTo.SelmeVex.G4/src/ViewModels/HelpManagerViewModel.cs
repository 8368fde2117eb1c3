/*
 * Supplies the help tab. At construction it builds the address of the language-specific help page
 * and publishes it through BrowserAddress. The view hands back its CefSharp browser through
 * HelpManagerBrowser, and each browser assigned there gets a FrameLoadEnd handler that moves
 * keyboard focus into the control once a frame finishes loading. Disposal queues closing and
 * disposing of that browser on the browser's own dispatcher and clears the stored reference.
 */
using CefSharp;
using CefSharp.Wpf;
using BrireTo.SelmeVex.G4.Utilities;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.MimeMex;
using Legacy = BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LDViewModelsStd.Interface;
using BrireTo.SDK.LDViewModelsStd.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Markup;

namespace BrireTo.SelmeVex.G4.ViewModels
{
    [System.Runtime.Versioning.SupportedOSPlatform("windows10.0.19041")]
    public class HelpManagerViewModel : BaseViewModel
    {
        #region Private Fields
        private IDevicePanelViewModel _devicePanelVM;
        /// <summary>
        /// IdentifyModelType checks this collection first, and only meters whose header is absent
        /// from it are looked up in the device panel's ViewModelDictionary.
        /// </summary>
        private ObservableCollection<ILegacyCompliant> _meterCollection;

        private readonly string DefaultHelpManagerUri = string.Empty;
        private string _browserAddress = string.Empty;

        private IWpfWebBrowser _helpManagerBrowser;

        private bool _isDisposed;

        #endregion Private Fields

        public List<Legacy.MeterType> listOfMeterTypes { get; set; } = new List<Legacy.MeterType>();

        #region Public Constructors

        public HelpManagerViewModel(ObservableCollection<ILegacyCompliant> collection, IDevicePanelViewModel devicePanelVM)
        {
            _devicePanelVM = devicePanelVM;
            _meterCollection = collection;
            // The page path depends on the current language: a language of "en" gives
            // "/en/Help/HelpManager.html", and BaseUrl from the base class is put in front of it
            // to form the full address.
            DefaultHelpManagerUri = $"/{BrireTo.SDK.MimeMex.Lang.Language}/Help/HelpManager.html";
            BrowserAddress = BaseUrl + DefaultHelpManagerUri;
            Header = SDK.MimeMex.Properties.Resources.GIDS_helpPanel;
            TabType = Core.TabType.Help;
        }

        #endregion Public Constructors

        #region Public Properties

        public string BrowserAddress
        {
            get => _browserAddress;
            set => SetProperty(ref _browserAddress, value);
        }

        public IWpfWebBrowser HelpManagerBrowser
        {
            get => _helpManagerBrowser;
            set
            {
                // SetProperty returns true only when a different instance is stored, so the
                // handler is attached once per newly assigned browser, and nothing is attached
                // when the view clears the property to null.
                if (SetProperty(ref _helpManagerBrowser, value) && _helpManagerBrowser != null)
                {
                    _helpManagerBrowser.FrameLoadEnd += (s, e) =>
                    {
                        // The sender must be the wrapper type and not yet disposed, because a load
                        // can finish while the tab is being torn down.
                        if (s is LDChromiumWebBrowser browser && !browser.IsDisposed)
                        {
                            // CefSharp raises FrameLoadEnd off the WPF UI thread, so Focus is
                            // posted through the control's Dispatcher rather than called directly.
                            browser.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                browser.Focus();
                            }));
                        }
                    };
                }
            }
        }

        private void OnFrameLoaded(object sender, FrameLoadEndEventArgs e)
        {
            if (sender is LDChromiumWebBrowser browser && !browser.IsDisposed)
            {
                browser.Dispatcher.BeginInvoke(new Action(() =>
                {
                    browser.Focus();
                }));
            }
        }
        #endregion Public Properties

        #region Identify Meters currently connected

        private List<Legacy.MeterType> GetListOfMeterTypes(DevicePanelViewModel dpvm)   // Not in use
        {
            var listOfMeterTypes = new List<Legacy.MeterType>();
            foreach (ITabViewModel directMeter in dpvm.TabHeaderList[0].Items)
            {
                var t = IdentifyModelType(directMeter);
                if (!listOfMeterTypes.Contains(t))
                {
                    listOfMeterTypes.Add(t);
                }
            }
            foreach (ITabViewModel net in dpvm.TabHeaderList[1].Items)
            {
                foreach (ITabViewModel directMeter in dpvm.TabHeaderList[0].Items)
                {
                    var t = IdentifyModelType(directMeter);
                    if (!listOfMeterTypes.Contains(t))
                    {
                        listOfMeterTypes.Add(t);
                    }
                }
            }
            return listOfMeterTypes;
        }


        /// <summary>
        /// Returns Unknown when the header text matches an entry in the legacy collection.
        /// Otherwise it takes the model type from the first device panel view model with the same
        /// header, and First throws if there is none.
        /// </summary>
        private Legacy.MeterType IdentifyModelType(ITabViewModel meter)
        {
            var meterType = Legacy.MeterType.Unknown;
            ILegacyCompliant? legacy = _meterCollection?.FirstOrDefault(x => x.Header.Equals(meter.HeaderText));
            if (legacy == null)
            {
                IMeterViewModel itemVM = _devicePanelVM.ViewModelDictionary.Values.First(x => x.HeaderText.Equals(meter.HeaderText));
                
                var type = itemVM.Model.MeterType;
                // Types are folded into shared families: FUSION_PLUS and FUSION_P report as SLM,
                // SLMPLUS reports as SLMA, and every other type passes through unchanged.
                if (type == Legacy.MeterType.FUSION_PLUS || type == Legacy.MeterType.FUSION_P)
                    type = Legacy.MeterType.SLM;
                else
                if (type == Legacy.MeterType.SLMPLUS)
                    type = Legacy.MeterType.SLMA;
                
                meterType = type;
            }
            return meterType;
        }
        #endregion Identify Meters currently connected

        #region Protected Methods

        /// <summary>
        /// Use this to dispose of unmanaged resources
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (!_isDisposed)
                {
                    if (disposing)
                    {
                        if (_helpManagerBrowser != null)
                        {
                            // CloseBrowser and Dispose are queued on the browser's dispatcher,
                            // while clearing the field runs straight away on the calling thread.
                            // The queued work uses a local copy of the browser.
                            var browser = _helpManagerBrowser;
                            _ = (browser?.Dispatcher?.InvokeAsync(() =>
                            {
                                // GetBrowser is called only once the underlying Chromium browser
                                // exists, and CloseBrowser(true) forces the close without waiting
                                // on page unload handlers.
                                if (browser.IsBrowserInitialized)
                                {
                                    browser.GetBrowser()?.CloseBrowser(true);
                                }
                                browser.Dispose();
                            }));
                            _helpManagerBrowser = null;
                        }
                    }
                    // The flag is set whether or not disposing is true, so a second call skips the
                    // browser cleanup.
                    _isDisposed = true;
                }
            }
            finally
            {
                // This runs in finally, so the base class still cleans up if queuing the browser
                // work throws.
                base.Dispose(disposing);
            }
        }

        #endregion Protected Methods

        #region BaseViewModel Overrides

        /// <summary>
        /// This property shares _isDisposed with Dispose, so setting it to true beforehand makes
        /// Dispose skip the browser cleanup.
        /// </summary>
        public override bool IsDisposed { get => _isDisposed; set => _isDisposed = value; }

        #endregion BaseViewModel Overrides

    }
}
