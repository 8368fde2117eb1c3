using System.IO;

using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Core;

using Newtonsoft.Json.Linq;
using CommunityToolkit.Mvvm.DependencyInjection;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    /// <summary>
    /// static data used across the solution
    /// </summary>
    public static class GetPathProgData
    {
        static GetPathProgData()
        {
            s_instance = Ioc.Default.GetService<IPathProvider>();
        }
        private static IPathProvider s_instance;

        public static string ConstDefAppPath => s_instance.DefAppPath;

        public static string ConstDefFilesPath => s_instance.DefFilesPath;

        public static string ProgDataMisc(string fileName) => s_instance.ProgDataMisc(fileName);

        public static string ProgDataData(string fileName) => s_instance.ProgDataData(fileName);

        public static string ProgDataPath(string fileName) => s_instance.ProgDataPath(fileName);

        public static string ProgDataPcbRoot(string fileName) => s_instance.ProgDataPcbRoot(fileName);

        public static string Misc(string fileName) => s_instance.Misc(fileName);

        public static string Logs(string fileName) => s_instance.Logs(fileName);

        public static string LogsRoot(string fileName) => s_instance.LogsRoot(fileName);

        public static string Html(string fileName) => s_instance.Html(fileName);

        public static string Data(string fileName = "") => s_instance.Data(fileName);

        /// <summary>
        /// Path to saved meter configuration files.
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public static string Setups(string fileName) => s_instance.Setups(fileName);
        
        /// <summary>
        /// get path to meter settings by meter type  
        /// </summary>
        /// <param name="meterType"></param>
        /// <param name="isSys"></param>
        /// <returns></returns>
        public static string GetSettingsPathByMeterType(MeterType meterType = MeterType.M831C, bool isSys = false)
            => s_instance.GetSettingsPathByMeterType(meterType, isSys);

        /// <summary>
        /// meter settings path with filename
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="meterType"></param>
        /// <returns></returns>
        public static string LegacySetups(string fileName, MeterType meterType = MeterType.M831C)
        {
            return Path.Combine(GetSettingsPathByMeterType(meterType,false), fileName);
        }

        /// <summary>
        /// meter preferences path with filename
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="meterType"></param>
        /// <returns></returns>
        public static string LegacyPrefs(string fileName, MeterType meterType = MeterType.M831C) 
            => Path.Combine(GetSettingsPathByMeterType(meterType, true), fileName);
        
        /// <summary>
        /// get path to firmware.
        /// </summary>
        /// <param name="filter"></param>
        /// <returns></returns>
        public static string Firmware(string filter="") => s_instance.Firmware(filter);
        
        /// <summary>
        /// path to documentation
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public static string Docs(string fileName = "") => s_instance.Docs(fileName);

        public static string GetCefCachePath() => s_instance.GetCefCachePath();
        
    }
}
