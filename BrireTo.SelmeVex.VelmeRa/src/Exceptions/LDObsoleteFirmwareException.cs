/*
 * Exception type marked for serialization with the usual constructors, each passing its arguments
 * straight to Exception and adding no state of its own.
 */
using System;
using System.Runtime.Serialization;

namespace BrireTo.SelmeVex.VelmeRa.Exceptions
{
    [Serializable]
    public class LDObsoleteFirmwareException : Exception
    {
        public LDObsoleteFirmwareException()
        {
        }

        public LDObsoleteFirmwareException(string message) : base(message)
        {
        }

        public LDObsoleteFirmwareException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Rebuilds the exception from serialized data.
        /// </summary>
        protected LDObsoleteFirmwareException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
