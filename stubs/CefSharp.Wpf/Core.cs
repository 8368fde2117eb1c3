// Stand-in for CefSharp (CefSharp.Core / CefSharp.Common), which no registry here serves. Plain: no Chromium
// runs, scripts do not execute, requests are never made; the types carry what callers read and write.
using System.Collections.Specialized;
using System.IO;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;

namespace CefSharp
{
    public enum CefReturnValue { Cancel = 0, Continue = 1, ContinueAsync = 2 }
    public enum CefErrorCode { None = 0, Failed = -2, Aborted = -3, CertAuthorityInvalid = -202 }
    public enum UrlRequestStatus { Unknown = 0, Success, IoPending, Canceled, Failed }
    public enum WindowOpenDisposition { Unknown, CurrentTab, SingletonTab, NewForegroundTab, NewBackgroundTab, NewPopup, NewWindow }
    public enum CefPdfPrintMarginType { Default = 0, None, Custom }
    public enum LogSeverity { Default = 0, Verbose, Info, Warning, Error, Fatal, Disable = 99 }

    [Flags]
    public enum TransitionType : uint
    {
        LinkClicked = 0, Explicit = 1, AutoSubFrame = 3, ManualSubFrame = 4, FormSubmit = 7, Reload = 8,
        ForwardBackFlag = 0x01000000, DirectLoadFlag = 0x02000000,
    }

    public enum ResourceType
    {
        MainFrame = 0, SubFrame, Stylesheet, Script, Image, FontResource, SubResource, Object, Media, Worker,
        SharedWorker, Prefetch, Favicon, Xhr, Ping, ServiceWorker, CspReport, PluginResource,
    }

    public interface IFrame : IDisposable
    {
        bool IsValid { get; }
        bool IsMain { get; }
        string Url { get; }
        string Name { get; }
        void ExecuteJavaScriptAsync(string code, string scriptUrl = "about:blank", int startLine = 1);
        Task<JavascriptResponse> EvaluateScriptAsync(string script, string scriptUrl = "about:blank", int startLine = 1, TimeSpan? timeout = null, bool useImmediatelyInvokedFuncExpression = false);
    }

    public interface IBrowser : IDisposable
    {
        bool IsDisposed { get; }
        IFrame MainFrame { get; }
        IFrame FocusedFrame { get; }
        bool IsLoading { get; }
        bool HasDocument { get; }
        void CloseBrowser(bool forceClose);
    }

    public interface IRequest
    {
        string Url { get; set; }
        string Method { get; set; }
        string ReferrerUrl { get; }
        ResourceType ResourceType { get; }
        TransitionType TransitionType { get; }
        NameValueCollection Headers { get; set; }
        bool IsDisposed { get; }
    }

    public interface IResponse
    {
        int StatusCode { get; set; }
        string StatusText { get; set; }
        string MimeType { get; set; }
        NameValueCollection Headers { get; set; }
    }

    public interface ICallback : IDisposable
    {
        bool IsDisposed { get; }
        void Continue();
        void Cancel();
    }

    public interface IRequestCallback : IDisposable
    {
        bool IsDisposed { get; }
        void Continue(bool allow);
        void Cancel();
    }

    public interface IAuthCallback : IDisposable
    {
        bool IsDisposed { get; }
        void Continue(string username, string password);
        void Cancel();
    }

    public interface ISelectClientCertificateCallback : IDisposable
    {
        bool IsDisposed { get; }
        void Select(X509Certificate2 cert);
    }

    public interface ISslInfo { }
    public interface IResponseFilter : IDisposable { }
    public interface ICookieAccessFilter { }
    public interface ILifeSpanHandler { }
    public interface IBrowserProcessHandler : IDisposable { }

    public interface IResourceHandler : IDisposable { }

    public interface IResourceRequestHandler : IDisposable
    {
        IResourceHandler GetResourceHandler(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request);
    }

    public interface IResourceRequestHandlerFactory
    {
        bool HasHandlers { get; }
        IResourceRequestHandler GetResourceRequestHandler(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request,
            bool isNavigation, bool isDownload, string requestInitiator, ref bool disableDefaultHandling);
    }

