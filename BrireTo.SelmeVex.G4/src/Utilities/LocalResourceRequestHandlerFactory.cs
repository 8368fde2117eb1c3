/*
 * Supplies the resource request handler for each browser request by asking the injected handler
 * helper first. When the helper returns null, the base factory's handler is used instead.
 */
using CefSharp;
using CefSharp.Handler;
using BrireTo.SelmeVex.G4.Interface;

namespace BrireTo.SelmeVex.G4.Utilities {
    public class LocalResourceRequestHandlerFactory : ResourceRequestHandlerFactory {
        private IHandlerHelper _handlerHelper;

        public LocalResourceRequestHandlerFactory(IHandlerHelper handlerHelper) {
            _handlerHelper = handlerHelper;
        }

        protected override IResourceRequestHandler GetResourceRequestHandler(IWebBrowser chromiumWebBrowser, IBrowser browser,
                IFrame frame, IRequest request, bool isNavigation, bool isDownload, string requestInitiator, ref bool disableDefaultHandling) {

            // The isNavigation flag is not passed to the helper. The ref flag is shared, so the
            // helper can change default handling before any fallback.
            var handler = _handlerHelper.GetResourceRequestHandler(chromiumWebBrowser, browser, frame, request, isDownload, requestInitiator, ref disableDefaultHandling);
            return handler ?? base.GetResourceRequestHandler(chromiumWebBrowser, browser, frame, request, isNavigation, isDownload, requestInitiator, ref disableDefaultHandling);
        }
    }
}
