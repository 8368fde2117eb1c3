/*
 * Maps the HybridWebView control to HybridWebViewHandler through MAUI's handler configuration, so
 * calling AddHybridWebView on the service collection makes the control render through that
 * handler.
 */
using BrireTo.SelmeVex.HybridWebView;
using Microsoft.Maui.Hosting;

namespace Microsoft.Extensions.DependencyInjection;

public static class HybridWebViewServiceCollectionExtensions
{
    public static void AddHybridWebView( this IServiceCollection services )
    {
        services.ConfigureMauiHandlers( handlers =>
        {
            handlers.AddHandler<BrireTo.SelmeVex.HybridWebView.HybridWebView, BrireTo.SelmeVex.HybridWebView.HybridWebViewHandler>();
        } );
    }
}
