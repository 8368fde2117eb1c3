namespace BrireTo.SDK.LorvaDex.Utilities;

/// <summary>
/// Spartan firmware versions such as "1.300R0" or "0.201B01": the first revision letter (b, r, p,
/// t, d) counts as a period, and the parts compare as numbers.
/// </summary>
public static class CompareVersions
{
    private static readonly char[] s_letters = { 'b', 'r', 'p', 't', 'd' };

    /// <summary>
    /// 1 when version is newer than other, -1 when older, 0 when equal or other is empty. The
    /// third part counts only when both have one; a version that cannot be read gives 1.
    /// </summary>
    public static int SpartanCompareVersions(string version, string other)
    {
        if (string.IsNullOrEmpty(other) || other == version)
        {
            return 0;
        }
        try
        {
            var v1 = Split(version);
            var v2 = Split(other);
            int count = Math.Min(3, Math.Min(v1.Length, v2.Length));
            for (int i = 0; i < count; i++)
            {
                if (v1[i] != v2[i])
                {
                    return v1[i] > v2[i] ? 1 : -1;
                }
            }
            return v1.Length < 2 || v2.Length < 2 ? 1 : 0;
        }
        catch
        {
            return 1;
        }
    }

    private static int[] Split(string version)
    {
        int index = version.ToLower().IndexOfAny(s_letters);
        if (index >= 0)
        {
            version = version.Substring(0, index) + "." + version.Substring(index + 1);
        }
        // A part that is not numeric counts as 0.
        return version.Split('.').Select(p => int.TryParse(p, out int v) ? v : 0).ToArray();
    }
}
