using System.IO;

namespace BrireTo.SelmeVex.HybridWebView
{
    /// <summary>
    /// A "proxy" request of the page: a handler answers it by setting ResponseStream (and its
    /// content type); left null, the request falls through to the known and packaged files.
    /// </summary>
    public class HybridWebViewProxyEventArgs
    {
        public HybridWebViewProxyEventArgs(string fullUrl)
        {
            Url = fullUrl;
        }

        public string Url { get; }

        public string ResponseContentType { get; set; }

        public Stream ResponseStream { get; set; }
    }
}
