/*
 * A JObject that records whether its content collection changed and raises SupressableChanged only
 * when BroadcastChanged is called, so callers can make many edits and announce them once.
 */
using System;
using System.Collections.Specialized;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    public class BatchJsonObject : JObject, IDisposable
    {
        private bool changed;
        private bool isDisposed;

        public BatchJsonObject() : base()
        {
            CollectionChanged += JSupressableContainer_CollectionChanged;
        }

        private void JSupressableContainer_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            changed = true;
        }

        public event EventHandler SupressableChanged;

        /// <summary>
        /// The changed flag is never cleared, so after the first change every call raises the
        /// event.
        /// </summary>
        public void BroadcastChanged()
        {
            if (changed)
            {
                SupressableChanged?.Invoke(this, new EventArgs());
            }
        }


        /// <summary>
        /// Disposing only unhooks the change handler; later edits no longer mark the object
        /// changed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!isDisposed)
            {
                if (disposing)
                {
                    CollectionChanged -= JSupressableContainer_CollectionChanged;
                }

                isDisposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
        }
    }


}
