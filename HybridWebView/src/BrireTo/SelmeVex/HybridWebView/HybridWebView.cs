using System;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;

namespace BrireTo.SelmeVex.HybridWebView
{
    /// <summary>
    /// A WebView whose pages are served from the app origin: the platform client answers requests
    /// on AppOriginUri from proxy handlers, known resources or the files under HybridAssetRoot, the
    /// origin itself being MainFile. Messages the page sends through hybridWebViewHost.sendMessage
    /// arrive in OnMessageReceived; GetInjectionScript is run on each page load.
    /// </summary>
    public class HybridWebView : WebView
    {
        public string AppHostAddress { get; set; } = "0.0.0.0";

        public Uri AppOriginUri => new Uri($"https://{AppHostAddress}/");

        public string HybridAssetRoot { get; set; }

        public string MainFile { get; set; }

        /// <summary>
        /// The path loaded below the origin when the handler connects; empty loads MainFile.
        /// </summary>
        public string StartPath { get; set; }

        public event Func<HybridWebViewProxyEventArgs, Task> ProxyRequestReceived;

        public virtual async Task OnProxyRequestMessage(HybridWebViewProxyEventArgs args)
        {
            if (ProxyRequestReceived != null)
                await ProxyRequestReceived(args);
        }

        public virtual string TransformPath(string srcPathFile) => srcPathFile;

        public virtual void OnMessageReceived(string message)
        {
        }

        public virtual string GetInjectionScript() => string.Empty;

        public Task PrintToPdfAsync(string savePath)
        {
            return (Handler as HybridWebViewHandler)?.PrintToPdfAsync(savePath) ?? Task.CompletedTask;
        }

        protected override void OnHandlerChanged()
        {
            base.OnHandlerChanged();
            if (Handler != null)
                Source = new UrlWebViewSource { Url = new Uri(AppOriginUri, StartPath ?? string.Empty).ToString() };
        }
    }
}
