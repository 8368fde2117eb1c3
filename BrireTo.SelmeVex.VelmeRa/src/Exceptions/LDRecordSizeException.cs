/*
 * Serializable exception with the usual four constructors, each forwarding its message, inner
 * exception or serialization data to the Exception base.
 */
using System;
using System.Runtime.Serialization;

namespace BrireTo.SelmeVex.VelmeRa.Exceptions
{
    [Serializable]
    public class LDRecordSizeException : Exception
    {
        public LDRecordSizeException()
        {
        }

        public LDRecordSizeException(string message) : base(message)
        {
        }

        public LDRecordSizeException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected LDRecordSizeException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
