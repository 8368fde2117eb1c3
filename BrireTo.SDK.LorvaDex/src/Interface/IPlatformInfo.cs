namespace BrireTo.SDK.LorvaDex.Interface
{
    // Additional methods can be added as needed.
    // NOTE: Carefully ensure cross-platform compatibility when adding new methods.
    public interface IPlatformInfo
    {
        /// <summary>
        /// Each check stands alone; both can be false on desktop.
        /// </summary>
        bool IsIosMobile();
        bool IsAndroidMobile();
    }
}