    /// <summary>The older factory form: one resource handler per request.</summary>
    public interface IResourceHandlerFactory
    {
        bool HasHandlers { get; }
        IResourceHandler GetResourceHandler(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request);
    }

    public interface IRequestHandler
    {
        bool OnBeforeBrowse(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, bool userGesture, bool isRedirect);
        IResourceRequestHandler GetResourceRequestHandler(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request,
            bool isNavigation, bool isDownload, string requestInitiator, ref bool disableDefaultHandling);
    }

    /// <summary>Serves a response from a stream; the stand-in never receives a request from a browser.</summary>
    public class ResourceHandler : IResourceHandler
    {
        public const string DefaultMimeType = "text/html";

        public ResourceHandler(string mimeType = DefaultMimeType, Stream stream = null, bool autoDisposeStream = false, string charset = null)
        {
            MimeType = mimeType;
            Stream = stream;
            AutoDisposeStream = autoDisposeStream;
            Charset = charset;
            StatusCode = 200;
            StatusText = "OK";
            Headers = new NameValueCollection();
        }

        public string MimeType { get; set; }
        public Stream Stream { get; set; }
        public bool AutoDisposeStream { get; set; }
        public string Charset { get; set; }
        public int StatusCode { get; set; }
        public string StatusText { get; set; }
        public long? ResponseLength { get; set; }
        public NameValueCollection Headers { get; private set; }

        public virtual CefReturnValue ProcessRequestAsync(IRequest request, ICallback callback) => CefReturnValue.Continue;

        public static ResourceHandler FromStream(Stream stream, string mimeType = DefaultMimeType, bool autoDisposeStream = false, string charset = null)
            => new ResourceHandler(mimeType, stream, autoDisposeStream, charset);

        public static ResourceHandler FromString(string text, string mimeType = DefaultMimeType)
            => new ResourceHandler(mimeType, new MemoryStream(System.Text.Encoding.UTF8.GetBytes(text ?? "")), true);

        public virtual void Dispose()
        {
            if (AutoDisposeStream) Stream?.Dispose();
            Stream = null;
        }
    }

