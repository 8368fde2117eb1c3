/*
 * String and byte helpers: printable filtering, hex and colon byte formatting, version parsing and
 * ordering, name and path checks, JSON sniffing and padding. Every version helper tokenizes
 * through SplitVersionString, so all comparisons share its rules. ValidateAsPath and
 * GrantAccessToFile act outside the string, on the file system, the default messenger and the Ioc
 * container.
 */
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Messaging;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Text.RegularExpressions;
using System.Web;

namespace BrireTo.SDK.LorvaDex.Extension;

public static class StringExtensions
{
    /// <summary>
    /// Letters are split on after lowercasing, so "4.5.2R0" yields 4, 5, 2, 0. Any other letter
    /// stays inside its token, which then fails to parse and counts as 0.
    /// </summary>
    private static readonly char[] VersionNumberSeparators = { '.', ',', 'b', 'r', 'd', 'p', 't' };
    /// <summary>
    /// Matches any character other than letters, digits, space and - = # &amp; ( ) { } [ ] _. It is
    /// used both to strip names and to test them.
    /// </summary>
    public static readonly Regex InvalidNamePattern = new("[^-=#&(){}[\\]_ a-zA-Z0-9]");

    public static string ToPrintableString(this string input)
    {
        // Tabs and newlines are kept because they count as white space, but control characters
        // such as NUL are dropped.
        return string.Join("", input.Where(c => IsPrintable(c)));
    }

    public static bool IsPrintable(this char input)
    {
        return char.IsLetterOrDigit(input) || char.IsPunctuation(input) || char.IsSymbol(input) || char.IsWhiteSpace(input);
    }

    /// <summary>
    ///     Converts the array of bytes to a lowercase hex string with no separators.
    /// </summary>
    /// <param name="data">the data to convert to a hex string</param>
    /// <returns>the hex-string representation of the array of bytes</returns>
    public static string ToReadableString(this IEnumerable<byte> data)
    {
        // Bytes 0x0A, 0xFF give "0A-FF", which becomes "0aff".
        return BitConverter.ToString(data.ToArray()).ToLower().Replace("-", "");
    }
    
    /// <summary>
    ///     Converts the array of bytes to a lowercase MAC-like colon-delimited string.
    /// </summary>
    /// <param name="data">the data to convert to a string</param>
    /// <returns>the colon-delimited string representation of the array of bytes</returns>
    public static string ToAddressString(this IEnumerable<byte> data)
    {
        // Only the first six bytes are used, in reverse order: 01 02 03 04 05 06 gives
        // "06:05:04:03:02:01".
        return string.Join(":", BitConverter.ToString(data.Take(6).ToArray()).ToLower().Split('-').Reverse());
    }

    public static uint[] SplitVersionString(this string version)
    {
        // Only the text before the first space is parsed, so "4.5.2 beta" reads as "4.5.2". Null
        // or blank input ends as an empty array.
        version = version?.Split([' '], StringSplitOptions.RemoveEmptyEntries)?.FirstOrDefault();
        version = version?.ToLower();
        return (version ?? "").Split(VersionNumberSeparators, StringSplitOptions.RemoveEmptyEntries).ToList().Select(s =>
            {
                // A token that does not parse, or that overflows uint, leaves u at 0 rather than
                // failing.
                _ = uint.TryParse(s, out var u);
                return u;
            }
        ).ToArray();
    }

    public static void SplitVersionString(this string version, out uint major, out uint minor, out uint revision, out uint build)
    {
        var version2 = version.SplitVersionString() ?? [];
        // Missing parts read as 0 and parts after the fourth are ignored, so null input gives four
        // zeros.
        major = version2.Length > 0 ? version2[0] : (uint)0;
        minor = version2.Length > 1 ? version2[1] : (uint)0;
        revision = version2.Length > 2 ? version2[2] : (uint)0;
        build = version2.Length > 3 ? version2[3] : (uint)0;
    }

