using System.Diagnostics;

namespace BrireTo.SDK.LDViewModelsStd.Utilities
{
    /// <summary>
    /// Trace lines the view models write about update and status handling; they go to the
    /// debug output only.
    /// </summary>
    public static class DebugWriteExtensions
    {
        public static void WriteLine(this string text) => Debug.WriteLine(text);

        public static void WriteLine2(this string text) => Debug.WriteLine(text);
    }
}
