/*
 * Resolves file-system paths for the application's folders, including data, docs, firmware, HTML,
 * logs, setups, program data, locale and HLD resources. Most methods take a file name or filter
 * and return a full path, and several treat an empty string as the default. Meter-specific
 * settings, preferences and setups paths take a MeterType that defaults to M831C. The provider
 * also exposes the ILdEnvironment it works within.
 */
namespace BrireTo.SDK.LorvaDex.Interface
{
    using BrireTo.SDK.LorvaDex.Legacy;

    public interface IPathProvider
    {
        string DefAppPath { get; }
        string DefFilesPath { get; }
        string VersionedFileIndexName { get; }

        ILdEnvironment LdEnvironment { get; }

        string Data(string fileName);
        string Docs(string fileName = "");

        string Firmware(string filter = "");

        string GetCefCachePath();
        /// <summary>
        /// With no arguments this resolves the non-system settings path for M831C.
        /// </summary>
        string GetSettingsPathByMeterType(MeterType meterType = MeterType.M831C, bool isSys = false);
        string Html(string fileName);
        string LegacyPrefs(string fileName, MeterType meterType = MeterType.M831C);
        string LegacySetups(string fileName, MeterType meterType = MeterType.M831C);
        string Logs(string fileName);
        string LogsRoot(string fileName);

        string Misc(string fileName);

        string ProgDataData(string fileName = "");
        string ProgDataMisc(string fileName = "");
        string ProgDataPath(string fileName);
        string ProgDataPcbRoot(string fileName);
        string Setups(string fileName);

        string Locale(string lang = "");

        string HldResource(string fileName = "");
        string Hld(string fileName = "");

        string ProgramFiles(string subEntry = "");

        string VersionedFileIndexPath();

        string OptionsFilePath();
        string GetPathToMeterData();
        string ResolveHLDLocalePath();

    }
}
