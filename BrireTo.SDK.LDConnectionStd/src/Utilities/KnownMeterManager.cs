using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace BrireTo.SDK.LDConnectionStd.Utilities
{
    /// <summary>
    /// The known meter list as the monitors and the connection server change it: entries are added when
    /// meters are discovered or resolved, edited on the user's request, and each change is written back
    /// to knownmeterlist.json and announced through the events below.
    /// </summary>
    public class KnownMeterManager : KnownMeterReader
    {
        public event EventHandler<KnownMeterEntry> Added;
        public event EventHandler<KnownMeterEntry> Changed;
        public event EventHandler<KnownMeterEntry> NicknameChanged;
        public event EventHandler<KnownMeterEntry> NeedUserFieldChecked;
        public event EventHandler<KnownMeterEntry> Hidden;
        public event EventHandler<KnownMeterEntry> Unhidden;
        public event EventHandler<KnownMeterEntry> Forgotten;
        public event EventHandler<KnownMeterEntry> Resolved;
        public event EventHandler<KnownMeterEntry> Discovered;
        public event EventHandler<DuplicateResolutionEventArgs> DuplicateFound;

        public KnownMeterManager(IPersistenceManager persistenceManager, IDataStoreProvider dataStoreProvider, ILogProvider logProvider)
            : base(persistenceManager, dataStoreProvider, logProvider)
        {
        }

        /// <summary>
        /// Brings the list on disk to the current format: it is read (repairing and de-duplicating
        /// as reading does) and written back in full.
        /// </summary>
        public void Convert()
        {
            InitializeItems();
            SerializeItems(true);
        }

        // The user-field check looks at the previous LastSeen, so it is raised before the stamp moves on.
        private void Seen(KnownMeterEntry entry)
        {
            NeedUserFieldChecked?.Invoke(this, entry);
            entry.UpdateLastSeen();
        }

        private bool IsExcluded(KnownMeterEntry entry) => entry.Hidden || (Excluded?.Contains(entry.Id) ?? false);

        /// <summary>
        /// Returns the id of the non-fixed-site entry for this meter, adding one when none exists.
        /// </summary>
        public int AddDiscovered(MeterType type, string serialNumber)
        {
            KnownMeterEntry entry;
            var isNew = false;
            lock (Items)
            {
                entry = GetNonFixedSite(type, serialNumber);
                if (entry == null)
                {
                    entry = CreateEntry(type, serialNumber);
                    Add(entry);
                    isNew = true;
                }
                Seen(entry);
            }
            if (isNew)
            {
                Discovered?.Invoke(this, entry);
            }
            SerializeItems();
            return entry.Id;
        }

        /// <summary>
        /// An entry the list already holds is not added again: the device panel adds what Discovered and
        /// Resolved report, and on mobile its list is this one.
        /// </summary>
        public override void Add(KnownMeterEntry entry)
        {
            lock (Items)
            {
                if (GetEntry(entry.Id) == null) base.Add(entry);
            }
        }

        /// <summary>
        /// A meter is reported unless its entry (or the unresolved entry standing for it) is hidden or
        /// excluded; a meter with no entry yet is reported.
        /// </summary>
        public bool ShouldReportNonFixedSite(MeterType type, string serialNumber, KnownMeterEntry unresolved = null)
        {
            var entry = GetNonFixedSite(type, serialNumber) ?? unresolved;
            return entry == null || !IsExcluded(entry);
        }

        /// <summary>
        /// Only a fixed site the list holds, and that is neither hidden nor excluded, is reported.
        /// </summary>
        public bool ShouldReportFixedSite(string host, ushort port)
        {
            var entry = GetFixedSite(host, port);
            return entry != null && !IsExcluded(entry);
        }

        /// <summary>
        /// An unresolved entry that turns out to be a meter the list already holds is dropped in
        /// favour of the original.
        /// </summary>
        public void ResolveDuplicate(KnownMeterEntry match, KnownMeterEntry unresolved)
        {
            if (unresolved == null || match == null || unresolved.Id < 0 || unresolved.Id == match.Id)
            {
                return;
            }
            bool removed;
            lock (Items)
            {
                removed = Items.Contains(unresolved) && Remove(unresolved);
            }
            if (removed)
            {
                DuplicateFound?.Invoke(this, new DuplicateResolutionEventArgs { OriginalID = match.Id, DuplicateID = unresolved.Id });
                SerializeItems();
            }
        }

        /// <summary>
        /// The entry takes the host, port and scheme the meter was last reached at.
        /// </summary>
        public int UpdateEntryStaticRoute(KnownMeterEntry match, KnownMeterEntry route)
        {
            var changed = match.ActiveHost != route.ActiveHost || match.ActivePort != route.ActivePort || match.ActiveSecure != route.ActiveSecure;
            match.ActiveHost = route.ActiveHost;
            match.ActivePort = route.ActivePort;
            match.ActiveSecure = route.ActiveSecure;
            Seen(match);
            if (changed)
            {
                Changed?.Invoke(this, match);
            }
            SerializeItems();
            return match.Id;
        }

        public int AddResolved(MeterType type, string serialNumber, string host, ushort port, bool secure)
        {
            KnownMeterEntry entry;
            lock (Items)
            {
                entry = CreateEntry(type, serialNumber);
                entry.ActiveHost = host;
                entry.ActivePort = port;
                entry.ActiveSecure = secure;
                Add(entry);
                Seen(entry);
            }
            Resolved?.Invoke(this, entry);
            SerializeItems();
            return entry.Id;
        }

        /// <summary>
        /// Gives an entry its meter type and serial number once the meter has answered.
        /// </summary>
        public int Resolve(int id, MeterType type, string serialNumber)
        {
            var entry = GetEntry(id);
            if (entry == null)
            {
                return 0;
            }
            entry.Type = type;
            entry.SerialNumber = serialNumber;
            Seen(entry);
            Resolved?.Invoke(this, entry);
            SerializeItems();
            return id;
        }

        /// <summary>
        /// Returns true when the fixed site now answers as another meter than the list held.
        /// </summary>
        public bool UpdateFixedSite(int id, MeterType type, string serialNumber)
        {
            var entry = GetEntry(id);
            if (entry == null)
            {
                return false;
            }
            var changed = entry.Type != type || entry.SerialNumber != serialNumber;
            entry.Type = type;
            entry.SerialNumber = serialNumber;
            Seen(entry);
            if (changed)
            {
                Changed?.Invoke(this, entry);
            }
            SerializeItems();
            return changed;
        }

        public void Exclude(int id)
        {
            Excluded?.Add(id);
        }

        public Task Include(int id)
        {
            Excluded?.Remove(id);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Adds a host to monitor; an entry already standing for that endpoint is kept and its id returned.
        /// </summary>
        public int MonitorItem(string host, ushort port, bool? secure, int parentId = 0, bool fixedSite = false, string nickname = "")
        {
            KnownMeterEntry entry;
            lock (Items)
            {
                entry = fixedSite ? GetFixedSite(host, port) : GetUnresolvedNonFixedSite(host, port);
                if (entry != null)
                {
                    return entry.Id;
                }
                entry = CreateEntry(MeterType.Unknown, null);
                entry.ActiveHost = host;
                entry.ActivePort = port;
                entry.ActiveSecure = secure;
                entry.ProjectId = parentId;
                entry.FixedSite = fixedSite;
                entry.Nickname = nickname;
                Add(entry);
            }
            SerializeItems();
            Added?.Invoke(this, entry);
            return entry.Id;
        }

        public void UpdateTcpItem(int id, string host, ushort port, bool? secure, bool fixedSite = false)
        {
            var entry = GetEntry(id);
            if (entry == null)
            {
                return;
            }
            entry.ActiveHost = host;
            entry.ActivePort = port;
            entry.ActiveSecure = secure;
            entry.FixedSite = fixedSite;
            SerializeItems();
            Changed?.Invoke(this, entry);
        }

        /// <summary>
        /// Puts the entry into the given project, just before the target entry in the list.
        /// </summary>
        public void MoveItem(int id, int targetId, int projectId)
        {
            lock (Items)
            {
                var entry = GetEntry(id);
                if (entry == null)
                {
                    return;
                }
                entry.ProjectId = projectId;
                var target = GetEntry(targetId);
                if (target != null && target != entry)
                {
                    Items.Remove(entry);
                    Items.Insert(Items.IndexOf(target), entry);
                }
            }
            SerializeItems(true);
        }

        public void UpdateItemsList(int oldIndex, int newIndex)
        {
            lock (Items)
            {
                if (oldIndex < 0 || oldIndex >= Items.Count || newIndex < 0 || newIndex >= Items.Count)
                {
                    return;
                }
                var entry = Items[oldIndex];
                Items.RemoveAt(oldIndex);
                Items.Insert(newIndex, entry);
            }
            SerializeItems(true);
        }

        public void ForgetItem(int id)
        {
            var entry = GetEntry(id);
            if (entry != null && Remove(entry))
            {
                Excluded?.Remove(id);
                SerializeItems();
                Forgotten?.Invoke(this, entry);
            }
        }

        public void HideItem(int id)
        {
            var entry = GetEntry(id);
            if (entry != null)
            {
                entry.Hidden = true;
                SerializeItems();
                Hidden?.Invoke(this, entry);
            }
        }

        public void UnhideItem(int id)
        {
            var entry = GetEntry(id);
            if (entry != null)
            {
                entry.Hidden = false;
                SerializeItems();
                Unhidden?.Invoke(this, entry);
            }
        }

        public void NicknameItem(int id, string nickname)
        {
            var entry = GetEntry(id);
            if (entry != null)
            {
                entry.Nickname = nickname;
                SerializeItems();
                NicknameChanged?.Invoke(this, entry);
            }
        }
    }
}
