/*
 * Version contract for updates. It can pull the version part from a file name, split file or meter
 * version strings into Major, Minor, Build and Debug, and build from/to version strings for a
 * file. It can also choose an UpdateDirection with a log message, and compare versions given as
 * four ints, strings or string arrays.
 */
using BrireTo.SDK.LorvaDex.Core;

namespace BrireTo.SDK.LDViewModelsStd.Interface;

public interface IVersionSupport
{
    Task<string> ExtractVersionPartFromFilename(string filePath);
    Task<(int Major, int Minor, int Build, int Debug)> ExtractFileVersion(string version);
    Task<(int Major, int Minor, int Build, int Debug)> ExtractMeterVersion(string version);
    Task<(string FromVersion, string ToVersion, string FullVersion)> GetFromToVersionString(string filePath);
    Task<(string FromVersion, string ToVersion, string FullVersion)> GetFromToVersionString(string filePath, string baseVersion);
    /// <summary>
    /// Note the argument order: toVersion comes first, then fromVersion.
    /// </summary>
    Task<(UpdateDirection Direction, string LogMessage)> GetUpdateDirection(string toVersion, string fromVersion);
    Task<VerCompare> VersionGreaterLessOrEqualTo
        (int newMajor, int newMinor, int newBuild, int newDebug,
            int baseMajor, int baseMinor, int baseBuild, int baseDebug);
    Task<VerCompare> VersionGreaterLessOrEqualTo(string newVersion, string baseVersion);
    Task<VerCompare> VersionGreaterLessOrEqualTo(string[] v1, string[] v2);
    Task<bool> VersionGreaterOrEqualTo(
            int newMajor, int newMinor, int newBuild, int newDebug,
            int baseMajor, int baseMinor, int baseBuild, int baseDebug);
    Task<bool> VersionGreaterOrEqualTo(string newVersion, string baseVersion);
}
