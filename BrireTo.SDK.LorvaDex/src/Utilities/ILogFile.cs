/*
 * One log target: writes plain or Func-supplied messages at a level to an output type, and logs
 * exceptions at Error level by default.
 */
using System;
using BrireTo.SDK.LorvaDex.Core;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    public interface ILogFile
    {
        void Write(LogLevel level, Func<string> msg, LogOutputType writeOutput = LogOutputType.LogFile);
        void Write(LogLevel level, string msg, LogOutputType writeOutput = LogOutputType.LogFile);
        void Error(Exception ex, LogLevel level = LogLevel.Error);
    }
}
