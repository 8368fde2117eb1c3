/*
 * Loads the known meter list, a JSON array of meter entries kept in a data store named
 * "knownmeterlist.json", into an in-memory list, and writes that list back. The constructor
 * subscribes to option changes, resolves the store and builds the list; later store changes or a
 * config folder change rebuild it through the same InitializeItems path. InitializeItems reparses
 * only when the stored text differs from the text last seen, and ParseList repairs cut-off JSON,
 * keeping a recovery copy first. SerializeItems writes only when forced, after a parse issue, or
 * when key fields differ from the last JSON, and Dispose forces one final write. The lookup and
 * endpoint methods all search the in-memory list.
 */
using BrireTo.SDK.LorvaDex;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.PersistanceGroups;
using BrireTo.SDK.LorvaDex.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using DynamicData;
using BrireTo.SDK.LDConnectionStd.Interface;
using BrireTo.SDK.LDConnectionStd.Models;

namespace BrireTo.SDK.LDConnectionStd.Utilities
{
    public class KnownMeterReader : IDisposable
    {

        // Fields
        private bool _isDisposed;
        /// <summary>
        /// Set to null in Dispose; InitializeItems and CreateEntry paths read options through it.
        /// </summary>
        private IPersistenceManager _persistenceManager;

        // Properties

        public bool HadParseIssue { get; set; }
        private readonly ILogProvider _logProvider;
        private readonly ILogFile _log;


        // Interfaces
        private readonly IDataStoreProvider _dataStoreProvider;
        private readonly IPathProvider _pathProvider;

        // File data
        private string _meterListContent;

        /// <summary>
        /// The last array parsed or written; SerializeItems compares the current items against it
        /// to decide whether a write is needed.
        /// </summary>
        private JArray _json;

        private IDataStore _dataSource;
        public virtual IDataStore DataSource
        {
            get => _dataSource;
            set => _dataSource = value;
        }

        /// <summary>
        /// Null until InitializeItems first runs, which always leaves it at least an empty list.
        /// </summary>
        private List<KnownMeterEntry>? _items;

        public List<KnownMeterEntry>? Items => _items;

        /// <summary>
        /// Only ASCII letters and digits; the empty string also matches.
        /// </summary>
        private readonly Regex _serialNumberPattern = new("^[a-zA-Z0-9]*$");

        /// <summary>
        /// Ids listed here are left out of GetMonitoredEndpoints; starts empty.
        /// </summary>
        private HashSet<int>? _excluded = [];
        public HashSet<int>? Excluded => _excluded;
        public IPathProvider PathProvider => _pathProvider;

        public IPersistenceManager PersistenceManager => _persistenceManager;

        public IDataStoreProvider DataStoreProvider => _dataStoreProvider;

        public ILogProvider LogProvider => _logProvider;

        /// <summary>
        /// Only these keys are compared by VitalsMatch, so a change limited to other fields does
        /// not by itself trigger an unforced write.
        /// </summary>
        private readonly string[] _keysThatMustMatch = ["Id", "Nickname", "Type", "SerialNumber", "ActiveHost", "ActivePort", "ActiveSecure", "ProjectId", "Hidden", "FixedSite", "AutoDownload", "DeleteStaleFiles"];

