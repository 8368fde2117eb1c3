/*
 * Exception that can only be built from a message string.
 */
using System;

namespace BrireTo.SDK.LorvaDex.Exceptions;

public class ParseException : Exception
{
    public ParseException(string message) : base(message)
    {
    }
}
