namespace BrireTo.SelmeVex.VelmeRa.Legacy
{
    /// <summary>
    /// How long to left on the backlight
    /// </summary>
    public enum BackLightTime
    {
        /// <summary>
        /// An index from 0 to 4, not seconds. Sec30 is 2 and Never is 4.
        /// </summary>
        Sec5 = 0,
        Sec10,
        Sec30,
        Sec60,
        Never
    }
}
