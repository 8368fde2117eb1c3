/*
 * Declares an exception type with only a parameterless constructor and no extra data.
 */
using System;

namespace BrireTo.SDK.LDConnectionStd.Utilities
{
    public class ConnectionClosedException : Exception
    {
        public ConnectionClosedException()
        { }
    }
}