    public static bool VersionGreaterOrEqualTo(this string version, string other)
    {
        other.SplitVersionString(out uint major, out uint minor, out uint revision, out uint build);
        return version.VersionGreaterOrEqualTo(major, minor, revision, build);
    }

    public static bool VersionGreaterOrEqualTo(this string version, uint major, uint minor = 0, uint revision = 0, uint build = 0)
    {
        bool isGreater = false;
        bool stillChecking = true;
        var vers = version.SplitVersionString();

        if (vers?.Length > 0 && vers[0] != major)
        {
            isGreater = vers[0] > major;
            stillChecking = false;
        }
        if (stillChecking && (vers?.Length > 1 && vers[1] != minor))
        {
            isGreater = vers[1] > minor;
            stillChecking = false;
        }
        else if (vers?.Length == 1 && minor > 0)
        {
            stillChecking = false;
        }
        if (stillChecking && (vers?.Length > 2 && vers[2] != revision))
        {
            isGreater = vers[2] > revision;
            stillChecking = false;
        }
        else if (vers?.Length == 2 && revision > 0)
        {
            stillChecking = false;
        }
        if (stillChecking && (vers?.Length > 3 && vers[3] != build))
        {
            isGreater = vers[3] > build;
            stillChecking = false;
        }
        else if (vers?.Length == 3 && build > 0)
        {
            stillChecking = false;
        }
        if (stillChecking && vers?.Length > 0)
            isGreater = true;

        return isGreater;
    }

    /// <summary>
    /// Compares two version strings part by part (major, minor, revision, build; a missing part is
    /// 0), read as VersionGreaterOrEqualTo reads them: "4.5.2R0" is 4.5.2.0.
    /// </summary>
    public static VerCompare Compare(this string version, string other)
    {
        // The comparison is numeric, not textual: "4.10" against "4.9" is Greater because 10 > 9.
        // "1.0" and "1" are Same, and null reads as all zeros.
        var v1 = version.SplitVersionString();
        var v2 = other.SplitVersionString();
        for (int i = 0; i < 4; i++)
        {
            uint a = i < v1.Length ? v1[i] : 0;
            uint b = i < v2.Length ? v2[i] : 0;
            if (a != b)
            {
                return a > b ? VerCompare.Greater : VerCompare.Less;
            }
        }
        return VerCompare.Same;
    }

    public static string AppendTrailingSlash(this string path)
    {
        // The separator follows the path's style: "a/b" becomes "a/b/". A path with no forward
        // slash, including an empty one, gets a backslash.
        if (!(path.EndsWith("\\") || path.EndsWith("/")))
        {
            if (path.Contains("/"))
            {
                path = path + "/";
            }
            else
            {
                path = path + "\\";
            }
        }
        return path;
    }

    public static string StripInvalidCharsFromName(this string name)
    {
        return InvalidNamePattern.Replace(name ?? "", "");
    }

    public static bool IsNameValid(this string name)
    {
        // A null or empty name counts as valid because there is nothing to match.
        return !InvalidNamePattern.IsMatch(name ?? "");
    }

    public static bool ValidateAsPath(this string path, bool notify = true, bool blankIsAllowed = true)
    {
        var valid = false;
        try
        {
            if (!string.IsNullOrEmpty(path))
            {
                // Tests a path that does not exist by creating and then deleting a directory.
                // Directory.CreateDirectory also creates any missing parents, while
                // Directory.Delete removes only the last one. Any exception, such as invalid
                // characters or denied access, leaves the result false.
                if (!(File.Exists(path) || Directory.Exists(path)))
                {
                    Directory.CreateDirectory(path);
                    Directory.Delete(path);
                }
                valid = true;
            }
            else if (blankIsAllowed == true)
            {
                valid = true;
            }
        }
        catch
        {
            // Invalid path
            if (notify == true)
            {
                // Recipients of MessagePayload get the key "PathInSettingsInvalid" together with
                // the rejected path.
                WeakReferenceMessenger.Default.Send<MessagePayload>(new MessagePayload("PathInSettingsInvalid", path));
            }
        }
        return valid;
    }

