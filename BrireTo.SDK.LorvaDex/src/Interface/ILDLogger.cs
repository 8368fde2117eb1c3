/*
 * A logger contract holding a Level, a File and an Output callback, with one writing method per
 * severity from Trace to Fatal.
 */
using System;
using BrireTo.SDK.LorvaDex.Core;

namespace BrireTo.SDK.LorvaDex.Interface
{
    public interface ILDLogger
    {
        LogLevel Level { get; set; }
        string File { get; set; }
        Action<ILogData, string> Output { get; set; } // string => already serialized ToString() message

        void Trace(string message);
        void Debug(string message);
        void Info(string message);
        void Warn(string message);
        void Error(string message);
        void Fatal(string message);
    }
}