    public class JavascriptResponse
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public object Result { get; set; }
    }

    public interface IJavascriptCallback : IDisposable
    {
        long Id { get; }
        bool CanExecute { get; }
        bool IsDisposed { get; }
        Task<JavascriptResponse> ExecuteAsync(params object[] parms);
    }

    public class JavascriptBindingSettings
    {
        public bool LegacyBindingEnabled { get; set; }
    }

    public class BindingOptions
    {
        public static BindingOptions DefaultBinder => new BindingOptions();
    }

    public interface IJavascriptObjectRepository
    {
        JavascriptBindingSettings Settings { get; }
        CefSharp.JavascriptBinding.IJavascriptNameConverter NameConverter { get; set; }
        void Register(string name, object objectToBind, BindingOptions options = null);
        bool IsBound(string name);
        bool UnRegister(string name);
    }

    /// <summary>Keeps the objects a page would see; no page runs here.</summary>
    public class JavascriptObjectRepository : IJavascriptObjectRepository
    {
        private readonly Dictionary<string, object> _objects = new Dictionary<string, object>();
        public JavascriptBindingSettings Settings { get; } = new JavascriptBindingSettings();
        public CefSharp.JavascriptBinding.IJavascriptNameConverter NameConverter { get; set; }
        public void Register(string name, object objectToBind, BindingOptions options = null) => _objects[name] = objectToBind;
        public bool IsBound(string name) => _objects.ContainsKey(name);
        public bool UnRegister(string name) => _objects.Remove(name);
    }

    public class Cookie
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public string Domain { get; set; }
        public string Path { get; set; }
        public bool Secure { get; set; }
        public bool HttpOnly { get; set; }
        public DateTime? Expires { get; set; }
        public DateTime Creation { get; set; }
        public DateTime LastAccess { get; set; }
    }

    public interface ICookieManager : IDisposable
    {
        bool IsDisposed { get; }
        bool SetCookie(string url, Cookie cookie);
        Task<bool> SetCookieAsync(string url, Cookie cookie);
        bool DeleteCookies(string url = null, string name = null);
        Task<List<Cookie>> VisitAllCookiesAsync();
        Task<List<Cookie>> VisitUrlCookiesAsync(string url, bool includeHttpOnly);
    }

    /// <summary>An in-memory cookie store, keyed by URL host and cookie name.</summary>
    public class CookieManager : ICookieManager
    {
        private readonly List<(string Host, Cookie Cookie)> _cookies = new List<(string, Cookie)>();
        private static string HostOf(string url) => Uri.TryCreate(url ?? "", UriKind.Absolute, out var u) ? u.Authority : url ?? "";

        public bool IsDisposed { get; private set; }

        public bool SetCookie(string url, Cookie cookie)
        {
            lock (_cookies)
            {
                _cookies.RemoveAll(c => c.Host == HostOf(url) && c.Cookie.Name == cookie.Name);
                _cookies.Add((HostOf(url), cookie));
            }
            return true;
        }

        public Task<bool> SetCookieAsync(string url, Cookie cookie) => Task.FromResult(SetCookie(url, cookie));

        /// <summary>
        /// A null url clears every host, and a null or empty name clears every name on the matched
        /// host. So DeleteCookies() with no arguments empties the store and still returns true.
        /// </summary>
        public bool DeleteCookies(string url = null, string name = null)
        {
            lock (_cookies)
                _cookies.RemoveAll(c => (url == null || c.Host == HostOf(url)) && (string.IsNullOrEmpty(name) || c.Cookie.Name == name));
            return true;
        }

        public Task<List<Cookie>> VisitAllCookiesAsync()
        {
            lock (_cookies) return Task.FromResult(_cookies.Select(c => c.Cookie).ToList());
        }

        public Task<List<Cookie>> VisitUrlCookiesAsync(string url, bool includeHttpOnly)
        {
            lock (_cookies)
                return Task.FromResult(_cookies.Where(c => c.Host == HostOf(url) && (includeHttpOnly || !c.Cookie.HttpOnly)).Select(c => c.Cookie).ToList());
        }

        public void Dispose() => IsDisposed = true;
    }

    public class LoadingStateChangedEventArgs : EventArgs
    {
        public LoadingStateChangedEventArgs(IBrowser browser, bool canGoBack, bool canGoForward, bool isLoading)
        {
            Browser = browser; CanGoBack = canGoBack; CanGoForward = canGoForward; IsLoading = isLoading;
        }
        public IBrowser Browser { get; }
        public bool CanGoBack { get; }
        public bool CanGoForward { get; }
        public bool IsLoading { get; }
    }

    public class FrameLoadEndEventArgs : EventArgs
    {
        public FrameLoadEndEventArgs(IBrowser browser, IFrame frame, int httpStatusCode)
        {
            Browser = browser; Frame = frame; HttpStatusCode = httpStatusCode; Url = frame?.Url;
        }
        public IBrowser Browser { get; }
        public IFrame Frame { get; }
        public string Url { get; }
        public int HttpStatusCode { get; }
    }

    public class ConsoleMessageEventArgs : EventArgs
    {
        public ConsoleMessageEventArgs(IBrowser browser, LogSeverity level, string message, string source, int line)
        {
            Browser = browser; Level = level; Message = message; Source = source; Line = line;
        }
        public IBrowser Browser { get; }
        public LogSeverity Level { get; }
        public string Message { get; }
        public string Source { get; }
        public int Line { get; }
    }

    public class LoadUrlAsyncResponse
    {
        public LoadUrlAsyncResponse(CefErrorCode errorCode, int httpStatusCode) { ErrorCode = errorCode; HttpStatusCode = httpStatusCode; }
        public CefErrorCode ErrorCode { get; }
        public int HttpStatusCode { get; }
        public bool Success => ErrorCode == CefErrorCode.None;
    }

    public class PdfPrintSettings
    {
        public CefPdfPrintMarginType MarginType { get; set; }
        public bool Landscape { get; set; }
        public bool PrintBackground { get; set; }
        public double Scale { get; set; } = 1.0;
    }

    public interface IWebBrowser : IDisposable
    {
        string Address { get; }
        bool IsBrowserInitialized { get; }
        bool IsLoading { get; }
        bool IsDisposed { get; }
        bool CanExecuteJavascriptInMainFrame { get; }
        IJavascriptObjectRepository JavascriptObjectRepository { get; }
        IRequestHandler RequestHandler { get; set; }
        ILifeSpanHandler LifeSpanHandler { get; set; }
        IResourceRequestHandlerFactory ResourceRequestHandlerFactory { get; set; }
        event EventHandler<LoadingStateChangedEventArgs> LoadingStateChanged;
        event EventHandler<FrameLoadEndEventArgs> FrameLoadEnd;
        event EventHandler<ConsoleMessageEventArgs> ConsoleMessage;
        IBrowser GetBrowser();
        void Load(string url);
        Task<LoadUrlAsyncResponse> LoadUrlAsync(string url);
    }

    public class CommandLineArgDictionary : Dictionary<string, string>
    {
        public void Add(string key) => Add(key, string.Empty);
    }

    public class CefSettingsBase
    {
        public string CachePath { get; set; }
        public string RootCachePath { get; set; }
        public string BrowserSubprocessPath { get; set; }
        public string Locale { get; set; }
        public string LogFile { get; set; }
        public LogSeverity LogSeverity { get; set; }
        public bool MultiThreadedMessageLoop { get; set; } = true;
        public int RemoteDebuggingPort { get; set; }
        public string UserAgent { get; set; }
        public bool PersistSessionCookies { get; set; }
        public CommandLineArgDictionary CefCommandLineArgs { get; } = new CommandLineArgDictionary();
    }

    public class CefSettings : CefSettingsBase { }

    public static class CefSharpSettings
    {
        public static bool ConcurrentTaskExecution { get; set; }
        public static bool ShutdownOnExit { get; set; } = true;
    }

    /// <summary>The global calls. Initialize succeeds without starting any browser process.</summary>
    public static class Cef
    {
        private static readonly ICookieManager _cookieManager = new CookieManager();

        public static bool IsInitialized { get; private set; }
        public static bool IsShutdown { get; private set; }
        /// <summary>
        /// These are fixed placeholder strings in this stub, whereas CefSharp reports the versions
        /// of the Chromium, CEF and CefSharp builds it actually loaded.
        /// </summary>
        public static string ChromiumVersion => "0.0.0.0";
        public static string CefVersion => "0.0.0";
        public static string CefSharpVersion => "0.0.0";

        /// <summary>
        /// This stub only sets the two flags and returns true. It starts no browser subprocess and
        /// ignores the settings, the dependency check and the process handler. CefSharp allows one
        /// Initialize per process and throws on a second call or on a call after Shutdown, but here
        /// both succeed again.
        /// </summary>
        public static bool Initialize(CefSettingsBase settings, bool performDependencyCheck = true, IBrowserProcessHandler browserProcessHandler = null)
        {
            IsInitialized = true;
            IsShutdown = false;
            return true;
        }

        /// <summary>
        /// The body is empty in this stub, whereas CefSharp performs one pass of CEF's message loop
        /// work on the calling thread.
        /// </summary>
        public static void DoMessageLoopWork() { }

        /// <summary>
        /// This stub only flips the flags, whereas CefSharp's Shutdown also closes the remaining
        /// browsers and shuts CEF down.
        /// </summary>
        public static void Shutdown()
        {
            IsInitialized = false;
            IsShutdown = true;
        }

        public static ICookieManager GetGlobalCookieManager() => _cookieManager;

        /// <summary>
        /// This stub knows only the short table below and gives application/octet-stream for any
        /// other extension, whereas CEF consults its own, much larger, extension-to-MIME mapping.
        /// </summary>
        public static string GetMimeType(string extension)
        {
            switch ((extension ?? "").TrimStart('.').ToLowerInvariant())
            {
                case "html": case "htm": return "text/html";
                case "js": return "text/javascript";
                case "css": return "text/css";
                case "json": return "application/json";
                case "png": return "image/png";
                case "jpg": case "jpeg": return "image/jpeg";
                case "gif": return "image/gif";
                case "svg": return "image/svg+xml";
                case "wav": return "audio/wav";
                case "ogg": return "audio/ogg";
                default: return "application/octet-stream";
            }
        }
    }

    /// <summary>The extension calls; with no page loaded a script does not run and evaluation reports failure.</summary>
    public static class WebBrowserExtensions
    {
        /// <summary>
        /// A new failed response is built per call, carrying the fixed message, because no page
        /// exists to evaluate against.
        /// </summary>
        private static JavascriptResponse NotRun => new JavascriptResponse { Success = false, Message = "No browser is running." };

        /// <summary>
        /// Both IWebBrowser overloads do nothing in this stub, whereas CefSharp sends the script,
        /// or a call built from the method name and arguments, to the main frame.
        /// </summary>
        public static void ExecuteScriptAsync(this IWebBrowser browser, string script) { }
        public static void ExecuteScriptAsync(this IWebBrowser browser, string methodName, params object[] args) { }
        /// <summary>
        /// This stub always completes at once with a failed response and runs nothing, ignoring the
        /// timeout and the function-wrapping flag. CefSharp evaluates the script in the main frame
        /// and returns its result.
        /// </summary>
        public static Task<JavascriptResponse> EvaluateScriptAsync(this IWebBrowser browser, string script, TimeSpan? timeout = null, bool useImmediatelyInvokedFuncExpression = false)
            => Task.FromResult(NotRun);
        public static void ExecuteScriptAsync(this IFrame frame, string script) => frame?.ExecuteJavaScriptAsync(script);
        /// <summary>
        /// Reload, LoadHtml and the DevTools calls are no-ops in this stub, whereas CefSharp
        /// reloads the page, loads the given HTML and opens or closes the developer tools window.
        /// </summary>
        public static void Reload(this IWebBrowser browser, bool ignoreCache = false) { }
        public static void LoadHtml(this IWebBrowser browser, string html, bool base64Encode = false) { }
        public static void ShowDevTools(this IBrowser browser) { }
        public static void ShowDevTools(this IWebBrowser browser) { }
        public static void CloseDevTools(this IWebBrowser browser) { }
        /// <summary>
        /// This stub completes with false and writes no file, whereas CefSharp prints the current
        /// page to a PDF at the path and reports whether that succeeded.
        /// </summary>
        public static Task<bool> PrintToPdfAsync(this IWebBrowser browser, string path, PdfPrintSettings settings = null) => Task.FromResult(false);
        public static void RegisterJsObject(this IWebBrowser browser, string name, object objectToBind, BindingOptions options = null)
            => browser.JavascriptObjectRepository?.Register(name, objectToBind, options);
    }
}

