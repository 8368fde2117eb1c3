using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Utilities;
using System;

namespace DrariTec.Utilities
{
    public class NullLogProvider : ILogProvider
    {
        private NullLogger _nullLogger = new NullLogger();

        public ILogFile GetLog(LogType type)
        {
            return _nullLogger;
        }

        public void WriteLog(Func<string> entry, LogType type = LogType.Service, LogLevel logLevel = LogLevel.Info)
        {
            
        }

        public void WriteLog(Func<string> entry, LogType type = LogType.Service, LogLevel logLevel = LogLevel.Info, LogOutputType writeOutput = LogOutputType.File)
        {
            
        }

        public void Error(Exception ex, LogType logType = LogType.Service, LogLevel logLevel = LogLevel.Error)
        {
            
        }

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

            public void Write(LogLevel level, Func<string> msg, LogOutputType writeOutput = LogOutputType.File)
            {
                
            }

            public void Write(LogLevel level, string msg, LogOutputType writeOutput = LogOutputType.File)
            {
                
            }
        }
    }
}
