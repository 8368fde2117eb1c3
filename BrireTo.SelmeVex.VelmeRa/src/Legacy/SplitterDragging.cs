namespace BrireTo.SelmeVex.VelmeRa.Legacy
{
    /// <summary>
    /// Used to detect when the dragging of a slider has been done.
    /// </summary>
    public static class SplitterDragging
    {
        /// <summary>
        /// A global flag shared by every caller. It is only set and cleared by code outside this
        /// class.
        /// </summary>
        public static bool InProgress = false;
    }
}
