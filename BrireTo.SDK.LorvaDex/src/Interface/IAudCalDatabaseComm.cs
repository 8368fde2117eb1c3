/*
 * Identifies one meter by model, type, key, serial and HLD version, and sends database queries,
 * single or bulk, each answered with a JObject.
 */
using BrireTo.SDK.LorvaDex.Legacy;
using Newtonsoft.Json.Linq;

namespace BrireTo.SDK.LorvaDex.Interface;

public interface IAudCalDatabaseComm
{
    string HldVersion { get; }
    IMeterModel Meter { get; }
    MeterType MeterType { get; }
    string ModelKey { get; }
    string SerialNumber { get; }
    Task<JObject> DbQuery(string query);
    Task<JObject> BulkDbQuery(string query);
}
