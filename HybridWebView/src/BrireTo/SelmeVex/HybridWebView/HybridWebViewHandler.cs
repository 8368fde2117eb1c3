// On net10.0 this handler stands where the platform's renderer would (Android's PdfExporterBridge, iOS's
// PrintPageRenderer, out of the build: no mobile workload here). PrintToPdfAsync writes no file.
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Maui.Handlers;

namespace BrireTo.SelmeVex.HybridWebView
{
    /// <summary>
    /// The handler of HybridWebView. HttpClient is the meter connection's client, through which the
    /// platform client reaches the meter. Printing to PDF is done by the platform heads (Android's
    /// PdfExporterBridge, iOS's PrintPageRenderer); without a platform view there is nothing to print.
    /// </summary>
    public class HybridWebViewHandler : WebViewHandler
    {
        public HttpClient HttpClient { get; set; }

        public virtual Task PrintToPdfAsync(string savePath) => Task.CompletedTask;
    }
}
