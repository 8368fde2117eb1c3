/*
 * Chooses, for each browser resource request, whether to serve it from local resource files or to
 * let CefSharp load it normally. The scheme, host and port prefix of the request URL is the key
 * into the remote resource cache. A request is local when its frame or request URL mentions
 * "maximus" or "helpmanager", when it targets localhost, or when the environment forces local
 * loading. Otherwise, if the cache knows a version for that prefix, the cache is prepared and the
 * request turns local once a resource path exists. Any failure is logged and the default handler
 * is used.
 */
using CefSharp;
using CefSharp.Handler;
using BrireTo.SelmeVex.G4.Interface;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDConnectionStd.Interface;
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

using IOPath = System.IO.Path;

namespace BrireTo.SelmeVex.G4.Utilities {
    public class LocalResourceRequestHandler : ResourceRequestHandler {
        private IRemoteResourceCache _remoteResourceCache;
        private readonly ILogFile _log;
        private string _resourceRoot;
        private Localizer _localizer;
        private readonly ILogProvider _logProvider;
        private readonly ILdEnvironment _ldEnvironment;
        private Regex _urlParts = new Regex(@"^[^:]*[:]//[^/:]*([:]\d+)?");

        public LocalResourceRequestHandler(IRemoteResourceCache resourceCache, Localizer localizer, IPathProvider pathProvider, ILogProvider logProvider, ILdEnvironment ldEnvironment) {
            _resourceRoot = pathProvider.HldResource("");
            _localizer = localizer;
            _logProvider = logProvider;
            _ldEnvironment = ldEnvironment;
            _remoteResourceCache = resourceCache;
            _log = _logProvider.GetLog(LogType.ResourceFile);
            _remoteResourceCache.SetRemoteVersion(SlmConstants.IPv4Localhost); //Initialize to use console locally
        }

        protected override ICookieAccessFilter GetCookieAccessFilter(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request) => base.GetCookieAccessFilter(chromiumWebBrowser, browser, frame, request);

        protected override IResourceHandler GetResourceHandler(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request) {
            IResourceHandler resourceHandler = null;

            try {
                _log.Write(LogLevel.Debug, () => "Start of GetResourceHandler " + request.Url);
                // A null URL becomes empty, so the regex fails and the request falls through to
                // the base handler.
                string requestString = request?.Url ?? string.Empty;
                var matches = _urlParts.Match(requestString);
                // Group 0 is the whole match, which is the cache key used below.
                if (matches.Success && matches.Groups.Count > 0 && !string.IsNullOrEmpty(matches.Groups[0].Value)) {
                    string version = null;
                    bool isLocalResource = false;
                    var uri = new Uri(requestString);
                    // The MIME type comes only from the path's file extension, for example ".js",
                    // and is passed to the local handler.
                    string mimeType = Cef.GetMimeType(IOPath.GetExtension(uri.AbsolutePath));
                    _log.Write(LogLevel.Debug, () => "Pattern matched.");
                    string pattern = matches.Groups[0].Value;
                    // An invalid frame contributes an empty URL, so only the request URL is
                    // checked.
                    string frameUrl = frame.IsValid ? frame.Url : string.Empty;
                    // Both URLs are lowercased, so the substring checks ignore case.
                    isLocalResource = new string[] { frameUrl.ToLower(), requestString.ToLower() }
                                      .Select(u => u.Contains("maximus") || u.Contains("helpmanager")).Any(v => v) || uri.Host == SlmConstants.IPv4Localhost || _ldEnvironment.LoadLocal;
                    var hasKnownDeviceVersion = _remoteResourceCache.TryGetRemoteVersion(pattern, out var meterType, out version);
                    // Requests already judged local use the cache's current resource path, wrapped
                    // as a finished task.
                    var pathTask = Task.FromResult(_remoteResourceCache.ResourcePath);
                    if (!isLocalResource && hasKnownDeviceVersion) {
                        _log.Write(LogLevel.Debug, () => "Not maximus but might still be possible to load locally.");
                        pathTask = _remoteResourceCache.PrepResourceCacheIfNeeded(pattern, meterType, version);
                        // Blocks until cache preparation finishes; a non-empty path means cached
                        // files exist for that version. The same task goes to the handler.
                        if (!string.IsNullOrEmpty(AsyncHelper.RunSync(() => pathTask))) {
                            _log.Write(LogLevel.Debug, () => $"We have a cache of resource files for the target version {version} so we will load locally from that.");
                            isLocalResource = true;
                        }
                    }
                    if (isLocalResource) {
                        resourceHandler = new LocalResourceHandler(_localizer, pathTask, _logProvider, mimeType);
                    };
                }
            }
            catch (Exception ex) {
                // The returned string is discarded; the exception itself is what gets logged.
                ex.ToFullExceptionString();
                _log.Error(ex);
            }
            finally {
                // Runs on every path, including exceptions, so a request with no local handler
                // always gets the base handler.
                resourceHandler ??= base.GetResourceHandler(chromiumWebBrowser, browser, frame, request);
            }
            return resourceHandler;
        }

        /// <summary>
        /// The remaining overrides pass straight through to the base class without changing
        /// behaviour.
        /// </summary>
        protected override IResponseFilter GetResourceResponseFilter(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, IResponse response) => base.GetResourceResponseFilter(chromiumWebBrowser, browser, frame, request, response);

        protected override CefReturnValue OnBeforeResourceLoad(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, IRequestCallback callback) {
            return base.OnBeforeResourceLoad(chromiumWebBrowser, browser, frame, request, callback);
        }

        protected override bool OnProtocolExecution(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request) => base.OnProtocolExecution(chromiumWebBrowser, browser, frame, request);

        protected override void OnResourceLoadComplete(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, IResponse response, UrlRequestStatus status, long receivedContentLength) {
            base.OnResourceLoadComplete(chromiumWebBrowser, browser, frame, request, response, status, receivedContentLength);
        }

        protected override void OnResourceRedirect(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, IResponse response, ref string newUrl)
            => base.OnResourceRedirect(chromiumWebBrowser, browser, frame, request, response, ref newUrl);

        protected override bool OnResourceResponse(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, IResponse response) => base.OnResourceResponse(chromiumWebBrowser, browser, frame, request, response);

        protected override void Dispose() => base.Dispose();
    }
}
