using CefSharp.Handler;

namespace BrireTo.SelmeVex.G4.Utilities
{
    /// <summary>
    /// The life-span handler G4's browsers install: pop-ups and closing follow CefSharp's default
    /// handling.
    /// </summary>
    public class CustomLifeSpanHandler : LifeSpanHandler
    {
    }
}
