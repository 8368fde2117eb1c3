/*
 * Copies auto-download defaults from a JSON file into the persistence options and holds a
 * collection of per-case configurations.
 */
using System.IO;
using System.Web;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    public class AutoDownloadServiceConfig
    {

        public static string StorageLocation
        {
            get
            {
                return GetPathProgData.Misc("adlConfig.json");
            }
        }

        /// <summary>
        /// Missing keys fall back to trigger 1, no stale-file deletion and an age of 30, and a
        /// missing Default object reads as null through the ?. checks. If the file is absent,
        /// nothing is set. Any parse or cast failure is swallowed, and options already set stay in
        /// place.
        /// </summary>
        public static void MigrateDefaults(IPersistenceManager options)
        {
            try
            {
                if (File.Exists(StorageLocation))
                {
                    JObject configRecord = JObject.Parse(File.ReadAllText(StorageLocation));
                    var defaultConfig = (JObject)configRecord["Default"];

                    options.Set("Options", "AutoDownloadDefault", (DownloadEvent)(int)(defaultConfig?["DownloadFileTriggerInt"] ?? 1));
                    options.Set("Options", "DeleteStaleFilesDefault", (bool)(defaultConfig?["DeleteStaleFiles"] ?? false));
                    options.Set("Options", "StaleFileAge", (int)(configRecord["AutoDeleteAge"] ?? 30));
                }
            }
            catch
            {
                // we tried
            }
        }



        public BatchObservableCollection<IndividualAutoDownloadCase> Configurations { get; } =
            new BatchObservableCollection<IndividualAutoDownloadCase>();


    }
}
