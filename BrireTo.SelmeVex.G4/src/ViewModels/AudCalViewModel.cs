using System;
using System.Runtime.Versioning;
using CefSharp;
using CefSharp.Wpf;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using BrireTo.SelmeVex.G4.Utilities;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDDialogServiceStd;
using BrireTo.SDK.MimeMex;
using LDChromiumWebBrowser = BrireTo.SelmeVex.G4.Utilities.LDChromiumWebBrowser;

namespace BrireTo.SelmeVex.G4.ViewModels;

/// <summary>
/// Provides view and connection logic for the AudCal WPF control
/// </summary>
[SupportedOSPlatform("windows10.0.19041")]
public class AudCalViewModel : BaseViewModel
{
    #region Private Fields

    /// <summary>
    /// The URI of the AudCal file which is bound to the EmbeddedBrowser
    /// </summary>
    private string _browserAddress = string.Empty;

    /// <summary>
    /// Default URI of the AudCal file if no Comm String is provided
    /// </summary>
    private static readonly string DefaultAudCalUri;

    /// <summary>
    /// The web browser reference
    /// </summary>
    private IWpfWebBrowser? _audCalBrowser;

    /// <summary>
    /// Indicates the object has been disposed and is no longer usable
    /// </summary>
    private bool _isDisposed;
    #endregion
    #region Public Properties

    /// <summary>
    /// The URI of the AudCal file which is bound to the EmbeddedBrowser
    /// </summary>
    public string BrowserAddress
    {
        get => _browserAddress;
        set => SetProperty(ref _browserAddress, value);
    }

    /// <summary>
    /// The web browser reference
    /// </summary>
    public IWpfWebBrowser? AudCalBrowser
    {
        get => _audCalBrowser;
        set
        {
            // A FrameLoadEnd handler is added only when a different, non-null browser is assigned,
            // so assigning the same instance again does not add a second handler.
            if (SetProperty(ref _audCalBrowser, value) && _audCalBrowser != null)
            {
                _audCalBrowser.FrameLoadEnd += (s, e) =>
                {
                    // The load event can arrive after the browser has been disposed, so focus is
                    // only requested on a live browser.
                    if (s is LDChromiumWebBrowser browser && !browser.IsDisposed)
                    {
                        // CefSharp raises FrameLoadEnd off the WPF UI thread, so the focus call is
                        // queued onto the browser's dispatcher.
                        browser.Dispatcher.BeginInvoke(() => browser.Focus());
                    }
                };
            }
        }
    }

    /// <summary>
    /// Handles frame loaded and switches focus
    /// </summary>
    private void OnFrameLoaded(object sender, CefSharp.FrameLoadEndEventArgs e)
    {
        if (sender is LDChromiumWebBrowser browser && !browser.IsDisposed)
        {
            browser.Dispatcher.BeginInvoke(() => browser.Focus());
        }
    }
    #endregion
    #region Public Methods

    /// <summary>
    /// Refresh the audcal page
    /// </summary>
    public void RefreshAudCal()
    {
        // Messages can arrive on any thread, so the reload is marshalled to the browser's
        // dispatcher. Nothing happens when no browser is attached.
        AudCalBrowser?.Dispatcher?.InvokeAsync(() =>
        {
            // The reload is skipped until the browser has been initialized. Passing true reloads
            // without using the cache.
            if (AudCalBrowser.IsBrowserInitialized)
                AudCalBrowser.Reload(true);
        });
    }
    #endregion
    #region Constructors

    /// <summary>
    /// Initializes the <see cref="AudCalViewModel"/> class
    /// </summary>
    static AudCalViewModel()
    {
        DefaultAudCalUri = string.Empty;
        // The page path depends on the current language, so with a language of "en" the default is
        // "/en/AUDit/Cochlea.html".
        DefaultAudCalUri = "/" + Lang.Language + "/AUDit/Cochlea.html";
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="AudCalViewModel"/> class
    /// </summary>
    public AudCalViewModel() :
        this(BrireTo.SDK.MimeMex.Properties.Resources.GIDS_audCalDataViewer, ConnectionType.Offline, DefaultAudCalUri, 0)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="AudCalViewModel"/> class
    /// </summary>
    /// <param name="header">The string to represent this control</param>
    /// <param name="connType">The <see cref="ConnectionType"/> for the viewmodel</param>
    /// <param name="connString">The formed connection string used for connection</param>
    /// <param name="usbID">The USB pipe ID (if serial)</param>
    public AudCalViewModel(string header, ConnectionType connType, 
        string? connString, int usbID) :
        base(header, connType, connString, usbID)
    {
        // A null connString concatenates as empty, so the address is then just BaseUrl.
        this.BrowserAddress = BaseUrl + connString;
        this.TabType = Core.TabType.AudCal;

        // The messenger keeps only a weak reference, so this registration alone does not keep the
        // view model alive.
        WeakReferenceMessenger.Default.Register<MessagePayload>(this, ProcessMessage);
    }

    private void ProcessMessage(object other, MessagePayload notificationMessage)
    {
        switch (notificationMessage.Notification)
        {
            // Both notifications mean the underlying data has changed, so each triggers the same
            // page reload.
            case "AuditImportComplete":
            case "AudCalSyncComplete":
                RefreshAudCal();
                break;
        }
    }
    #endregion
    #region IDisposable Support

    /// <summary>
    /// Indicates the object has been disposed and is no longer usable
    /// </summary>
    public override bool IsDisposed { get => _isDisposed;
        set { _isDisposed = value; } }

    /// <summary>
    /// This code added to correctly implement the disposable pattern.
    /// </summary>
    /// <param name="disposing">Indicates if it is safe to release other managed resources</param>
    protected override void Dispose(bool disposing)
    {
        try
        {
            // This guard makes repeated Dispose calls a no-op here, but the finally block still
            // calls base.Dispose every time.
            if (!_isDisposed)
            {
                if (disposing)
                {
                    if (AudCalBrowser != null)
                    {
                        AudCalBrowser?.Dispatcher?.InvokeAsync(() =>
                        {
                            // close the browser
                            if (AudCalBrowser?.IsBrowserInitialized == true)
                            {
                                AudCalBrowser?.GetBrowser()?.CloseBrowser(true);
                            }
                        });
                        AudCalBrowser.Dispose();
                        // The backing field is cleared directly, so no property-changed
                        // notification is raised while disposing.
                        _audCalBrowser = null;
                    }
                }

                // This is set whether or not disposing is true.
                _isDisposed = true;
            }
        }
        finally
        {
            base.Dispose(disposing);
        }
    }
    #endregion
}