    public static void GrantAccessToFile(this string fileName)
    {
        // If no IFileSystemHelper is registered in Ioc.Default, the call does nothing.
        if (Ioc.Default.TryGetInstance<IFileSystemHelper>(out IFileSystemHelper fileSystemHelper))
        {
            fileSystemHelper.GrantAccessToFile(fileName);
        }
    }

    public static string AppendMessage(this string source, string message)
    {
        // A null or empty source returns just the message, with null becoming "". Otherwise the
        // two are joined by Environment.NewLine.
        return string.IsNullOrEmpty(source) ? message ?? "" : source + Environment.NewLine + message;
    }

    public static bool IsValidJson(this string source)
    {
        var isValid = false;
        if (!string.IsNullOrWhiteSpace(source))
        {
            source = source.Trim();
            // The bracket check rejects scalars before parsing, so "42" or a quoted string is
            // never valid here, and parse errors leave the result false.
            if ((source.StartsWith("{") && source.EndsWith("}")) || //For object
                (source.StartsWith("[") && source.EndsWith("]"))) //For array
            {
                try
                {
                    var jtoken = JToken.Parse(source);
                    isValid = jtoken.Type == JTokenType.Object || jtoken.Type == JTokenType.Array;
                }
                catch (JsonReaderException jsonEx)
                {
                    //some exception
                    var message = jsonEx.ToFullExceptionString();
                    var result1 = "IsValidJson(): JsonReaderException: " + message;
                }
                catch (Exception ex) //some other exception
                {
                    var message = ex.ToFullExceptionString();
                    var result2 = "IsValidJson(): Exception: " + message;
                }
            }
        }
        return isValid;
    }

    public static bool TryParseAsJToken(this string source, out JToken jtoken)
    {
        bool isValid = false;
        jtoken = null;
        if (!string.IsNullOrWhiteSpace(source))
        {
            try
            {
                source = source.Trim();
                jtoken = JToken.Parse(source);
                // Unlike IsValidJson, a bare JSON string is also accepted. Numbers, booleans and
                // null parse but return false, while jtoken still holds the parsed token. After a
                // parse error jtoken stays null.
                isValid = jtoken.Type == JTokenType.Object || jtoken.Type == JTokenType.Array || jtoken.Type == JTokenType.String;
            }
            catch (JsonReaderException jsonEx)
            {
                //some exception
                var message = jsonEx.ToFullExceptionString();
                var result1 = "TryParseAsJToken(): JsonReaderException: " + message;
            }
            catch (Exception ex) //some other exception
            {
                var message = ex.ToFullExceptionString();
                var result2 = "TryParseAsJToken(): Exception: " + message;
            }
        }

        return isValid;
    }

    public static string PadLeftBy(this string source, int padding, char padChar = ' ')
    {
        // Adds exactly padding characters whatever the length; a negative padding makes the string
        // constructor throw.
        return new string(padChar, padding) + source;
    }

    public static string PadRightBy(this string source, int padding, char padChar = ' ')
    {
        return source + new string(padChar, padding);
    }

    public static string PadBy(this string source, int padding, char padChar = ' ')
    {
        // "ab" padded by 2 becomes "  ab  ", with the padding added on each side.
        return source.PadLeftBy(padding, padChar).PadRightBy(padding, padChar);
    }

    public static string PadTo(this string source, int paddedLength, char padChar = ' ')
    {
        // Centres the text, with any odd spare character going on the right. For "ab" to 7, the
        // left pad reaches (7-2)/2+2 = 4, giving "  ab", and the right pad gives "  ab   ". A
        // source longer than paddedLength is returned unchanged, not cut.
        return source.PadLeft(((paddedLength - source.Length) / 2) + source.Length, padChar).PadRight(paddedLength, padChar);
    }
}
