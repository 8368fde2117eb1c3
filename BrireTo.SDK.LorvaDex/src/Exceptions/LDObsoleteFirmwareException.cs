/*
 * Serializable exception type with the three standard constructors, adding no data beyond the
 * message and the inner exception.
 */
namespace BrireTo.SDK.LorvaDex.Exceptions;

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
}