namespace CefSharp.JavascriptBinding
{
    public interface IJavascriptNameConverter
    {
        string ConvertToJavascript(MemberInfo memberInfo);
        string ConvertReturnedObjectPropertyAndFieldToNameJavascript(MemberInfo memberInfo);
    }

    /// <summary>Lower-cases the first letter, as CefSharp's legacy binder does.</summary>
    public class LegacyCamelCaseJavascriptNameConverter : IJavascriptNameConverter
    {
        private static string Camel(string name) => string.IsNullOrEmpty(name) ? name : char.ToLowerInvariant(name[0]) + name.Substring(1);
        public virtual string ConvertToJavascript(MemberInfo memberInfo) => Camel(memberInfo.Name);
        public virtual string ConvertReturnedObjectPropertyAndFieldToNameJavascript(MemberInfo memberInfo) => Camel(memberInfo.Name);
    }
}

namespace CefSharp.Handler
{
    public class RequestHandler : IRequestHandler
    {
        bool IRequestHandler.OnBeforeBrowse(IWebBrowser w, IBrowser b, IFrame f, IRequest r, bool userGesture, bool isRedirect)
            => OnBeforeBrowse(w, b, f, r, userGesture, isRedirect);
        IResourceRequestHandler IRequestHandler.GetResourceRequestHandler(IWebBrowser w, IBrowser b, IFrame f, IRequest r, bool isNavigation,
            bool isDownload, string requestInitiator, ref bool disableDefaultHandling)
            => GetResourceRequestHandler(w, b, f, r, isNavigation, isDownload, requestInitiator, ref disableDefaultHandling);

