/*
 * Detects the current operating system through RuntimeInformation and pulls a numeric major and
 * minor version out of the free-text OS description, which IsWindows10OrGreater uses to gate on
 * Windows 10 or later.
 */
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace BrireTo.SDK.LorvaDex.Utilities;

public static class OSHelpers
{
    public static bool IsWindows()
    {
        return RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
    }
    public static bool IsMacOS()
    {
        return RuntimeInformation.IsOSPlatform(OSPlatform.OSX);
    }
    public static bool IsLinux()
    {
        return RuntimeInformation.IsOSPlatform(OSPlatform.Linux);
    }

    /// <summary>
    /// Non-Windows platforms return false without parsing; on Windows, a description with no
    /// parsable version leaves major at 0 and also returns false.
    /// </summary>
    public static bool IsWindows10OrGreater()
    {

        var ret = false;

        if (IsWindows())
        {
            var (description, major, minor, rev) = GetOSVersion();


            ret = major >= 10;
        }
        return ret;
    }

    public static (string, int, int, int) GetOSVersion()
    {
        var description = RuntimeInformation.OSDescription;
        var major = 0;
        var minor = 0;
        var rev = 0;

        // Takes the first run of digits, separator, digits; for a description containing
        // "10.0.19045" the match is "10.0", giving major 10 and minor 0, and the returned
        // description becomes just that matched text.
        var match = Regex.Match(description, @"\d+[,.]\d+");
        if (match.Success)
        {
            description = match.Value;
            var versionSplit = description.Split('.');

            if (versionSplit.Length >= 1)
            {
                int.TryParse(versionSplit[0], out major);
            }

            if (versionSplit.Length >= 2)
            {
                int.TryParse(versionSplit[1], out minor);
            }

            if (versionSplit.Length >= 3)
            {
                int.TryParse(versionSplit[2], out rev);
            }
        }

        return (description, major, minor, rev);
    }
}
