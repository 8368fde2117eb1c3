using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Services
{
    /// <summary>
    /// Class with platform independent logic for determining whether we're
    /// running on a native desktop computer or a mobile device.
    /// </summary>
    public class PlatformInfo : IPlatformInfo
    {

        /// <summary>
        /// Always false here, so shared code takes the desktop path.
        /// </summary>
        public bool IsIosMobile()
        {
            return false;
        }

        /// <summary>
        /// Always false here, the same as the iOS check.
        /// </summary>
        public bool IsAndroidMobile()
        {
            return false;
        }

    }
}
