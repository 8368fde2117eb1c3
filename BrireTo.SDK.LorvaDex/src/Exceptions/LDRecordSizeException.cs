/*
 * Serializable exception with the three standard constructors; it adds no members beyond what
 * Exception already carries.
 */
namespace BrireTo.SDK.LorvaDex.Exceptions;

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
}
