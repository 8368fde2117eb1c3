using BrireTo.SDK.LorvaDex.Core;
using System;
using System.Collections.Generic;
using BrireTo.SDK.LorvaDex.Interface;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;
using BrireTo.SDK.LorvaDex.Utilities.AudCal;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    /// <summary>
    /// Provides language-agnostic database CRUD operations.
    /// </summary>
    public interface IAudCalDatabaseIo
    {
        /// <summary>
        /// Converts one list of objects to a dictionary by using the primary keys (e.g. table_uname) as key and the object as value.
        /// </summary>
        Dictionary<string, JObject> ConvertToDictionary(JArray results, string tableName);

        /// <summary>
        /// Generates JSON result (from the enumerator) to ones that have been changed (by calculating checksums).
        /// </summary>
        /// <param name="table">Database table name.</param>
        /// <param name="input">Input enumerator.</param>
        /// <param name="copyCounter">The number of copy operations.</param>
        /// <param name="updateCounter">The number of update operations.</param>
        /// <param name="body">Output body result string.</param>
        /// <returns>True if there are false otherwise.</returns>
        bool GenerateJson(string table, IEnumerator<JToken> input, out int copyCounter, out int updateCounter, out string body);

        /// <summary>
        /// Gets the list of all raw table contents.
        /// </summary>
        /// <param name="src"></param>
        /// <param name="tableName">Database table name.</param>
        /// <param name="where">Optional WHERE-clause to filter the objects.</param>
        /// <returns></returns>
        Task<MethodResponse<JArray>> GetEntries(IAudCalDatabaseComm src, string tableName, string where = null);

        /// <summary>
        /// Gets the uniquely-identifying key for the JObject.
        /// </summary>
        /// <param name="tableName">Database table name.</param>
        /// <param name="item">Single item.</param>
        /// <returns></returns>
        string GetKeyForTable(string tableName, JObject item);

        /// <summary>
        /// Gets lastSync times for history purposes.
        /// </summary>
        /// <param name="pc">We follow the documented JSON-RPC API response structure.</param>
        /// <param name="other">We follow the documented JSON-RPC API response structure.</param>
        /// <returns></returns>
        Task<(int macPcTime, int otherTime)> GetLastSyncTimes(IAudCalDatabaseComm pc, IAudCalDatabaseComm other);

        /// <summary>
        /// Prunes the list of results to only ones that have 
        /// any datetime after (or is null)
        /// any q_audcal_id higher (or is null)
        /// the latest sync time's timestamp (if there was one).
        /// </summary>
        /// <param name="mergeToOther">We follow the documented JSON-RPC API response structure.</param>
        /// <param name="mergeToPC">We follow the documented JSON-RPC API response structure.</param>
        void PruneChanges(Dictionary<string, JObject> mergeToOther, IDictionary<string, JObject> mergeToPC);

        /// <summary>
        /// Gets the predicate for pruning the list of results to only ones that have 
        /// any datetime after (or is null)
        /// any q_audcal_id higher (or is null)
        /// the latest sync time's timestamp (if there was one).
        /// </summary>
        /// <param name="other"></param>
        /// <returns></returns>
        Func<KeyValuePair<string, JObject>, bool> PruningPredicate(IDictionary<string, JObject> other);

        /// <summary>
        /// Detects duplicates and removes duplicates found in data2 from data1, returning count of duplicate items.
        /// </summary>
        /// <returns>1st value gets searching per table, 2nd gets count of removed items
        /// The first value gets the sum of (searching per table, thinking of client and server separately).  The second gets the number that we actually removed
        ///</returns>
        (int left, int right) RemoveDuplicates(JArray data1, JArray data2, string tableName);

        /// <summary>
        /// Resolve possible duplicate items from both databases 
        /// </summary>
        /// <param name="pc"></param>
        /// <param name="other"></param>
        /// <param name="tableName">Database table name</param>
        /// <param name="uniqueColumns">Columns that are used to match a record</param>
        /// <returns></returns>
        Task ResolveConflicts(IAudCalDatabaseComm pc, IAudCalDatabaseComm other, string tableName, IList<string> uniqueColumns);

        /// <summary>
        /// Makes a SQL request to send changes to other database.
        /// </summary>
        /// <param name="dest">We follow the documented JSON-RPC API response structure.</param>
        /// <param name="qid">Id of the request from the request of the JSON RPC response.</param>
        /// <param name="changes">We follow the documented JSON-RPC API response structure.</param>
        /// <returns></returns>
        Task<MethodResponse<int>> SendUpdates(IAudCalDatabaseComm dest, string qid, IEnumerable<JToken> changes);

        /// <summary>
        /// Makes a SQL request to send changes to other database in bulk.
        /// Uses ACC.Rpc.DbSetBatch() if available.
        /// 
        /// Returns (entriesCopied, entriesUpdated).
        /// </summary>
        /// <param name="dest">We follow the documented JSON-RPC API response structure.</param>
        /// <param name="table">Table to operate on.</param>
        /// <param name="toCopy"></param>
        /// <param name="toUpdate"></param>
        /// <param name="metrics"></param>
        /// <returns></returns>
        Task<MethodResponse<(int copied, int updated)>> SendUpdatesInBulk(IAudCalDatabaseComm dest, string table, IEnumerable<JToken> toCopy, IEnumerable<JToken> toUpdate, AudCalSyncMetrics metrics = null);

        /// <summary>
        /// Updates all foreign keys belonging to remoteItem's replaced item with remoteItem.
        /// </summary>
        /// <param name="dest"></param>
        /// <param name="tables">The tables with which to update foreign keys.</param>
        /// <param name="referencedTable">The table that contains the item for which to match.</param>
        /// <param name="name">The value to match to (should be referenced table's t_prettyname).</param>
        /// <param name="oldId">The ForeignKey value to potentially replace.</param>
        /// <param name="newItem">The item to be set in replace of oldItem.</param>
        /// <returns></returns>
        Task<bool> UpdateReferences(IAudCalDatabaseComm dest, IEnumerable<string> tables, string referencedTable, string name, string oldId, JObject newItem);

        /// <summary>
        /// Updates the qa_audcal_sync_history database.
        /// </summary>
        /// <param name="dest"></param>
        /// <param name="foreignId"></param>
        /// <param name="lastSync"></param>
        /// <param name="timeStamp"></param>
        /// <returns></returns>
        Task UpdateSyncHistory(IAudCalDatabaseComm dest, string foreignId, int? lastSync, int timeStamp);
    }
}