        protected virtual bool OnBeforeBrowse(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, bool userGesture, bool isRedirect) => false;
        protected virtual bool OnOpenUrlFromTab(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, string targetUrl,
            WindowOpenDisposition targetDisposition, bool userGesture) => false;
        protected virtual IResourceRequestHandler GetResourceRequestHandler(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame,
            IRequest request, bool isNavigation, bool isDownload, string requestInitiator, ref bool disableDefaultHandling) => null;
        protected virtual bool GetAuthCredentials(IWebBrowser chromiumWebBrowser, IBrowser browser, string originUrl, bool isProxy, string host,
            int port, string realm, string scheme, IAuthCallback callback) => false;
        protected virtual bool OnCertificateError(IWebBrowser chromiumWebBrowser, IBrowser browser, CefErrorCode errorCode, string requestUrl,
            ISslInfo sslInfo, IRequestCallback callback) => false;
        protected virtual bool OnSelectClientCertificate(IWebBrowser chromiumWebBrowser, IBrowser browser, bool isProxy, string host, int port,
            X509Certificate2Collection certificates, ISelectClientCertificateCallback callback) => false;
        protected virtual void OnRenderViewReady(IWebBrowser chromiumWebBrowser, IBrowser browser) { }
        protected virtual void OnDocumentAvailableInMainFrame(IWebBrowser chromiumWebBrowser, IBrowser browser) { }
    }

