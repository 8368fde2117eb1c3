/*
 * Hands out an ILogFile for each LogType. The two legacy methods write entries or errors directly
 * and are marked Obsolete, so any call to them raises a compiler warning.
 */
using System;
using BrireTo.SDK.LorvaDex.Core;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    public interface ILogProvider
    {
        ILogFile GetLog(LogType type);

        [Obsolete("This is for legacy support, do not call directly!")]
        void WriteLog(Func<string> entry, LogType type = LogType.GeneralLog, LogLevel logLevel = LogLevel.Critical, LogOutputType writeOutput = LogOutputType.LogFile);
        
        [Obsolete("This is for legacy support, do not call directly!")]
        void Error(Exception ex, LogType logType = LogType.GeneralLog, LogLevel logLevel = LogLevel.Error);
    }
}
