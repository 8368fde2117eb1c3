/*
 * Handles the embedded Chromium browser's request events for navigation, resource loading and
 * certificate errors. Back/forward navigations are always cancelled inside the browser, and their
 * http or https targets are handed to the shell to open externally. Resource requests go first to
 * the injected helper, and CefSharp's default handler is used only when the helper returns null. A
 * certificate error shows a Yes/No warning on a background task and later tells CEF whether to
 * continue. The other overrides only forward to the base class.
 */
using CefSharp;
using CefSharp.Handler;
using BrireTo.SelmeVex.G4.Dialogs;
using BrireTo.SDK.LDDialogServiceStd;
using BrireTo.SDK.MimeMex.Properties;
using System;
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Windows;

namespace BrireTo.SelmeVex.G4.Utilities
{
    [SupportedOSPlatform("windows10.0.19041")]
    public class BaseCefRequestHandler : RequestHandler
    {
        private Interface.IHandlerHelper _handlerHelper;

        /// <summary>
        /// Built once when the type initializes, from the static version properties that CefSharp
        /// reports.
        /// </summary>
        public static readonly string VersionNumberString =
            $"Chromium: {Cef.ChromiumVersion}, CEF: {Cef.CefVersion}, CefSharp: {Cef.CefSharpVersion}";

        public BaseCefRequestHandler(Interface.IHandlerHelper handlerHelper)
        {
            _handlerHelper = handlerHelper;
        }

        protected override bool OnBeforeBrowse(IWebBrowser chromiumWebBrowser, IBrowser? browser, IFrame? frame, IRequest? request,
            bool userGesture, bool isRedirect)
        {
            // TransitionType is a flags value, so HasFlag tests the forward/back bit whatever the
            // core transition type is.
            if (request != null && request.TransitionType.HasFlag(TransitionType.ForwardBackFlag))
            {
                if (Uri.TryCreate(request.Url, UriKind.Absolute, out var uri) &&
                    (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                {
                    // With UseShellExecute set to true, Windows opens the URL with its registered
                    // handler instead of treating it as a program to run.
                    Process.Start(new ProcessStartInfo { FileName = uri.AbsoluteUri, UseShellExecute = true });
                }

                // Returning true cancels the navigation in CEF, even when the URL was not http or
                // https and so was not opened anywhere (for example a file: URL).
                return true;
            }

            // False lets every other navigation go ahead normally.
            return false;
        }

        protected override bool OnOpenUrlFromTab(IWebBrowser chromiumWebBrowser, IBrowser? browser, IFrame? frame, string targetUrl,
            WindowOpenDisposition targetDisposition, bool userGesture)
        {
            return base.OnOpenUrlFromTab(chromiumWebBrowser, browser, frame, targetUrl, targetDisposition, userGesture);
        }

        protected override IResourceRequestHandler? GetResourceRequestHandler(IWebBrowser chromiumWebBrowser, IBrowser? browser,
            IFrame? frame, IRequest? request, bool isNavigation,
            bool isDownload, string? requestInitiator, ref bool disableDefaultHandling)
        {
            // The helper may change disableDefaultHandling through the ref argument, and it is not
            // given isNavigation.
            var newRequestHandler = _handlerHelper.GetResourceRequestHandler(chromiumWebBrowser, browser, frame, request, isDownload, requestInitiator,
                ref disableDefaultHandling);
            // A null result from the helper falls back to CefSharp's default resource handling.
            return newRequestHandler ?? base.GetResourceRequestHandler(chromiumWebBrowser, browser, frame, request, isNavigation, isDownload,
                    requestInitiator,
                    ref disableDefaultHandling);
        }

        protected override bool GetAuthCredentials(IWebBrowser chromiumWebBrowser, IBrowser? browser, string? originUrl, bool isProxy, string? host,
            int port, string? realm,
            string? scheme, IAuthCallback? callback)
        {
            return base.GetAuthCredentials(chromiumWebBrowser, browser, originUrl, isProxy, host, port, realm, scheme, callback);
        }

        protected override bool OnCertificateError(IWebBrowser chromiumWebBrowser, IBrowser? browser, CefErrorCode errorCode, string? requestUrl,
            ISslInfo? sslInfo,
            IRequestCallback? callback)
        {
            // The dialog runs on a thread-pool task so this override can return at once, and the
            // decision reaches CEF later through the callback.
            Task.Run(() =>
            {
                // Skips the prompt when the callback has already been disposed while the task
                // waited to run.
                if (!callback.IsDisposed)
                {
                    using (callback)
                    {
                        var result = MsgBox.Show(Resources.GIDS_SSL_CERT_NOT_VERIFIED, Resources.GIDS_WARNING_CERT_UNTRUSTED, MessageBoxButton.YesNo, MessageBoxImage.Warning);
                        if (result == MessageBoxResult.Yes)
                        {
                            // Continue(true) accepts the certificate and lets the load go on.
                            callback.Continue(true);
                            return;
                        }

                        var error = $@"<div style='background-color:aliceblue; text-align:center; font-size:160px'>{Resources.GIDS_SSL_CERT_ERROR}</div>";
                        // The warning page replaces the current content before the request is
                        // refused.
                        chromiumWebBrowser.LoadHtml(error, false);
                        callback.Continue(false);
                    }
                }
            });

            // Returning true tells CEF that the callback will be completed asynchronously;
            // returning false would cancel the request at once.
            return true;
        }

        protected override bool OnSelectClientCertificate(IWebBrowser chromiumWebBrowser, IBrowser browser, bool isProxy, string host, int port,
            X509Certificate2Collection certificates,
            ISelectClientCertificateCallback callback)
        {
            return base.OnSelectClientCertificate(chromiumWebBrowser, browser, isProxy, host, port, certificates, callback);
        }

        protected override void OnRenderViewReady(IWebBrowser chromiumWebBrowser, IBrowser browser)
        {
            base.OnRenderViewReady(chromiumWebBrowser, browser);
        }

        protected override void OnDocumentAvailableInMainFrame(IWebBrowser chromiumWebBrowser, IBrowser browser)
        {
            base.OnDocumentAvailableInMainFrame(chromiumWebBrowser, browser);
        }
    }
}
