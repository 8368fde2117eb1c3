/*
 * Exception carrying an LDError code. Its message comes either from the caller or from the name of
 * the enum member.
 */
using BrireTo.SDK.LorvaDex.Core;

namespace BrireTo.SDK.LorvaDex.Exceptions;

public class LDException : Exception
{
    public LDException(LDError error) : base(ErrorString(error))
    {
        Error = error;
    }

    public LDException(int errNum) : base(ErrorString(errNum))
    {
        Error = (LDError)errNum;
    }

    public LDException(LDError error, String message) : base(message)
    {
        Error = error;
    }

    public LDException(int error, String message) : base(message)
    {
        Error = (LDError)error;
    }

    public LDError Error { get; private set; }

    public static String ErrorString(LDError error)
    {
        return Enum.GetName(typeof(LDError), error);
    }

    public static String ErrorString(int errNum)
    {
        // An integer with no matching LDError member gets a generic text instead of a name: an
        // undefined code n gives "LD ERROR [n]".
        return Enum.IsDefined(typeof(LDError), errNum) ? Enum.GetName(typeof(LDError), (LDError)errNum) : $"LD ERROR [{errNum}]";
    }

    /// <summary>
    /// Reports only the error name, not the message passed to the constructor and not the stack
    /// trace.
    /// </summary>
    public override string ToString()
    {
        return ErrorString(Error);
    }
}
