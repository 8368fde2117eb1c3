using Foundation;
using DrariTec.Utilities;

namespace DrariTec.Maui.Platforms.iOS
{
    /// <summary>
    /// Base URL for loading bundle content, as a file URL ending in a slash.
    /// </summary>
    public class BaseURL_iOS : IBaseURL
    {
        public string Get()
        {
            string assembly = NSBundle.MainBundle.BundlePath;
            return "file://" + assembly + "/";
        }
    }
}
