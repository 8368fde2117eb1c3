/*
 * Intercepts Android WebView requests for URLs under the HybridWebView's AppOriginUri and serves
 * them locally; every other request goes to MauiWebViewClient. For an app URL it works out a
 * relative path and sends some prefixes, "op=" queries and audio files back to the base handler.
 * Otherwise it picks a content type and looks for a stream in three places in turn: the proxy
 * event handler, KnownStaticFileProvider, then a file under HybridAssetRoot. The file is opened
 * only after a check that it lies under the root. PlatformOpenAppPackageFile maps that path to an
 * Android asset or a file-system file. ws/wss requests and any exception give a null response, and
 * page-finished events are passed on to OnFinished.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.RegularExpressions;
using Android.Webkit;
using Microsoft.Maui.Platform;

namespace BrireTo.SelmeVex.HybridWebView
{
    /// <summary>
    /// The handler is kept so each request can reach its VirtualView, which is cast to
    /// HybridWebView.
    /// </summary>
    public class AndroidHybridWebViewClient(HybridWebViewHandler handler)
        : MauiWebViewClient(handler)
    {
        private readonly HybridWebViewHandler _handler = handler;
        private static readonly string CR = Environment.NewLine;
        
        public HttpClient client831c { get; set; }
        /// <summary>
        /// Invoked after the base page-finished handling, with the same view and url.
        /// </summary>
        public Action<WebView, string> OnFinished { get; set; }

        public override WebResourceResponse ShouldInterceptRequest(WebView view, IWebResourceRequest request)
        {
            try
            {
                // A null request or Url leaves url null; new Uri then throws, and the catch turns
                // that into a null response.
                var url = request?.Url?.ToString();
                // Collapses a doubled "Spartan/Spartan/" segment into one, compared ordinally.
                url = url?.Replace("Spartan/Spartan/", "Spartan/", StringComparison.Ordinal);
                
                var nrq_url = url;
                var audio_req = false;
                
                // The query string is stripped only for the origin test; a URL containing "sdk"
                // keeps it. url itself is never changed here and is used for the regex below.
                if (url?.Contains("sdk") == false)
                {
                    nrq_url = QueryStringHelper.RemovePossibleQueryString(url);
                }
                
                var uri = new Uri(nrq_url);
                
                // Special handling of web resources
                if ((_handler.VirtualView as HybridWebView).AppOriginUri.IsBaseOf(uri))
                {
                    var hybridWebView = (HybridWebView)_handler.VirtualView;
                    // With url equal to AppOriginUri the relative path is empty, so the main file
                    // is served as text/html. Otherwise the value is computed again below.
                    var relativePath = (_handler.VirtualView as HybridWebView).AppOriginUri.MakeRelativeUri(uri).ToString().Replace('/', '\\');
                    
                    Stream? fileStream = null;
                    var contentType = "application/json";
                    
                    if (string.IsNullOrEmpty(relativePath))
                    {
                        relativePath = hybridWebView.MainFile;
                        contentType = "text/html";
                    }
                    else
                    {
                        // Takes everything after the origin text from the unstripped url. For the
                        // origin followed by "js/app.js?v=2", the group is "js/app.js?v=2", query
                        // included.
                        relativePath = new Regex(@$".*{(_handler.VirtualView as HybridWebView).AppOriginUri}(.+)").Match(url).Groups[1].Value;
                        // These SDK and API prefixes, "op=" queries and .wav/.ogg files are always
                        // left to the base handler rather than served from here.
                        var known_resource = relativePath.StartsWith("sdk?") || relativePath.StartsWith("ldsdk/") || 
                                             relativePath.StartsWith("ld/") || relativePath.StartsWith("ldapi/") || 
                                             relativePath.Contains("op=");
                        
                        audio_req = relativePath.Contains(".wav", StringComparison.OrdinalIgnoreCase) ||
                                    relativePath.Contains(".ogg", StringComparison.OrdinalIgnoreCase);
                        
                        if (known_resource || audio_req)
                        {
                            return base.ShouldInterceptRequest(view, request);
                        }
                        
                        // The query is removed before taking the extension, so ".js?v=2" becomes
                        // ".js". Matching is case-sensitive, so ".PNG", ".svg" or ".json" all map
                        // to text/plain.
                        contentType = Path.GetExtension(QueryStringHelper.RemovePossibleQueryString(relativePath)) switch
                        {
                            ".htm" or ".html" => "text/html",
                            ".js" => "application/javascript",
                            ".css" => "text/css",
                            ".png" => "image/png",
                            ".gif" => "image/gif",
                            ".ttf" => "font/ttf",
                            _ => "text/plain",
                        };
                    }
                    
                    // For the "proxy" path the proxy event is raised, and this method blocks until
                    // the handler's task completes.
                    if (QueryStringHelper.RemovePossibleQueryString(relativePath) == "proxy")
                    {
                        var eventArgs = new HybridWebViewProxyEventArgs(url);
                        hybridWebView.OnProxyRequestMessage(eventArgs).Wait();
                        
                        // With no stream from the handler, lookup continues below using the
                        // content type chosen above; "proxy" has no extension, so that is
                        // text/plain.
                        if (eventArgs.ResponseStream != null)
                        {
                            contentType = eventArgs.ResponseContentType ?? "text/plain";
                            fileStream = eventArgs.ResponseStream;
                        }
                    }
                    
                    if (fileStream == null)
                    {
                        // Known static resources take precedence over files under the asset root.
                        fileStream = KnownStaticFileProvider.GetKnownResourceStream(relativePath);
                    }
                    
                    if (fileStream == null)
                    {
                        // Drops one leading separator, because Path.Combine returns a rooted
                        // second argument unchanged and would discard HybridAssetRoot.
                        if (relativePath != null && (relativePath[0] == '/' || relativePath[0] == '\\'))
                            relativePath = relativePath.Substring(1, relativePath.Length - 1);
                        
                        var fullFileName = Path.Combine(
                            ((HybridWebView)_handler.VirtualView).HybridAssetRoot, 
                            relativePath
                        );
                        
                        // Paths starting with "Resources/sdk" keep their query string; all others
                        // lose it before opening.
                        if (!fullFileName.StartsWith("Resources/sdk"))
                        {
                            fullFileName = QueryStringHelper.RemovePossibleQueryString(fullFileName);
                        }
                        
                        // Opens the file only when its fully resolved path stays under the asset
                        // root.
                        if (IsUnderAssetRoot(((HybridWebView)_handler.VirtualView).HybridAssetRoot, fullFileName))
                        {
                            fileStream = PlatformOpenAppPackageFile(fullFileName);
                        }
                    }
                    
                    // Nothing found in any source, so the base client decides the response.
                    if (fileStream == null)
                    {
                        return base.ShouldInterceptRequest(view, request);
                    }
                    
                    // Images get "application/octet-stream" as the encoding argument and other
                    // types get "UTF-8". Both are answered 200 OK with a Content-Type header.
                    if (contentType.StartsWith("image"))
                    {
                        return new WebResourceResponse(contentType, "application/octet-stream", 200, "OK", 
                            GetHeaders(contentType), fileStream);
                    }
                    
                    return new WebResourceResponse(contentType, "UTF-8", 200, "OK", 
                        GetHeaders(contentType), fileStream);
                }
                else if (uri.Scheme == "ws" || uri.Scheme == "wss")
                {
                    // A null response means the WebView performs the socket request itself.
                    return null;
                }
                
                return base.ShouldInterceptRequest(view, request);
            }
            catch (Exception ex)
            {
                // Any exception is logged with its message and stack trace. The null return lets
                // the WebView load the request normally.
                Console.WriteLine($"{DateTime.Now} AndroidHybridWebViewClient.cs; ShouldInterceptRequest(); " +
                    $"EXCEPTION:{Environment.NewLine}    " +
                    $">>>>> msg = {ex.Message}{Environment.NewLine}    " +
                    $">>>>> stk = {ex.StackTrace}");
                return null;
            }
        }

        /// <summary>
        /// Backslashes become "/" and GetFullPath resolves ".." segments, with an empty root
        /// meaning the current directory. The separator added to the base stops a sibling such as
        /// "wwwx/a" from matching the root "www". The comparison is ordinal, so it is
        /// case-sensitive.
        /// </summary>
        private static bool IsUnderAssetRoot(string root, string path)
        {
            var basePath = Path.GetFullPath(string.IsNullOrEmpty(root) ? "." : root.Replace('\\', '/'));
            basePath = Path.TrimEndingDirectorySeparator(basePath) + Path.DirectorySeparatorChar;
            var fullPath = Path.GetFullPath(path.Replace('\\', '/'));
            return fullPath.StartsWith(basePath, StringComparison.Ordinal);
        }

        /// <summary>
        /// After normalizing and remapping the path, a name still containing "Resources" is opened
        /// from Android assets; any other name is opened read-only from the file system.
        /// </summary>
        private Stream? PlatformOpenAppPackageFile(string filename)
        {
            filename = PathUtils.NormalizePath(filename);
            // Replaces every occurrence of "Resources", not only the leading one.
            filename = filename.Replace("Resources", "Resources/Raw/AppResources");
            // The view's TransformPath gets the last say on the name before it is opened.
            filename = ((HybridWebView)_handler.VirtualView).TransformPath(filename);

            try
            {
                Stream? returnStream = null;
                if (filename.Contains("Resources"))
                {
                    // A missing AssetManager yields a null stream, which the caller treats as not
                    // found.
                    returnStream = Android.App.Application.Context.Assets?.Open(filename);
                }
                else
                {
                    returnStream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read);
                }
                return returnStream;
            }
            catch (Java.IO.FileNotFoundException ex)
            {
                // A missing asset or an IO failure is logged and returns null. Other exceptions
                // propagate to ShouldInterceptRequest's catch.
                Console.WriteLine($"{DateTime.Now}  AndroidHybridWebViewClient.cs; PlatformOpenAppPackageFile(); EXCEPTION: FileNotFoundException; filename = {filename}");
                return null;
            }
            catch (IOException ex)
            {
                Console.WriteLine($"{DateTime.Now}  AndroidHybridWebViewClient.cs; PlatformOpenAppPackageFile(); EXCEPTION: IOException; filename = {filename}, message = {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// The base handling runs first, then the optional OnFinished delegate.
        /// </summary>
        public override void OnPageFinished(WebView view, string url)
        {
            base.OnPageFinished(view, url);
            
            if (OnFinished != null)
            {
                OnFinished(view, url);
            }
        }

        public override void OnReceivedError(
            WebView view, 
            [Android.Runtime.GeneratedEnum] ClientError errorCode, 
            string description, 
            string failingUrl)
        {
            // Only logs the error code and description; the base implementation is not called.
            Console.Error.WriteLine($"AndroidHybridWebViewClient :: [{errorCode}]: {description}");
        }

        /// <summary>
        /// A fresh one-entry dictionary per response, holding just Content-Type.
        /// </summary>
        private protected static IDictionary<string, string> GetHeaders(string contentType) =>
            new Dictionary<string, string> 
            { 
                { "Content-Type", contentType } 
            };
    }
}
