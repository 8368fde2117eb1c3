/*
 * Carries event data that pairs an ILDConnection with its ConnectionState and a ConnectionEvent
 * kind; all three are set once in the constructor, and the kind is Generic when the caller leaves
 * it out.
 */
using BrireTo.SDK.LorvaDex.Interface;
using System;

namespace BrireTo.SDK.LDConnectionStd.Utilities
{
    public class ConnectionEventArgs : EventArgs
    {
        public ILDConnection Connection { get; }
        public ConnectionState State { get; }
        public ConnectionEvent Type { get; }

        public ConnectionEventArgs(ILDConnection conn, ConnectionState state, ConnectionEvent eventType = ConnectionEvent.Generic)
        {
            Connection = conn;
            State = state;
            Type = eventType;
        }
    }
}
