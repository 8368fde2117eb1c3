/*
 * One log entry: its level, message, timestamp and calling stack frame, with ToString redeclared.
 */
using System;
using System.Diagnostics;

using BrireTo.SDK.LorvaDex.Core;

namespace BrireTo.SDK.LorvaDex.Interface
{
    public interface ILogData
    {
        LogLevel Level { get; set; }
        StackFrame Caller { get; set; }
        string Message { get; set; }
        DateTime Date { get; set; }

        string ToString();
    }
}
