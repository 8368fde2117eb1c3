using System.Text;

namespace BrireTo.SDK.LorvaDex.Extension;

public static class ExceptionExtensions
{
    /// <summary>
    /// Recursively collects all messages inside exception object up to maxLevel depth
    /// and generates a string block with them
    /// </summary>
    public static string ToFullExceptionString(this Exception e, int maxLevel = Int32.MaxValue)
    {
        var result = new StringBuilder();
        for (int level = 1; e != null && level <= maxLevel; e = e.InnerException, level++)
        {
            result.AppendLine(string.Format("{0}-> Level: {1}", level, level));
            result.AppendLine(string.Format("{0}-> Message: {1}", level, e.Message));
            result.AppendLine(string.Format("{0}-> Source: {1}", level, e.Source));
            result.AppendLine(string.Format("{0}-> Target Site: {1}", level, e.TargetSite));
            result.AppendLine(string.Format("{0}-> Stack Trace: {1}", level, e.StackTrace));
        }
        return result.ToString();
    }
}
