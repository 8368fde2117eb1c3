/*
 * A Collection<T> whose changes raise the standard CollectionChanged and PropertyChanged
 * notifications and are also recorded in pending added and removed lists. Whenever Batch is false,
 * those lists are handed off in one BatchCollectionChanged event. Outside a gate, each change
 * therefore gets its own batch event, while changes inside Gate() are delivered together when the
 * gate is disposed. Suspend() stops both the notifications and the recording for inserts and
 * removes. While an item is held, its own PropertyChanged events are forwarded through the
 * collection.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    /// <summary>
    /// An observable collection where updates during a batch operation result in one notification vs many.
    /// This is recommended for when you want to put something in the UI, but the update is asynchronous
    /// and may happen in bursts.
    /// </summary>
    /// <example>
    /// transactions = new BatchObservableCollection<int>();
    /// using (transactions.Gate())
    /// {
    ///     for(var i = 0; i < 10; i++)
    ///     {
    ///         transactions.Add(i);
    ///     }
    /// }
    /// // Alternatively
    /// using (transactions.Suspend())
    /// {
    ///     // This collection won't send any notifications
    /// }
    /// </example>
    public class BatchObservableCollection<T> : Collection<T>, INotifyCollectionChanged, INotifyPropertyChanged
    {
        public event NotifyBatchCollectionChangedEventHandler<T> BatchCollectionChanged;

        public event NotifyCollectionChangedEventHandler CollectionChanged;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// When true, InsertItem and RemoveItem skip both notifications and recording; ClearItems
        /// still notifies but does not record, and SetItem does not check it.
        /// </summary>
        public bool Suspended { get; set; }

        /// <summary>
        /// Setting false flushes pending changes at once. Gates keep no count, so disposing an
        /// inner gate ends the batch while an outer one is still open.
        /// </summary>
        public bool Batch
        {
            get
            {
                return _batch;
            }

            private set
            {
                _batch = value;

                if (!value)
                {
                    NotifyBatchCollectionChanged();
                }
            }
        }

        public BatchObservableCollection()
        {
        }

        public BatchObservableCollection(IEnumerable<T> items)
        {
            AddRange(items);
        }

        /// <summary>
        /// These lists are swapped out rather than cleared, so a handler receives lists that are no
        /// longer written to.
        /// </summary>
        private List<T> _added = new List<T>();
        private List<T> _removed = new List<T>();
        private readonly System.Threading.Lock _syncLock = new System.Threading.Lock();
        private bool _batch = false;

        /// <summary>
        /// Raises nothing when both lists are empty; the lists are swapped under the lock, and the
        /// event is raised after the lock is released.
        /// </summary>
        private void NotifyBatchCollectionChanged()
        {
            List<T> removed, added;
            using (_syncLock.EnterScope())
            {
                if (_removed.Count == 0 && _added.Count == 0)
                {
                    return;
                }
                removed = _removed;
                added = _added;
                _removed = new List<T>();
                _added = new List<T>();
            }

            BatchCollectionChanged?.Invoke(this, new BatchCollectionUpdateEventArgs<T>
            {
                Removed = removed,
                Added = added
            });
        }

        protected override void InsertItem(int index, T item)
        {
            if (item is INotifyPropertyChanged npc)
            {
                npc.PropertyChanged += Npc_PropertyChanged;
            }

            base.InsertItem(index, item);

            if (!Suspended)
            {
                // "Item[]" is the indexer property name that bindings listen for.
                PropertyChanged?.Invoke(this, new(nameof(Count)));
                PropertyChanged?.Invoke(this, new("Item[]"));
                CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, item, index));

                using (_syncLock.EnterScope())
                {
                    _added.Add(item);
                }

                // Outside a batch, a single Add yields a BatchCollectionChanged event with one
                // added item.
                if (!Batch)
                {
                    NotifyBatchCollectionChanged();
                }
            }
        }

        /// <summary>
        /// Forwards the event with the item, not the collection, as the sender.
        /// </summary>
        private void Npc_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            PropertyChanged?.Invoke(sender, e);
        }

        /// <summary>
        /// Adding 3 items raises 3 CollectionChanged events but, when no batch is already open, one
        /// BatchCollectionChanged event with all 3 added.
        /// </summary>
        public void AddRange(IEnumerable<T> items)
        {
            using (Gate())
            {
                foreach (var item in items)
                {
                    Add(item);
                }
            }
        }

        /// <summary>
        /// Collection.Remove drops the first equal element; items that are not present are skipped.
        /// </summary>
        public void RemoveRange(IEnumerable<T> items)
        {
            using (Gate())
            {
                foreach (var item in items)
                {
                    Remove(item);
                }
            }
        }

        protected override void RemoveItem(int index)
        {
            // Read before removal so the item can be unsubscribed and reported.
            var item = this[index];

            if (item is INotifyPropertyChanged npc)
            {
                npc.PropertyChanged -= Npc_PropertyChanged;
            }

            base.RemoveItem(index);

            if (!Suspended)
            {
                PropertyChanged?.Invoke(this, new(nameof(Count)));
                PropertyChanged?.Invoke(this, new("Item[]"));
                CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, item, index));

                using (_syncLock.EnterScope())
                {
                    _removed.Add(item);
                }

                if (!Batch)
                {
                    NotifyBatchCollectionChanged();
                }
            }
        }

        protected override void ClearItems()
        {
            // Snapshot taken before the base clear so that the removed items can still be
            // unsubscribed and reported.
            var cleared = new List<T>(this);
            foreach (var item in cleared)
            {
                if (item is INotifyPropertyChanged npc)
                {
                    npc.PropertyChanged -= Npc_PropertyChanged;
                }
            }

            base.ClearItems();
            // These notifications are raised even when Suspended; the Reset event carries no
            // items, so only the batch event lists what was cleared.
            PropertyChanged?.Invoke(this, new(nameof(Count)));
            PropertyChanged?.Invoke(this, new("Item[]"));
            CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));

            if (!Suspended)
            {
                using (_syncLock.EnterScope())
                {
                    _removed.AddRange(cleared);
                }

                if (!Batch)
                {
                    NotifyBatchCollectionChanged();
                }
            }
        }

        /// <summary>
        /// A replace is recorded as one addition and one removal: setting index 0 from a to b
        /// reports Added [b] and Removed [a].
        /// </summary>
        protected override void SetItem(int index, T item)
        {
            var old = this[index];
            if (item is INotifyPropertyChanged npc)
            {
                npc.PropertyChanged += Npc_PropertyChanged;
            }

            if (old is INotifyPropertyChanged npcOld)
            {
                npcOld.PropertyChanged -= Npc_PropertyChanged;
            }

            base.SetItem(index, item);
            CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace, item, old, index));
            using (_syncLock.EnterScope())
            {
                _added.Add(item);
                _removed.Add(old);
            }

            if (!Batch)
            {
                NotifyBatchCollectionChanged();
            }
        }

        public IDisposable Suspend()
        {
            return new SuspendGate(this);
        }

        public IDisposable Gate()
        {
            return new BatchGate(this);
        }

        /// <summary>
        /// Returns a plain object, so the batch cannot be ended early; it ends after the delay on a
        /// thread-pool thread, and the flush is raised there.
        /// </summary>
        public object Gate(int milliseconds)
        {
            return new BatchTimerGate(this, milliseconds);
        }

        private class BatchGate : IDisposable
        {
            private readonly BatchObservableCollection<T> _parent;

            public BatchGate(BatchObservableCollection<T> parent)
            {
                _parent = parent;
                _parent.Batch = true;
            }

            public void Dispose()
            {
                _parent.Batch = false;
            }
        }

        private class SuspendGate : IDisposable
        {
            private readonly BatchObservableCollection<T> _parent;

            public SuspendGate(BatchObservableCollection<T> parent)
            {
                _parent = parent;
                _parent.Suspended = true;
            }

            public void Dispose()
            {
                _parent.Suspended = false;
            }
        }

        private class BatchTimerGate
        {
            private readonly BatchObservableCollection<T> _parent;

            public BatchTimerGate(BatchObservableCollection<T> parent, int milliseconds)
            {
                _parent = parent;
                _parent.Batch = true;
                Task.Run(async () =>
                {
                    await Task.Delay(milliseconds);
                    _parent.Batch = false;
                });
            }
        }
    }
}
