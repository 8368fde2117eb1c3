using System.Collections.Generic;
using CefSharp;

namespace BrireTo.SelmeVex.G4.Interface
{
    /// <summary>
    /// Helper for CefSharp request handling: resource interception, language selection and
    /// data-request detection.
    /// </summary>
    public interface IHandlerHelper
    {
        /// <summary>
        ///   Gets or sets the resource equest handler indicates
        /// </summary>
        /// <remarks>
        ///   Used to match URI/URL for local content to browse, OR
        ///   override the requested resource with a URL from GetResourceRequestHandler().
        ///   RequestHandler.OnBeforeBrowse() controls whether a new
        ///   URL can be browsed. Default is just script image and stylesheet files AND images 
        ///   WORKS IN CONJUNCTION WITH URLLINK
        /// </remarks>
        IList<ResourceType> LocalResourceType { get; set; }

        /// <summary>
        /// Mirrors the CefSharp request handler signature; setting disableDefaultHandling through
        /// the ref parameter reports the choice back to the caller.
        /// </summary>
        IResourceRequestHandler GetResourceRequestHandler(IWebBrowser chromiumWebBrowser
            , IBrowser browser
            , IFrame frame
            , IRequest request
            , bool isDownload
            , string requestInitiator
            , ref bool disableDefaultHandling);

        /// <summary>
        /// Returns a language code derived from the given browser request.
        /// </summary>
        string GetLanguageCode(IRequest request);

        /// <summary>
        /// Used to determine if the request should be java encoded
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        bool IsUrlADataRequest(string url);
    }
}
