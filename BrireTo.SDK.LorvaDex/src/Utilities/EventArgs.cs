using System;
using System.Threading;
using System.Net.Http;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    public class ProgressEventArgs : EventArgs
    {
        public string Message { get; set; }
        public int Percent { get; set; }
        public int Count { get; set; }
        public int Total { get; set; }

        /// <summary>
        /// Every value defaults to empty or zero, so callers can set only what they know.
        /// </summary>
        public ProgressEventArgs(string msg = null, int percent = 0, int count = 0, int total = 0)
        {
            Message = msg;
            Percent = percent;
            Count = count;
            Total = total;
        }
    }

    public class DuplicateResolutionEventArgs : EventArgs
    {
        public int DuplicateID { get; set; }
        public int OriginalID { get; set; }
    }

    public class BatchCollectionUpdateEventArgs<T> : EventArgs
    {
        public IList<T> Removed { get; set; }
        public IList<T> Added { get; set; }
    }

    public class AnnotationChangedEventArgs : EventArgs
    {
        public AnnotChange noteChange;
    }

    public class BleAdvDataEventArgs : EventArgs
    {
        public string Id { get; set; }
        public string MeterKey { get; set; }
        public LDBleAdvData AdvData { get; set; }
    }

    public class BleDataIdEventArgs : EventArgs
    {
        public byte[] Data { get; set; }
        public string Id { get; set; }
        public bool IsConnected { get; set; }
        public bool IsAdvertisingData { get; set; }
    }

    /// <summary>
    /// Event args class for HttpRequestMessage failures. Allows user to "retry" with a new message to the maker
    /// </summary>
    public class HandleRequestFailureEventArgs : EventArgs
    {
        public string Query { get; set; }
        public byte[] Payload { get; set; }
        public HttpResponseMessage Response { get; set; }
        public CancellationToken CancelationToken { get; set; }
        /// <summary>
        /// Handlers set Retry to ask the sender to try the request again.
        /// </summary>
        public bool Retry { get; set; }
    }

    public class DeviceDetectionEventArgs : EventArgs
    {
        public MeterType MeterType { get; set; }
        public string SerialNumber { get; set; }
        public string Id { get; set; } // The IP, serialport, or credential used to find this particular meter
        public ConnectionType ConnectionType { get; set; }
        public bool AuthRequired { get; set; } // Mainly for X21 - "User" or "Administrator" only
        public KnownMeterEntry Entry { get; set; } // Id is null when "null" is sent
        public string MeterKey { get; set; } // This is the key created from the connection type and id => sn.toUpper() / id
    }

    /// <summary>
    /// This event handler class is primarily for responding to changes in the number
    /// of meters found. Added for VerifySDK-36
    /// </summary>
    public class ConnectionAggregationEventArgs : EventArgs
    {
        public int Id { get; set; }
        public ILDConnection OldConnection { get; set; }
        public ILDConnection NewConnection { get; set; }
        /// <summary>
        /// Worked out from which connections are set: only old means lost, both mean changed, only
        /// new means found. When both are null the result is also FoundConnection, from the
        /// default.
        /// </summary>
        public ConnectionAggregationType Type
        {
            get
            {
                ConnectionAggregationType t = ConnectionAggregationType.FoundConnection;
                // removal has a value for old uri and null for new uri
                if (NewConnection == null && OldConnection != null)
                {
                    t = ConnectionAggregationType.LostConnection;
                }
                else if (NewConnection != null && OldConnection != null)
                {
                    // update has a value for old uri and new uri
                    t = ConnectionAggregationType.ChangeConnection;
                }
                else if (NewConnection != null && OldConnection == null)
                {
                    t = ConnectionAggregationType.FoundConnection;
                }

                return t;
            }
        }
    }
}
