/*
 * Discards all logging. Every log type maps to the same NullLogger, and every write or error call
 * returns without running the message delegate.
 */
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Utilities;
using System;
using LogType = BrireTo.SDK.LorvaDex.Core.LogType;

namespace DrariTec.Utilities
{
    public class NullLogProvider : ILogProvider
    {
        /// <summary>
        /// One instance, returned for every log type.
        /// </summary>
        private NullLogger _nullLogger = new NullLogger();

        public ILogFile GetLog(LogType type)
        {
            return _nullLogger;
        }

        /// <summary>
        /// The entry delegate is never invoked, so the cost of building the message is never paid.
        /// </summary>
        public void WriteLog(Func<string> entry, LogType type = LogType.GeneralLog, LogLevel logLevel = LogLevel.Info)
        {
            
        }

        public void WriteLog(Func<string> entry, LogType type = LogType.GeneralLog, LogLevel logLevel = LogLevel.Info, LogOutputType writeOutput = LogOutputType.LogFile)
        {
            
        }

        public void Error(Exception ex, LogType logType = LogType.GeneralLog, LogLevel logLevel = LogLevel.Error)
        {
            
        }

        /// <summary>
        /// Sink handed to GetLog callers; every overload ignores its input.
        /// </summary>
        private class NullLogger : ILogFile
        {
            public void Error(Exception ex, LogLevel level = LogLevel.Error)
            {

            }

            public void Write(LogLevel level, Func<string> msg)
            {
                
            }

            public void Write(LogLevel level, string msg)
            {
                
            }

            public void Write(LogLevel level, Func<string> msg, LogOutputType writeOutput = LogOutputType.LogFile)
            {
                
            }

            public void Write(LogLevel level, string msg, LogOutputType writeOutput = LogOutputType.LogFile)
            {
                
            }
        }
    }
}
