/*
 * Reads, writes and reconciles table records between two database connections by sending JSON
 * query objects whose "qid" is an operation letter (r, c, u or d) followed by a table name, with
 * optional "where", "args", "order" and "limit" fields. GetEntries pages a read until the
 * connection stops reporting more data. SendUpdatesInBulk turns copies and updates into one queue
 * and calls GenerateJson repeatedly to cut it into size-limited batches. ResolveConflicts reads
 * both sides, keys rows with ConvertToDictionary and GetKeyForTable, and rewrites the newer
 * duplicate through UpdateReferences. PruneChanges and RemoveDuplicates trim merge lists in place
 * before they are written, and the sync-history methods record per-peer sync times.
 */
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.MimeMex.Properties;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace BrireTo.SDK.LorvaDex.Utilities.AudCal
{
    /// <summary>
    /// Holds no per-sync state of its own: the connections come in as arguments on each call, so
    /// one instance can serve several peer pairs.
    /// </summary>
    public class AudCalDatabaseIo : IAudCalDatabaseIo
    {
        /// <summary>
        /// Supplies the current time that is stamped into the Name of a row being replaced in
        /// UpdateReferences.
        /// </summary>
        private readonly ILdEnvironment _ldEnvironment;

        /// <summary>
        /// These are the tables whose foreign-key column is repointed, one by one and in this
        /// order, when ResolveConflicts replaces a duplicated row.
        /// </summary>
        private readonly string[] _tablesReferencingModelsAndManufacturers = new[]
        {
            "Meters",
            "Preamps",
            "Couplers",
            "Mastoids",
            "Microphones",
            "Calibrators",
            "Transducers",
            "Audiometers"
        };

        private ILogFile _log;

        public AudCalDatabaseIo(ILogProvider logProvider, ILdEnvironment ldEnvironment)
        {
            // All errors and pruning messages from every method go to the sync log obtained here.
            _log = logProvider.GetLog(LogType.AudCalDbSync);
            _ldEnvironment = ldEnvironment;
        }

        /// <summary>
        /// Retrieve the last sync with specified foreignId from centeral database and other instruments
        /// </summary>
        /// <param name="pc">Connection to perform queries on.</param>
        /// <param name="other"></param>
        /// <returns></returns>
        public async Task<(int macPcTime, int otherTime)> GetLastSyncTimes(IAudCalDatabaseComm pc,
            IAudCalDatabaseComm other)
        {
            // Each side keeps its history row under the other side's serial number, so the PC is
            // queried with the peer's serial and the peer with the PC's.
            MethodResponse<JArray> pcResult = await GetEntries(pc, "SyncHistory", "ForeignId=" + ToSqlLiteral(other.SerialNumber));
            MethodResponse<JArray> oResult = await GetEntries(other, "SyncHistory", "ForeignId=" + ToSqlLiteral(pc.SerialNumber));

            // Any non-zero code gives 0, and that includes the NoData code GetEntries returns for
            // an empty table. Otherwise the first row is used, which is the oldest by CreatedOn
            // because GetEntries orders ascending.
            int pcTime = (int)pcResult.ErrorCode == 0 ? (int)pcResult.Data[0]["SyncTime"] : 0;
            int oTime = (int)oResult.ErrorCode == 0 ? (int)oResult.Data[0]["SyncTime"] : 0;

            return (pcTime, oTime);
        }

        /// <summary>
        ///     Create a new Sync History Entry
        /// </summary>
        /// <param name="dest"></param>
        /// <param name="foreignId"></param>
        /// <param name="lastSync"></param>
        /// <param name="timeStamp"></param>
        /// <returns></returns>
        public async Task UpdateSyncHistory(IAudCalDatabaseComm dest, string foreignId, int? lastSync, int timeStamp)
        {
            JObject query = new JObject();

            query["args"] = new JObject();
            query["args"]["SyncTime"] = timeStamp;

            // A null or non-positive lastSync means no history row exists yet, so a create query
            // carrying ForeignId in its args is sent. Otherwise the existing row is updated,
            // selected by ForeignId.
            if ((lastSync is > 0))
            {
                query["qid"] = "uSyncHistory";
                query["where"] = "ForeignId=" + ToSqlLiteral(foreignId);
            }
            else
            {
                query["qid"] = "cSyncHistory";
                query["args"]["ForeignId"] = foreignId;
            }

            await dest.DbQuery(query.ToString(Newtonsoft.Json.Formatting.None));
        }

        /// <summary>
        ///     Get all entries for a table from the db file
        /// </summary>
        /// <param name="src">Object holding connection info</param>
        /// <param name="tableName">Table to read</param>
        /// <param name="where">Applies a filter to the db query or null if all records are desired</param>
        /// <returns>Array of json objects with the returned records or null on error</returns>
        public async Task<MethodResponse<JArray>> GetEntries(IAudCalDatabaseComm src, string tableName,
            string where = null)
        {
            var result = new MethodResponse<JArray>();
            LDError resultCode = LDError.Success;
            JObject query = new JObject();
            JArray entries = new JArray();

            // The "r" prefix selects a read, for example "rMeters" for the Meters table.
            query["qid"] = "r" + tableName;

            if (!string.IsNullOrEmpty(where))
            {
                query["where"] = where;
            }

            // A stable ascending order is needed so that the OFFSET paging below does not skip or
            // repeat rows between requests.
            query["order"] = "CreatedOn ASC";

            // The loop repeats only while the last code is IoErrorMoreData. A null response or a
            // DBError sets IoErrorIoError and so ends the loop.
            do
            {
                JObject response = await src.DbQuery(query.ToString(Newtonsoft.Json.Formatting.None));

                if (response == null)
                {
                    resultCode = LDError.IoErrorIoError;
                    result.AppendErrorMessage(string.Format(Resources.GIDS_FailedToGetRecords, tableName,
                        src.ModelKey));
                    _log.Write(LogLevel.Error, () => $"GetEntries: {src.ModelKey} {tableName} No response");
                    // Here continue jumps to the loop condition, which is false because resultCode
                    // is now IoErrorIoError, so the read stops.
                    continue;
                }

                if (response.ContainsKey("Results"))
                {
                    // The connection's own ResultCode decides both success and whether another
                    // page must be requested.
                    resultCode = (LDError)(int)response["ResultCode"];

                    if (resultCode < 0)
                    {
                        result.AppendErrorMessage(string.Format(Resources.GIDS_FailedToGetRecords, tableName,
                            src.ModelKey));
                        _log.Write(LogLevel.Error, () => $"GetEntries: {src.ModelKey} {tableName} {resultCode}");
                    } 
                    else
                    {
                        foreach (var e in response?["Results"]?[tableName] ?? Enumerable.Empty<JToken>())
                        {
                            entries.Add(e);
                        }
                        // The next request skips the rows already collected. For example, after
                        // 500 rows the limit becomes "-1 OFFSET 500", meaning no row cap, starting
                        // at row 501.
                        query["limit"] = $"-1 OFFSET {entries.Count}";
                    }
                }
                else if (response.TryGetValue("DBError", out JToken error))
                {
                    resultCode = LDError.IoErrorIoError;
                    result.AppendErrorMessage(string.Format(Resources.GIDS_FailedToGetRecordsWithError, tableName,
                        src.ModelKey, error.ToString()));
                    _log.Write(LogLevel.Error, () => $"GetEntries: {src.ModelKey} {tableName} {error}");
                }
            } while (resultCode == LDError.IoErrorMoreData);

            // Data is set only when the final code is Success. On any failure the caller gets the
            // error messages without the partial rows.
            if (resultCode == LDError.Success)
            {
                result.Data = entries;
                // An empty table gives NoData rather than Success, so callers can tell "no
                // rows" apart from rows read.
                result.ErrorCode = entries.Count == 0 ? AudCalErrorCode.NoData : AudCalErrorCode.Success;
            }

            return result;
        }

        /// <summary>
        /// The enumerator must already sit on an item, since Current is read before any MoveNext.
        /// An item that does not fit stays Current for the next call. Returns true once the
        /// enumerator is exhausted, and the counters report how many "c" and "u" items went into
        /// this batch.
        /// </summary>
        public bool GenerateJson(string table, IEnumerator<JToken> input, out int copyCounter, out int updateCounter,
            out string body)
        {
            var start = "{\"items\":[";
            var end = "]}";
            bool first = true;
            bool canFit = true;
            bool moreEnteries = false;
            bool end_of_collection = false;

            copyCounter = 0;
            updateCounter = 0;

            int counter = 0;
            body = string.Empty;
            // The builder is sized to the same 512,000-character batch limit that the fit check
            // below uses.
            StringBuilder result = new StringBuilder(512_000);

            result.Append(start);

            do
            {
                string json = input.Current.ToString(Newtonsoft.Json.Formatting.None);

                counter++;

                // A batch stays under 512,000 characters and holds at most 199 items, because
                // counter is raised before the check. A single item too large for an empty batch
                // is sent alone.
                if (first || (((result.Length + json.Length + 1) < 512_000) && (counter < 200)))
                {
                    if (first)
                    {
                        first = false;
                    }
                    else
                    {
                        result.Append(",");
                    }

                    // Items are classed by the first letter of their qid: "c" counts as a copy and
                    // anything else as an update, which lets the caller match each reply to the
                    // batch's counts.
                    if (((string)input.Current["qid"]).StartsWith("c"))
                    {
                        copyCounter++;
                    }
                    else
                    {
                        updateCounter++;
                    }

                    result.Append(json);
                    moreEnteries = true;
                    // The enumerator advances only after an item has been appended, so an item
                    // rejected for size is not lost.
                    end_of_collection = !input.MoveNext();
                }
                else
                {
                    // A rejected item ends this batch without advancing, and the method returns
                    // false so the caller asks for another batch.
                    canFit = false;
                }
            } while (canFit && (end_of_collection == false));

            result.Append(end);

            body = (moreEnteries) ? result.ToString() : string.Empty;

            return end_of_collection;
        }

        /// <summary>
        ///     Write a list of new entries to a dest db
        /// </summary>
        /// <param name="dest">Object holding db connection info</param>
        /// <param name="table">Table to insert updates into</param>
        /// <param name="toCopy">New entries to insert in the table</param>
        /// <param name="toUpdate">Entries to update in the table</param>
        /// <param name="metrics"></param>
        /// <returns>Number of entries copied and updated</returns>
        public async Task<MethodResponse<(int copied, int updated)>> SendUpdatesInBulk(IAudCalDatabaseComm dest,
            string table,
            IEnumerable<JToken> toCopy, IEnumerable<JToken> toUpdate, AudCalSyncMetrics metrics = null)
        {
            MethodResponse<(int copied, int updated)> result = new MethodResponse<(int copied, int updated)>();

            int totalCopied = 0;
            int totalUpdated = 0;

            // Set up an enumerable of "c" or "u" queries to perform
            // We're going to send the updates in bulk so that there are fewer http requests made
            var queueItems = toCopy.Select(j => new JObject
            {
                ["qid"] = "c" + table,
                ["args"] = j
            }).Concat(
                toUpdate.Select(j => new JObject
                {
                    ["qid"] = "u" + table,
                    ["args"] = j
                })
            );

            var enumerator = queueItems.GetEnumerator();
            // get an enumerator for the combined IEnumerable and move to the fist entry if it exists
            if (enumerator.MoveNext())
            {
                string body = string.Empty;
                bool done = false;

                do
                {
                    // Each call consumes as many queued items as fit in one batch. done turns true
                    // only when the batch took the last item.
                    done = GenerateJson(table, enumerator, out var copied, out var updated, out body);

                    if (!string.IsNullOrEmpty(body))
                    {
                        JObject response = await dest.BulkDbQuery(body);

                        if (response == null)
                        {
                            result.AppendErrorMessage(string.Format(Resources.GIDS_ErrorWritingUpdates, table,
                                dest.ModelKey));
                            _log.Write(LogLevel.Error, () => $"GetEntries: {dest.ModelKey} {table} No response");
                            // Here continue goes to the while (!done) check, so a batch with no
                            // response is skipped and the loop moves on to the next batch.
                            continue;
                        }

                        if (response.ContainsKey("DbResults") && (response.TryGetValue("DbResults", out var results)))
                        {
                            if (results is JArray jarray)
                            {
                                // Each reply entry is matched against the batch: a "newId" counts
                                // as a copy and an "affected" counts as an update, but only while
                                // the batch still has that kind left. For example, with 3 copies
                                // and 2 updates, a fourth "newId" falls through to the error or
                                // mismatch branch.
                                foreach (JObject r in jarray)
                                {
                                    if (r.ContainsKey("newId") && (copied > 0))
                                    {
                                        copied--;
                                        totalCopied++;
                                    }
                                    else if (r.ContainsKey("affected") && (updated > 0))
                                    {
                                        updated--;
                                        totalUpdated++;
                                    }
                                    else
                                    {
                                        if (r.TryGetValue("DBError", out var error))
                                        {
                                            result.AppendErrorMessage(string.Format(
                                                Resources.GIDS_FailedToWriteRecordsWithError, table,
                                                dest.ModelKey, error.ToString()));
                                            _log.Write(LogLevel.Error, () => $"SendUpdates: {error}");
                                        }
                                        else
                                        {
                                            _log.Write(LogLevel.Warning,
                                                $"Bulk Update: Number of copied ({copied}) and updated ({updated}) for {table} did not match what was expected.");
                                        }
                                    }
                                }
                            }
                        }
                    }
                } while (!done);
            }

            // The totals count only the rows the destination confirmed, not the rows that were
            // sent.
            result.Data = (totalCopied, totalUpdated);

            return result;
        }

        /// <summary>
        ///     Write a list of items to a dest db
        /// </summary>
        /// <param name="dest">Object holding db connection info</param>
        /// <param name="qid">Query to perform</param>
        /// <param name="changes">list of items being modified</param>
        /// <returns>Number of items written successfully</returns>
        public async Task<MethodResponse<int>> SendUpdates(IAudCalDatabaseComm dest, string qid,
            IEnumerable<JToken> changes)
        {
            var result = new MethodResponse<int>();

            if (changes != null)
            {
                JObject query = new JObject();

                query["qid"] = qid;
                // The table name is the qid without its operation letter, for example "uMeters"
                // gives "Meters". It is used only in error messages.
                string tableName = qid.Substring(1);

                // The same query object is reused and its args are replaced for each change, so
                // one request is sent per item.
                foreach (JToken change in changes)
                {
                    query["args"] = change;
                    JObject response = await dest.DbQuery(query.ToString());

                    if (response == null)
                    {
                        result.AppendErrorMessage(string.Format(Resources.GIDS_ErrorWritingUpdates, tableName,
                            dest.ModelKey));
                        _log.Write(LogLevel.Error, () => $"GetEntries: {dest.ModelKey} {tableName} No response");
                        continue;
                    }

                    // Only replies containing "Success" count toward Data. A reply with neither
                    // Success nor DBError is neither counted nor reported.
                    if (response.ContainsKey("Success"))
                    {
                        result.Data++;
                    }
                    else if (response.TryGetValue("DBError", out var error))
                    {
                        result.AppendErrorMessage(string.Format(Resources.GIDS_FailedToWriteRecordsWithError,
                            tableName,
                            dest.ModelKey, error.ToString()));
                        _log.Write(LogLevel.Error, () => $"SendUpdates: {error}");
                    }
                }
            }

            return result;
        }

        public Dictionary<string, JObject> ConvertToDictionary(JArray results, string tableName)
        {
            Dictionary<string, JObject> dict = new();
            if (results != null)
            {
                foreach (JObject o in results)
                {
                    string key = GetKeyForTable(tableName, o);
                    // Dictionary.Add throws if two rows produce the same key.
                    dict.Add(key, o);
                }
            }

            return dict;
        }

        /// <summary>
        /// Link tables are keyed by their two foreign ids joined with a dash, for example
        /// TestResultId 12 and EquipmentId 7 give "12-7". Every other table uses its Id.
        /// </summary>
        public string GetKeyForTable(string tableName, JObject item)
        {
            string key = string.Empty;
            switch (tableName)
            {
                case "EquipmentUsedInTests":
                    key = $"{item["TestResultId"]}-{item["EquipmentId"]}";
                    break;

                case "MastoidCouplerResponseXref":
                    key = $"{item["MastoidId"]}-{item["CouplerId"]}";
                    break;

                default:
                    key = item["Id"].ToString();
                    break;
            }

            return key;
        }

        public async Task ResolveConflicts(IAudCalDatabaseComm pc, IAudCalDatabaseComm other, string tableName, 
            IList<string> uniqueColumns)
        {
            // The table name loses its last character and gains "Id" to form the referencing
            // column, for example "Meters" gives "MeterId".
            string columnName = tableName.Substring(0, tableName.Length - 1) + "Id";

            var set1 = await GetEntries(pc, tableName);
            var set2 = await GetEntries(other, tableName);

            var set1Dict = ConvertToDictionary((JArray)set1, tableName);
            var set2Dict = ConvertToDictionary((JArray)set2, tableName);

            Dictionary<string, JObject> uniqueToObj = [];
            // The unique-column values are joined with no separator to form the comparison key,
            // for example Name "A" and Model "B1" give "AB1".
            Func<JObject, string> makeKey = jobj => 
            { 
                string k = "";
                foreach (var uc in uniqueColumns)
                {
                    k += jobj[uc].ToString();
                }
                return k;
            };

            foreach (var kvp in set1Dict)
            {
                // Add throws if two PC rows share the same unique key.
                uniqueToObj.Add(makeKey(kvp.Value), kvp.Value);
            }

            foreach (var kvp in set2Dict)
            {
                string key = makeKey(kvp.Value);
                // A conflict is two rows that agree on the unique columns but carry different Ids.
                // Rows with the same Id are not treated as conflicts.
                if (uniqueToObj.ContainsKey(key) && ((string)uniqueToObj[key]["Id"] != (string)kvp.Value["Id"]))
                {
                    // then alter the database, changing all id's
                    IAudCalDatabaseComm update = null;
                    JObject oldItem = null;
                    string oldId = null;

                    int? o = (int?)uniqueToObj[key]["CreatedOn"];
                    int? t = (int?)kvp.Value["CreatedOn"];
                    // The row created earlier is kept. If either CreatedOn is missing the
                    // comparison is false, so the PC side is the one rewritten.
                    if (o < t)
                    {
                        // keep item from pc, replace item in other
                        update = other;
                        oldItem = uniqueToObj[key];
                        oldId = (string)kvp.Value["Id"];
                    }
                    else
                    {
                        // keep item from other, replace item in pc
                        update = pc;
                        oldItem = kvp.Value;
                        oldId = (string)uniqueToObj[key]["Id"];
                    }

                    // oldItem is the kept row, and it is copied into the side named by update.
                    // oldId is the losing row's Id on that side, and it is renamed, repointed and
                    // then deleted.
                    await UpdateReferences(update, _tablesReferencingModelsAndManufacturers, tableName, 
                        columnName, oldId, oldItem);
                }
            }
        }

        public async Task<bool> UpdateReferences(IAudCalDatabaseComm dest, IEnumerable<string> tables, 
            string referencedTable, string name, string oldId, JObject newItem)
        {
            // The losing row is renamed first, with its Name replaced by the kept row's Name plus
            // a " Replaced:" timestamp, so its old Name is no longer in use when the kept row is
            // created.
            JObject query = new JObject
            {
                ["qid"] = "u" + referencedTable,
                ["where"] = "Id=" + ToSqlLiteral(oldId),
                ["args"] = new JObject
                {
                    ["Name"] = newItem["Name"] + " Replaced:" + _ldEnvironment.Now.ToString("yyyy-MM-dd HH:mm:ss")
                }
            };

            var response = await dest.DbQuery(query.ToString(Newtonsoft.Json.Formatting.None));

            // Each later step runs only if the previous one reported Success, so a failed rename
            // or create leaves the other tables untouched.
            if ((bool?)response?["Success"] == true)
            {
                query = new JObject
                {
                    ["qid"] = "c" + referencedTable,
                    ["args"] = newItem
                };

                response = await dest.DbQuery(query.ToString(Newtonsoft.Json.Formatting.None));

                if ((bool?)response?["Success"] == true)
                {
                    // The where clause selects rows that point at the losing Id, for example
                    // "MeterId='5'", and the args point them at the kept row's Id.
                    query = new JObject
                    {
                        ["where"] = name + "=" + ToSqlLiteral(oldId),
                        ["args"] = new JObject
                        {
                            [name] = newItem["Id"],
                        }
                    };

                    // The first failed reference update stops the loop, and the delete is then
                    // skipped.
                    foreach (var tableName in tables)
                    {
                        query["qid"] = "u" + tableName;
                        response = await dest.DbQuery(query.ToString(Newtonsoft.Json.Formatting.None));
                        if ((bool?)response?["Success"] != true)
                        {
                            return false;
                        }
                    }

                    query = new JObject
                    {
                        ["qid"] = "d" + referencedTable,
                        ["where"] = "Id=" + ToSqlLiteral(oldId)
                    };

                    response = await dest.DbQuery(query.ToString(Newtonsoft.Json.Formatting.None));
                }
            }

            // The result is the Success flag of the last query that ran: the delete when every
            // step got that far, and otherwise the step that failed.
            return (bool?)response?["Success"] == true;
        }

        private static string ToSqlLiteral(string value)
        {
            // The value is wrapped in single quotes and each embedded quote is doubled, so it's
            // becomes 'it''s'. A null value becomes an empty quoted literal.
            return "'" + (value ?? string.Empty).Replace("'", "''") + "'";
        }

        public Func<KeyValuePair<string, JObject>, bool> PruningPredicate(IDictionary<string, JObject> other)
        {
            // The predicate is true only when the other dictionary has the same key with a
            // strictly greater LastModified. Equal timestamps keep both entries.
            return e => other.ContainsKey(e.Key) &&
                        (int)other[e.Key]["LastModified"] > (int)e.Value["LastModified"];
        }

        /// <summary>
        /// Remove identical records from both lists being merged
        /// </summary>
        /// <param name="mergeToOther">List of items to save to second system</param>
        /// <param name="mergeToPC">List of items to save to pc</param>
        public void PruneChanges(Dictionary<string, JObject> mergeToOther, IDictionary<string, JObject> mergeToPC)
        {
            // Pruning needs at least one key present in both lists, so it is skipped when either
            // list is empty.
            if ((mergeToOther.Count > 0) && (mergeToPC.Count > 0))
            {
                _log.Write(LogLevel.Info, "Pruning changes to make to database.");

                // For each, check to see if the destination has an entry that is newer - because it's pointless to write a record that's just going to get overwritten
                List<string> removeMergeToPC = new List<string>(mergeToPC.Where(PruningPredicate(mergeToOther))
                    .Select(e => e.Key.ToString()));
                // Both removal lists are computed before either dictionary changes, so removals
                // from one list cannot affect the test for the other. Collecting them into lists
                // also avoids changing a dictionary while Where is still enumerating it.
                List<string> removeMergeToOther = new List<string>(mergeToOther.Where(PruningPredicate(mergeToPC))
                    .Select(e => e.Key.ToString()));

                int removedFromOther = 0;
                int removedFromPC = 0;

                foreach (var rm in removeMergeToOther)
                {
                    removedFromOther++;
                    mergeToOther.Remove(rm);
                }

                foreach (var rm in removeMergeToPC)
                {
                    removedFromPC++;
                    mergeToPC.Remove(rm);
                }

                _log.Write(LogLevel.DebugMedium,
                    () =>
                        $"Done Pruning changes, {removedFromPC} removed from PC list, {removedFromOther} removed other list.");
            }
            else
            {
                _log.Write(LogLevel.DebugLow,
                    () =>
                        ((mergeToOther.Count == 0) && (mergeToPC.Count == 0))
                            ? "Nothing to prune."
                            : (mergeToOther.Count == 0)
                                ? "No records being moved to other system."
                                : "No records being moved to PC database.");
            }
        }

        /// <summary>
        /// Removes duplicate records from both lists 
        /// </summary>
        /// <param name="data1">List 1 of entries to compare</param>
        /// <param name="data2">List 2 of entries to compare</param>
        public (int left, int right) RemoveDuplicates(JArray data1, JArray data2, string tableName)
        {
            // Any key present in both arrays marks a duplicate, whatever the other field values
            // are. Tokens that are not objects are ignored.
            HashSet<string> ids1 = new HashSet<string>(data1
                .OfType<JObject>()
                .Select(o => GetKeyForTable(tableName, o)));
            HashSet<string> ids2 = new HashSet<string>(data2
                .OfType<JObject>()
                .Select(o => GetKeyForTable(tableName, o)));

            HashSet<string> common = new HashSet<string>(ids1);
            common.IntersectWith(ids2);

            // The objects to remove are gathered into lists first, because removing items from a
            // JArray while enumerating it would break the enumeration.
            List<JObject> toRemove1 = data1.OfType<JObject>()
                .Where(o => common.Contains(GetKeyForTable(tableName, o)))
                .ToList();

            List<JObject> toRemove2 = data2.OfType<JObject>()
                .Where(o => common.Contains(GetKeyForTable(tableName, o)))
                .ToList();

            foreach (var obj in toRemove1)
            {
                data1.Remove(obj);
            }

            foreach (var obj in toRemove2)
            {
                data2.Remove(obj);
            }

            // The counts are objects removed, not shared keys. For example, data1 keys {1,2,3} and
            // data2 keys {2,3,4} give (2, 2), and a key repeated within one array adds one for
            // each copy.
            return (toRemove1.Count, toRemove2.Count);
        }
    }
}