    public class ResourceRequestHandler : IResourceRequestHandler
    {
        IResourceHandler IResourceRequestHandler.GetResourceHandler(IWebBrowser w, IBrowser b, IFrame f, IRequest r) => GetResourceHandler(w, b, f, r);
        void IDisposable.Dispose() => Dispose();

        protected virtual ICookieAccessFilter GetCookieAccessFilter(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request) => null;
        protected virtual IResourceHandler GetResourceHandler(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request) => null;
        protected virtual IResponseFilter GetResourceResponseFilter(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, IResponse response) => null;
        protected virtual CefReturnValue OnBeforeResourceLoad(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, IRequestCallback callback) => CefReturnValue.Continue;
        protected virtual bool OnProtocolExecution(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request) => false;
        protected virtual void OnResourceLoadComplete(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, IResponse response,
            UrlRequestStatus status, long receivedContentLength) { }
        protected virtual void OnResourceRedirect(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, IResponse response, ref string newUrl) { }
        protected virtual bool OnResourceResponse(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, IResponse response) => false;
        protected virtual void Dispose() { }
    }

    public class ResourceRequestHandlerFactory : IResourceRequestHandlerFactory
    {
        public virtual bool HasHandlers => true;
        IResourceRequestHandler IResourceRequestHandlerFactory.GetResourceRequestHandler(IWebBrowser w, IBrowser b, IFrame f, IRequest r,
            bool isNavigation, bool isDownload, string requestInitiator, ref bool disableDefaultHandling)
            => GetResourceRequestHandler(w, b, f, r, isNavigation, isDownload, requestInitiator, ref disableDefaultHandling);
        protected virtual IResourceRequestHandler GetResourceRequestHandler(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame,
            IRequest request, bool isNavigation, bool isDownload, string requestInitiator, ref bool disableDefaultHandling) => null;
    }

    public class LifeSpanHandler : ILifeSpanHandler { }
}
