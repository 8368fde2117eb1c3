/*
 * Resolves the file path of a manual from a JSON index held in a data store. The constructor opens
 * the store at the versioned index path, subscribes to its change event and starts monitoring.
 * Each change clears the cached index. The next GetManualFileName call then reads and parses the
 * store again and looks the manual up by its enum name.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;

using Newtonsoft.Json;

using BrireTo.SDK.LorvaDex.Extension;

using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Utilities;



namespace BrireTo.SDK.LorvaDex.Services
{
    public class ManualManagement
    {
        private readonly IPathProvider _pathProvider;
        private readonly ILogProvider _logProvider;
        private readonly ILogFile _log;

        private readonly IDataStore _dataStore;
        private VersionedFileIndex _index;


        public ManualManagement(IDataStoreProvider dataStoreProvider, ILogProvider logProvider)
        {
            _pathProvider = dataStoreProvider.GetPathProvider();
            _logProvider = logProvider;
            _log = logProvider.GetLog(LogType.GeneralLog);

            _dataStore = dataStoreProvider.CreateDataStore(_pathProvider.VersionedFileIndexPath());
            _dataStore.Changed += _dataStore_Changed;
            _dataStore.StartMonitoring();

        }


        private Task _dataStore_Changed(IDataStore dataStore)
        {
            // Dropping the cache is enough here, because reloading waits for the next lookup.
            _index = null;
            return Task.CompletedTask;
        }


        public string GetManualFileName(ManualType manualType)
        {

            string returnPath = "";

            try
            {

                if (_index == null)
                {

                    string json = _dataStore.Read();
                    _index = JsonConvert.DeserializeObject<VersionedFileIndex>(json);
                    // An index without a doc root falls back to the provider's docs folder for an
                    // empty name.
                    _index.DocRoot ??= _pathProvider.Docs("");
                }

                // Keys are enum names, so ManualType value X matches key "X". A rooted FileName is
                // returned as is. Otherwise it is joined to DocRoot, so DocRoot d and file a.pdf
                // give d/a.pdf.
                if (_index.Docs.TryGetValue(manualType.ToString(), out VersionedFileEntry entry))
                {
                    // Check if FileName is an absolute path
                    returnPath = Path.IsPathRooted(entry.FileName)
                        ? entry.FileName
                        : Path.Combine(_index.DocRoot, entry.FileName);
                }
            }
            catch (Exception e)  
            {
                // Any failure, such as unreadable or null JSON, is logged and the method returns
                // an empty string. A missing key also returns empty, but nothing is logged. When
                // parsing fails, the cache stays null, so the next call retries.
                _log.Write(LogLevel.Error, () => { return $"Error when getting manual path for {manualType}: {e.ToFullExceptionString()}"; }, LogOutputType.LogFile);
            }

            return returnPath;
        }

    }
}
