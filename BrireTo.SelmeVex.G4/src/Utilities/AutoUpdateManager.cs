/*
 * Keeps local copies of the manual and firmware files in step with a remote JSON index.
 * CheckForUpdates or DiffLocalAndRemote reads both indexes into an AutoUpdateStage and lists each
 * remote entry whose revision differs. DownloadUpdates then fetches those items and saves the
 * merged index locally. IgnoreUpdates stores the remote epoch so that later non-manual checks
 * against that epoch come back empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Services;
using BrireTo.Tools.WinSpecific.Utilities;
using Newtonsoft.Json;

namespace BrireTo.SelmeVex.G4.Utilities
{
    /// <summary>
    /// Compares the local versioned file index (manuals and firmware) with the remote one and
    /// downloads what is newer. The remote index is read from the address kept in the options
    /// ("AutoUpdate", "IndexUrl"); with no address set, no check succeeds.
    /// </summary>
    public class AutoUpdateManager
    {
        private readonly IPersistenceManager _options;
        private readonly IDataStoreProvider _dataStoreProvider;
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly IPathProvider _pathProvider;

        public AutoUpdateManager(IPersistenceManager options, IDataStoreProvider dataStoreProvider, IHttpClientFactory httpClientFactory, IPathProvider pathProvider)
        {
            _pathProvider = pathProvider;
            _options = options;
            _dataStoreProvider = dataStoreProvider;
            _httpClientFactory = httpClientFactory;
        }

        private string IndexUrl => _options.Get<string>("AutoUpdate", "IndexUrl", null);

        /// <summary>
        /// Passing false leaves the factory's shared handler undisposed when each short-lived
        /// client is disposed.
        /// </summary>
        private HttpClient NewClient() => new HttpClient(_httpClientFactory.GetHttpClientHandler(), false);

        public async Task<(bool, AutoUpdateStage)> CheckForUpdates(TypeOfCheck typeOfCheck, CheckForDocs docs, CheckForFw fw, CheckForApps apps)
        {
            var stage = new AutoUpdateStage();
            bool ok = await DiffLocalAndRemote(docs, fw, stage);
            // An automatic check does not offer again what the user chose to ignore.
            if (ok && typeOfCheck != TypeOfCheck.Manual && stage.Remote != null
                && _options.Get("AutoUpdate", "IgnoredEpoch", -1) == stage.Remote.Epoch)
            {
                // Both lists are cleared rather than ok being set to false, so the caller still
                // sees a successful check, only with nothing to offer.
                stage.FwToUpdate.Clear();
                stage.DocsToUpdate.Clear();
            }
            return (ok, stage);
        }

        public async Task<bool> DiffLocalAndRemote(CheckForDocs docs, CheckForFw fw, AutoUpdateStage stage)
        {
            if (string.IsNullOrEmpty(IndexUrl))
                return false;
            try
            {
                using var store = _dataStoreProvider.VersionedFileIndexFile();
                // With no local index file Local is null, and Diff then stages every remote entry.
                stage.Local = store.Exists() ? JsonConvert.DeserializeObject<VersionedFileIndex>(store.Read()) : null;
                using var client = NewClient();
                // Failures reading the store, fetching or parsing all land in the catch, and Local
                // may already be set when false is returned.
                stage.Remote = JsonConvert.DeserializeObject<VersionedFileIndex>(await client.GetStringAsync(IndexUrl));
            }
            catch (Exception)
            {
                return false;
            }
            // A remote body of JSON null deserializes to null, which counts as a failed check.
            if (stage.Remote == null)
                return false;
            if (docs == CheckForDocs.Yes)
                Diff(stage.Local?.Docs, stage.Remote.Docs, stage.DocsToUpdate);
            if (fw == CheckForFw.Yes)
                Diff(stage.Local?.Firmware, stage.Remote.Firmware, stage.FwToUpdate);
            return true;
        }

        /// <summary>
        /// Stages each remote key that is absent locally or has another revision, and leaves keys
        /// found only in local alone. Example: local a rev 3 against remote a rev 3 adds nothing,
        /// while remote a rev 4 adds an item holding both entries.
        /// </summary>
        private static void Diff(Dictionary<string, VersionedFileEntry> local, Dictionary<string, VersionedFileEntry> remote, IList<AutoUpdateItem<string>> items)
        {
            foreach (var (key, entry) in remote)
            {
                VersionedFileEntry old = null;
                local?.TryGetValue(key, out old);
                if (old == null || old.Revision != entry.Revision)
                    items.Add(new AutoUpdateItem<string>(old, entry, key));
            }
        }

        /// <summary>
        /// Downloads every staged file next to the index's roots and, when all arrived, writes the
        /// remote index as the local one. Files that failed are named in issues.
        /// </summary>
        public async Task<bool> DownloadUpdates(AutoUpdateStage stage, List<string> issues)
        {
            if (stage.Remote == null || string.IsNullOrEmpty(IndexUrl))
                return false;
            // With no local index a new one is built, so it ends up holding only the entries
            // downloaded now.
            var local = stage.Local ?? new VersionedFileIndex();
            // As ManualManagement does, an index without roots keeps its files in the provider's folders.
            local.DocRoot ??= _pathProvider.Docs("");
            local.FwRoot ??= _pathProvider.Firmware("");
            // Server paths resolve relative to the index address: for an index at
            // updates/index.json, root fw and file x.bin are fetched from updates/fw/x.bin.
            var baseUri = new Uri(IndexUrl);
            using var client = NewClient();
            async Task Fetch(AutoUpdateItem<string> item, string serverRoot, string localRoot, Dictionary<string, VersionedFileEntry> set)
            {
                try
                {
                    var source = new Uri(baseUri, CombineUrl(serverRoot, item.Remote.ServerPath ?? item.Remote.FileName));
                    var target = Path.Combine(localRoot, item.Remote.FileName);
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(target)));
                    File.WriteAllBytes(target, await client.GetByteArrayAsync(source));
                    // The entry is recorded only after its file is written, so a failed file keeps
                    // its old revision and is staged again by the next diff.
                    set[item.Key] = item.Remote;
                }
                catch (Exception ex)
                {
                    issues.Add($"{item.Remote.FileName}: {ex.Message}");
                }
            }
            foreach (var item in stage.FwToUpdate)
                await Fetch(item, stage.Remote.FwRoot, local.FwRoot, local.Firmware);
            foreach (var item in stage.DocsToUpdate)
                await Fetch(item, stage.Remote.DocRoot, local.DocRoot, local.Docs);
            // The index and epoch are saved even when some files failed, and the return value
            // reports those failures.
            local.Epoch = stage.Remote.Epoch;
            using (var store = _dataStoreProvider.VersionedFileIndexFile())
                store.Write(JsonConvert.SerializeObject(local, Formatting.Indented));
            return issues.Count == 0;
        }

        public void IgnoreUpdates(AutoUpdateStage stage)
        {
            if (stage?.Remote != null)
                _options.Set("AutoUpdate", "IgnoredEpoch", stage.Remote.Epoch);
        }

        /// <summary>
        /// Example: root fw/ and path /x.bin give fw/x.bin, while an empty or null root returns
        /// path unchanged.
        /// </summary>
        private static string CombineUrl(string root, string path) =>
            string.IsNullOrEmpty(root) ? path : root.TrimEnd('/') + "/" + path.TrimStart('/');
    }
}