        // Constructor
        public KnownMeterReader(IPersistenceManager persistenceManager, IDataStoreProvider dataStoreProvider, ILogProvider logProvider)
        {
            _persistenceManager = persistenceManager;
            _dataStoreProvider = dataStoreProvider;
            _logProvider = logProvider;
            _log = _logProvider.GetLog(LogType.GeneralLog);
            _pathProvider = _dataStoreProvider.GetPathProvider();

            _persistenceManager.OptionsChanged += PersistenceManager_OptionsChanged;

            // Must run before InitializeItems, which reads from _dataSource.
            ResolveDataSource();

            InitializeItems();
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!_isDisposed)
            {
                if (disposing)
                {
                    // Runs first because the write goes through _dataSource, which is released and
                    // nulled just below; the forced write happens even when nothing changed.
                    SerializeItems(true);
                    if (_dataSource != null)
                    {
                        _dataSource.Changed -= DataStore_Changed;
                        _dataSource.Dispose();
                        _dataSource = null;
                    }

                    if (_persistenceManager != null)
                    {
                        _persistenceManager.OptionsChanged -= PersistenceManager_OptionsChanged;
                        _persistenceManager = null;
                    }

                    Items?.Clear();
                    Excluded?.Clear();
                }
                _isDisposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        private void PersistenceManager_OptionsChanged(object? sender, OptionChangeType e)
        {
            // Other option changes are ignored; only a config folder change resolves the store
            // again and rebuilds the list.
            if (e.HasFlag(OptionChangeType.ConfigFolder))
            {
                _log.Write(LogLevel.Debug, "Config folder was changed, re-initializing known meter list.");
                ResolveDataSource();
                InitializeItems();
            }
        }

        protected void ResolveDataSource()
        {
            // The provider resolves this file name; a new store object is created on each call.
            _dataSource = _dataStoreProvider.Misc("knownmeterlist.json");
            _dataSource.Changed += DataStore_Changed;
            _dataSource.StartMonitoring();
        }

        private Task DataStore_Changed(IDataStore dataStore)
        {
            _log.Write(LogLevel.Debug, "knownmeterlist.json changed, refreshing known meter list.");
            // If the store's text equals what SerializeItems last wrote, InitializeItems finds no
            // difference and keeps the current list.
            InitializeItems();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Used as a filter: it may rewrite the nickname in place and returns whether the entry is
        /// kept; a null serial number is checked as empty and passes.
        /// </summary>
        private bool FixInvalidStrings(KnownMeterEntry entry)
        {
            if (!string.IsNullOrEmpty(entry.Nickname))
            {
                entry.Nickname = entry.Nickname.StripInvalidCharsFromName();
            }
            return entry.Nickname.IsNameValid() && _serialNumberPattern.IsMatch(entry.SerialNumber ?? "");
        }
        
        /// <summary>
        /// Read in known meter list file, create JObject, then re-create our list
        /// </summary>
        protected virtual void InitializeItems()
        {
            var content = _dataSource?.Read();
            // Unchanged content skips reparsing, so in-memory edits to Items survive repeated
            // reads.
            if (content != _meterListContent)
            {
                _meterListContent = content;
                try
                {
                    if (!string.IsNullOrEmpty(_meterListContent))
                    {
                        HadParseIssue = false;
                        (_json, HadParseIssue) = ParseList();

                        if (_json != null)
                        {
                            // On the paths below that reach _items, entries are fresh objects, so
                            // earlier references held by callers are not updated.
                            var items = _json.ToObject<List<KnownMeterEntry>>();

                            // Entries with an invalid nickname or serial number are dropped, and
                            // of entries the comparer treats as equal only the first is kept.
                            items = items.Where(FixInvalidStrings).Distinct(new KnownMeterEntryComparer()).ToList();

                            // Check each item for unique IDs, fix if dupe.
                            var ids = new HashSet<int>();
                            var itemsToRemove = new List<KnownMeterEntry>();

                            var monthsToShow = _persistenceManager.Get<Options, int>(Options.HistoryTimeoutMonths, default);
                            var showHidden = _persistenceManager.Get<Options, bool>(Options.ShowHidden, default);
                            var showNonFieldCommSites = _persistenceManager.Get<Options, bool>(Options.ShowNonFieldCommSites, default);

                            foreach (KnownMeterEntry item in items)
                            {
                                // LastSeen is seconds since SlmConstants.Epoch. The cutoff uses 30
                                // days per month; for example, 6 months means entries not seen in
                                // the last 180 days count as stale. A value of 0 or less turns
                                // this check off.
                                if (monthsToShow > 0 &&
                                    SlmConstants.Epoch.AddSeconds(item.LastSeen) < DateTime.Now - TimeSpan.FromDays(monthsToShow * 30))
                                {
                                    // A stale entry is removed only when (showHidden or it has no
                                    // host) and (showNonFieldCommSites or it has no nickname); for
                                    // example, with showHidden false, a stale entry with a host
                                    // stays in the list.
                                    if ((showHidden || string.IsNullOrEmpty(item.ActiveHost)) && (showNonFieldCommSites || string.IsNullOrEmpty(item.Nickname)))
                                    {
                                        itemsToRemove.Add(item);
                                    }
                                    // Stale entries, removed or kept, skip the id pass below, so
                                    // their ids are neither changed nor recorded in ids.
                                    continue;
                                }

                                // Duplicate ids are bumped upward until free; ids 3, 3, 4 in order
                                // become 3, 4, 5. The change lives only in memory until the list
                                // is written.
                                while (ids.Contains(item.Id))
                                {
                                    item.Id = item.Id+1;
                                }
                                ids.Add(item.Id);
                            }

                            // Remove old items
                            if (itemsToRemove.Any())
                            {
                                items.RemoveMany(itemsToRemove);
                                // Since _json is rebuilt from the pruned list, an unforced
                                // SerializeItems then sees no difference from it.
                                _json = JArray.FromObject(items);
                            }

                            _items = items;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Parse or conversion failures keep the previous _items; _meterListContent
                    // already holds the new text, so the same text is not retried.
                    var msg = $"Error creating json object from List: Exception: {ex.ToFullExceptionString()}";
                    _log.Write(LogLevel.Error, msg);
                }
            }

            _items ??= [];
        }

        /// <summary>
        /// Parse the list content, repairing truncated JSON where possible, and report whether there was an issue.
        /// </summary>
        private (JArray, bool) ParseList()
        {
            // Content of two characters or fewer, such as "[]", returns a null array with the
            // issue flag set, so InitializeItems keeps the old list.
            JArray array = null;
            var hadIssue = false;
            try
            {
                if (!string.IsNullOrEmpty(_meterListContent))
                {
                    if (_meterListContent.Length > 2)
                    {
                        array = JArray.Parse(_meterListContent);
                    }
                    else
                    {
                        hadIssue = true;
                    }
                }
            }
            catch (JsonReaderException ex)
            {
                var msg = $"EXCEPTION: JsonReaderException: {ex.ToFullExceptionString()}";
                _log.Write(LogLevel.Error, msg);

                // If we get here, all we can do is fix the JSON content
                using (var recoveryFile = _dataStoreProvider.Misc(@$"knownmeterlist-{DateTime.Now:yy-MMM-dd-HH-mm-ss}.recovery"))
                {
                    recoveryFile.Write(_meterListContent);
                }

                // Repair is chosen by the last characters, ignoring trailing whitespace; for
                // example "[{\"Id\":1}" gains "]" and "[{\"Id\":1" gains "}]".
                var trimmed = _meterListContent.TrimEnd();
                if (trimmed.EndsWith("]"))
                {
                    // Text that already ends with "]" cannot be repaired this way; null content
                    // makes the next call return a null array.
                    _meterListContent = null;
                }
                else if (trimmed.EndsWith("}"))
                {
                    _meterListContent += "]";
                }
                else if (trimmed.EndsWith("},"))
                {
                    // For "[{\"Id\":1}," the trailing comma is dropped and "]" appended, giving
                    // "[{\"Id\":1}]".
                    _meterListContent = _meterListContent.Remove(_meterListContent.Length - 1) + "]";
                }
                else if (trimmed.EndsWith(","))
                {
                    // For "[{\"Id\":1," the comma is replaced to give "[{\"Id\":1}]".
                    _meterListContent = _meterListContent.Remove(_meterListContent.Length - 1) + "}]";
                }
                else
                {
                    _meterListContent += "}]";
                }

                (array, _) = ParseList();
                hadIssue = true;
            }

            return (array, hadIssue);
        }
        
        /// <summary>
        /// The list is locked while it is turned into JSON, and _json and _meterListContent are
        /// updated before the store write so the resulting change event finds matching text.
        /// </summary>
        public virtual void SerializeItems(bool force = false)
        {
            lock (Items)
            {
                var array = JArray.FromObject(Items);
                if (force || !VitalsMatch(array, _json) || HadParseIssue)
                {
                    _json = array;
                    _meterListContent = _json.ToString();
                    _dataSource?.Write(_meterListContent);
                }
            }
        }

        /// <summary>
        /// Compares element by element in order, so reordered entries count as a difference; the
        /// loop stops at the first mismatch.
        /// </summary>
        private bool VitalsMatch(JArray a, JArray b)
        {
            if (a is null || b is null || a.Count != b.Count)
            {
                return false;
            }

            var same = true;
            for (int i = 0; i < a.Count && same; i++)
            {
                same &= VitalsMatch((JObject)a[i], (JObject)b[i]);
            }

            return same;
        }
        /// <summary>
        /// Objects must have the same property count, and each listed key must be present in both
        /// or neither with equal values; if an exception is thrown it is logged and the objects are
        /// treated as matching.
        /// </summary>
        private bool VitalsMatch(JObject a, JObject b)
        {
            if (a is null || b is null || a.Count != b.Count)
            {
                return false;
            }
            try
            {
                foreach (string key in _keysThatMustMatch)
                {
                    if (a.ContainsKey(key) != b.ContainsKey(key))
                    {
                        return false;
                    }

                    if (a.ContainsKey(key) && !a[key].Equals(b[key]))
                    {
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                var msg = $"EXCEPTION: {ex.ToFullExceptionString()}";
                _log.Write(LogLevel.Error, msg);
            }

            return true;
        }

        public List<EndpointEntry> GetMonitoredEndpoints()
        {
            // The secure flag on an entry wins. When it is unset, the connection is secure if the
            // security option is on or the port is SlmConstants.DefaultSecurePort.
            var useSecureReg = _persistenceManager?.Get<bool>("Security", "UseSecureComm", false) ?? false;

            // Keeps entries with a host that are neither hidden nor excluded; Distinct then relies
            // on EndpointEntry's own equality to merge repeated endpoints.
            return _items
                .Where(i => !string.IsNullOrEmpty(i.ActiveHost) && !i.Hidden && (_excluded is null || !_excluded.Contains(i.Id)))
                .Select(i => new EndpointEntry(i.ActiveHost, i.ActivePort, i.ActiveSecure ?? (useSecureReg || i.ActivePort == SlmConstants.DefaultSecurePort)))
                .Distinct()
                .ToList();
        }

        public IEnumerable<KnownMeterEntry> GetEntries()
        {
            return _items;
        }
        public KnownMeterEntry GetEntry(int id)
        {
            return _items.FirstOrDefault(d => d.Id == id);
        }

        public KnownMeterEntry GetNonFixedSite(MeterType type, string serialNumber)
        {
            // A fixed-site entry with the same type and serial is never returned here.
            var ret = _items.FirstOrDefault(d => d.Type == type && d.SerialNumber == serialNumber && !d.FixedSite);

            // An LDT10 lookup that finds nothing retries as LDVerimetroN with the same serial
            // number.
            if (ret == null && type == MeterType.LDT10)
            {
                ret = GetNonFixedSite(MeterType.LDVerimetroN, serialNumber);
            }

            return ret;
        }

        public KnownMeterEntry CreateEntry(MeterType type, string serial, int id = -1)
        {
            // A new id is chosen when the given id is negative or already in use by an entry; a
            // free id is kept as is.
            if (0 > id || GetEntry(id) != null)
            {
                id = GetNextAvailableId(first: 0);
            }

            return new KnownMeterEntry()
            {
                Id = id,
                Type = type,
                SerialNumber = serial
            };
        }

        public int GetNextAvailableId(int first = 0)
        {
            // Candidates run from first over (largest id + 2) numbers; ids 0, 1, 3 give 0 to 4 and
            // return 2, ids 0, 1, 2 return 3, and an empty list returns 0. If no candidate is
            // free, FirstOrDefault returns 0.
            var ids = _items.Select(item => item.Id).OrderBy(id => id).ToArray();
            int maxDistance = (ids.LastOrDefault()) + 2;
            var availableIds = Enumerable.Range(first, maxDistance).Except(ids);
            return availableIds.FirstOrDefault();
        }

        public KnownMeterEntry GetFixedSite(string host, ushort port)
        {
            return _items.FirstOrDefault(d => d.ActiveHost == host && d.ActivePort == port && d.FixedSite);
        }

        public KnownMeterEntry GetUnresolvedNonFixedSite(string host, ushort? port)
        {
            KnownMeterEntry ret = null;
            try
            {
                // A null port makes port.Value throw; that is caught and logged, and null is
                // returned.
                ret = _items?.FirstOrDefault(d => d != null && d.ActiveHost == host && d.ActivePort == port.Value && d.IsUnresolved() && !d.FixedSite);
            }
            catch (Exception ex)
            {
                var msg = $"EXCEPTION: {ex.ToFullExceptionString()}";
                _log.Write(LogLevel.Error, msg);
            }

            return ret;
        }

        public KnownMeterEntry GetUnresolvedFixedSite(string host, ushort port)
        {
            // Like GetUnresolvedNonFixedSite but limited to fixed-site entries and with no
            // exception handling.
            return _items.FirstOrDefault(d => d.ActiveHost == host && d.ActivePort == port && d.IsUnresolved() && d.FixedSite);
        }

        public virtual void Add(KnownMeterEntry entry)
        {
            // Ids are not checked here; CreateEntry is where a free id is picked, and nothing is
            // written until SerializeItems runs.
            _items.Add(entry);
        }

        public virtual bool Remove(KnownMeterEntry entry)
        {
            // By reference: a duplicate equals its original (same type and serial number).
            return _items.RemoveAll(e => ReferenceEquals(e, entry)) > 0;
        }
    }
}
