/*
 * Reads, writes, imports and exports settings files as JObjects and lists the available files as a
 * JArray. Import is specific to Spartan files and takes a DeviceType and a title.
 */
namespace BrireTo.SDK.LorvaDex.Interface
{
    using BrireTo.SDK.LorvaDex.Legacy;
    using Newtonsoft.Json.Linq;

    public interface ISettingsFileIO
    {
        JObject WriteSettingsFile(string fileName, JObject settings);
        Task<JObject> ExportSettingsFile(JObject setup);
        Task<JArray> GetSettingsFileList();
        Task<JObject> ImportSpartanSettingsFile(DeviceType deviceType, string title);
        JObject ReadSettingsFile(string fileName);
    }
}
