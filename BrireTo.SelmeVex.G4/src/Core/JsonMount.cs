/*
 * Wraps a JSON status object that SetStatus merges into and then broadcasts. Each change the
 * object reports is re-raised as StatusUpdated, with the mount as sender. MapSettings makes one
 * mount adopt another's object, so both hold the same data.
 */
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.MetaData;
using BrireTo.SDK.LorvaDex.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;

namespace BrireTo.SelmeVex.G4.Core
{
    public class JsonMount : IDisposable
    {
        /// <summary>
        /// This static counter is shared by all instances, and each new mount takes the next value
        /// as its _id, starting at 1.
        /// </summary>
        private static int _count;
        private int _id;
        private BatchJsonObject _status;
        private readonly ILogFile _generalLog;
        private bool isDisposed = false;

        public JsonMount(ILogProvider logProvider)
        {
            _generalLog = logProvider.GetLog(LogType.GeneralLog);
            _id = ++_count;
            _status = new BatchJsonObject();
            _status.SupressableChanged += Status_CollectionChanged;
        }

        public JContainer Status { get { return _status; } }

        private void Status_CollectionChanged(object sender, EventArgs e)
        {
            StatusUpdated?.Invoke(this, e);
        }

        public void SetStatus(JContainer status)
        {
            try
            {
                // Union mode combines arrays without repeating items already present.
                _status.Merge(status, new JsonMergeSettings()
                {
                    MergeArrayHandling = MergeArrayHandling.Union,
                });

                // A merge that throws is logged, and no broadcast follows it.
                _status.BroadcastChanged();
            }
            catch(Exception ex)
            {
                _generalLog.Error(ex, LogLevel.Error);
            }
        }

        public void MapSettings(JsonMount jm)
        {
            // Unhooking first stops the replaced object from raising StatusUpdated on this mount.
            _status.SupressableChanged -= Status_CollectionChanged;
            this._status = jm._status;
            _status.SupressableChanged += Status_CollectionChanged;
        }

        public event EventHandler StatusUpdated;

        protected virtual void Dispose(bool disposing)
        {
            if (!isDisposed)
            {
                if (disposing)
                {
                    if (_status != null)
                    {
                        _status.SupressableChanged -= Status_CollectionChanged;
                        // If MapSettings shared this object, the other mount loses it as well.
                        _status.Dispose();
                        _status = null;
                    }
                }
                isDisposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
    }
}
