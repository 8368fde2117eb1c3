/*
 * Adds auto-download handling to the connection service: events for auto-download state and export
 * requests, and include and exclude calls returning JObject.
 */
using BrireTo.SDK.LorvaDex.Core;
using Newtonsoft.Json.Linq;

namespace BrireTo.SDK.LorvaDex.Interface;

public interface IConnectionServiceExt : IConnectionService
{
    event EventHandler UpdateAutoDownloadState;

    event EventHandler<JObject> ExportRequested;

    Task<JObject> ExcludeForAutoDownload();
    Task<JObject> IncludeForAutoDownload();
}
