/*
 * A disposable item that has files. It identifies itself by id and header text, reports its
 * download state, and lists, downloads and deletes files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;

using Newtonsoft.Json.Linq;

namespace BrireTo.SDK.LDViewModelsStd.Interface
{
    public interface IHasFiles : ILegacyCompliant, IDisposable
    {
        int Id { get; set; }
        int ParentId { get; }
        string HeaderText { get; set; }

        bool IsDownloading { get; set; }
        bool FileOpInProgress { get; }

        DateTime LastDownloadTimeStamp { get; set; }

        ICollectionViewModel Parent { get; set; }

        /// <summary>
        /// FileMgr returns an IFileManagerViewModel whose Target is typed back to IHasFiles, so the
        /// two interfaces refer to each other.
        /// </summary>
        IFileManagerViewModel FileMgr { get; }

        string FolderPath { get; }

        /// <summary>
        /// The caller supplies the Stream. The name, type and storage arguments identify the file
        /// the same way DeleteFile takes them.
        /// </summary>
        Task<JObject> StartFileDownload(string name, string type, int storage, Stream stream, DownloadCause cause);

        Task<JArray> GetDataFileList();

        Task<JObject> DeleteFile(string name, string type, int storage);

        Task<JObject> DeleteFiles(List<FileNode> toDelete);

        Task<JObject> DeleteAllFiles();

        Task<JObject> GetTHGraphData(string filename, int offset, int metric);
    }
}
