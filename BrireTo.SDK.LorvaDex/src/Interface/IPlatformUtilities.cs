namespace BrireTo.SDK.LorvaDex.Interface
{
    /// <summary>
    /// Device helpers that are specific to each platform.
    /// </summary>
    public interface IPlatformUtilities
    {
        /// <summary>
        /// Generates haptic feedback based on the specified type.
        /// </summary>
        /// <param name="hapticType">The type of haptic feedback to generate. Default is Click.</param>
        void GenerateHapticFeedback(HapticType hapticType = HapticType.Click);
    }
}
