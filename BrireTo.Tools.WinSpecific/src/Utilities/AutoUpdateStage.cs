/*
 * Gathers pending firmware and document updates, each pairing a local and a remote versioned entry
 * under a key. The stage holds both lists and the two indexes, reports whether any update exists,
 * and builds a tab-indented listing of them.
 */
using BrireTo.SDK.LorvaDex.Services;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrireTo.Tools.WinSpecific.Utilities
{
    public class AutoUpdateItem<T>
    {
        public VersionedFileEntry Local { get; set; }
        public VersionedFileEntry Remote { get; set; }
        public T Key { get; set; }
        public AutoUpdateItem(VersionedFileEntry local, VersionedFileEntry remote, T key)
        {
            Local = local;
            Remote = remote;
            Key = key;
        }
        public override string ToString()
        {
            // A null Local marks a file with no local copy, so only the remote name is shown.
            // Remote is dereferenced in both branches and must be set.
            if (Local is not null)
            {
                return $"{Remote.FileName} ({Local?.Revision} -> {Remote.Revision})";
            }
            else
            {
                return Remote.FileName;
            }
        }
    }
    public class AutoUpdateStage
    {
        public IList<AutoUpdateItem<string>> FwToUpdate { get; } = new List<AutoUpdateItem<string>>();
        public IList<AutoUpdateItem<string>> DocsToUpdate { get; } = new List<AutoUpdateItem<string>>();

        public VersionedFileIndex? Local { get; set; }
        public VersionedFileIndex? Remote { get; set; }
        public string UpdateListMsg
        {
            // Firmware entries come first, then documents, one per line. Two empty lists give an
            // empty string.
            get => string.Join(Environment.NewLine, FwToUpdate.Select(u => $"\t{u}").Concat(DocsToUpdate.Select(u => $"\t{u}")));
        }
        public bool HasUpdates => FwToUpdate.Count > 0 || DocsToUpdate.Count > 0;
    }
}
