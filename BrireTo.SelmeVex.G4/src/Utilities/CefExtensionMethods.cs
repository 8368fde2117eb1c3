using CefSharp;
using CefSharp.Wpf;
using System;
using System.Threading.Tasks;

namespace BrireTo.SelmeVex.G4.Utilities
{
    /// <summary>
    /// Extensions related to CefSharp browser control.
    /// </summary>
    public static class CefExtensionMethods
    {
        /// <summary>
        /// The current Maximus session id.
        /// </summary>
        /// <param name="sourceBrowser">The Maximus browser that contains the SessionID variable.</param>
        public static async Task<string> GetSessionId(this ChromiumWebBrowser sourceBrowser)
        {
            string sid = "";
            // If SessionID is undefined in the page, evaluation fails and an empty string is
            // returned instead of throwing.
            var jResp = await sourceBrowser.EvaluateScriptAsync("(function(){return SessionID;})()");
            if (jResp.Success)
                sid = (jResp.Result).ToString();
            return sid;
        }
    }
}
