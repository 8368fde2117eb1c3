/*
 * Tracks the files of one IHasFiles target and caches its file list under string keys. It also
 * downloads files and raises events as file counts and downloads change.
 */
using System.Threading.Tasks;
using System.Collections.Generic;

using Newtonsoft.Json.Linq;

using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LDViewModelsStd.Interface
{
public interface IFileManagerViewModel
    {
        IHasFiles Target { get; }
        IReadOnlyDictionary<string, FileNode> FileListCache { get; }
        FileNode DownloadInProgress { get; }
        JArray FileListChanges { get; set; }
        bool Downloading { get; }
        System.DateTime LastDownloadBlockTime { get; }
        event System.EventHandler FileCountChanged;
        /// <summary>
        /// DownloadsComplete carries an int with the event, while FileCountChanged carries no data.
        /// </summary>
        event System.EventHandler<int> DownloadsComplete;

        void UpdateFileCount(int fileCount);
        void UpdateFileOp(bool fileOp);

        Task CancelDownloads();
        Task<JObject> Download(string token, bool openWhenDone, bool addMeta);
        /// <summary>
        /// Takes the same arguments as Download plus a DownloadCause, which
        /// IHasFiles.StartFileDownload also takes.
        /// </summary>
        Task<JObject> DownloadWithCause(string token, bool openWhenDone, bool addMeta, DownloadCause cause);
        Task<JArray> Refresh(bool forceMeterRefresh = false);
        Task TriggerAuto(bool refreshList = false);
        Task UpdateOrAddRecord(ILDRecord record);
        Task MoveDirectory(string oldPath, string newPath);
    }
}
