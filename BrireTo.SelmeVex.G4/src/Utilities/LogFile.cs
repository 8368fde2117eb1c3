#define LOG
using System.Windows;
using System.Windows.Forms;
using BrireTo.SelmeVex.VelmeRa.Utilities;
using System;
using System.IO;
using System.Linq;

namespace BrireTo.SelmeVex.G4.Utilities
{
    public static class LogFile
    {
        #region [Methodes]

        private static bool _consoleLog = false;
        public static bool ConsoleLog
        {
            get { return _consoleLog; }
            set
            {
                if (value != _consoleLog)
                {
                    _consoleLog = value;

                    if (_consoleLog)
                    {
                        ConsoleHelper.AttachConsole(-1); //-1 = ATTACH_PARENT_PROCESS
                        System.Windows.Application.Current.Exit += App_Exit;

                    }
                }
            }
        }

        private static void App_Exit(object sender, ExitEventArgs e)
        {
            if (ConsoleLog)
                SendKeys.SendWait("{ENTER}");
        }

        private static string _filePath = App.DefExportLogFilePath;

        /// <summary>
        /// This method will write log.
        /// </summary>
        /// <param name="entry">A string message to write to the log file.</param>
        /// <param name="excMsg">A string message representing the exception that occurred.</param>
        public static void WriteLog(string entry, string excMsg)
        {
#if LOG
            WriteLog(entry + Environment.NewLine + excMsg);
#endif
        }

        /// <summary>
        /// This method will write log.
        /// </summary>
        /// <param name="entry">A string message to write to the log file.</param>
        public static void WriteLog(string entry)
        {
#if LOG
            if (!Directory.Exists(_filePath))
            {
                Directory.CreateDirectory(_filePath);
            }

            try
            {
                using (StreamWriter sw = File.AppendText(Path.Combine(_filePath, "LogFile.txt")))
                {
                    sw.WriteLine(DateTime.Now.ToLongDateString() + "  " + DateTime.Now.ToLongTimeString() + " - " + entry);
                    sw.Flush();
                }
            }
            catch 
            { 
            }
#endif
            ConsoleHelper.WriteLine(entry);
        }

        public static void WriteUpgradeLog(string entry, bool clearLog = false, string serNum = "")
        {
#if LOG
            try
            {
                if (!Directory.Exists(_filePath))
                {
                    Directory.CreateDirectory(_filePath);
                }

                if (clearLog)
                {
                    try
                    {
                        File.Delete(Path.Combine(_filePath, "UpgradeLogFile.txt"));
                    }
                    catch { }
                }

                if (!string.IsNullOrEmpty(serNum))
                    serNum = "  SN:" + serNum;

                using (StreamWriter sw = File.AppendText(Path.Combine(_filePath, "UpgradeLogFile.txt")))
                {
                    sw.WriteLine(DateTime.Now.ToLongDateString() + "  " + DateTime.Now.ToLongTimeString() + serNum + " - " + entry);
                    sw.Flush();
                }
            }
            catch 
            {
            }
#endif
            ConsoleHelper.WriteLine(entry);
        }

        public static void WriteConnectionsLog(string entry, bool clearLog = false)
        {
#if LOG
            try
            {
                if (!Directory.Exists(_filePath))
                {
                    Directory.CreateDirectory(_filePath);
                }

                if (clearLog)
                {
                    try
                    {
                        int i = 1;
                        bool moved = false;
                        string from = Path.Combine(_filePath, @"ConnectionsLogFile.txt");
                        while(!moved)
                        {
                            string to = Path.Combine(_filePath, "ConnectionsLogFile" + i + ".txt.");
                            if(!File.Exists(to))
                            {
                                File.Copy(from, to);
                                moved = true;
                            }
                            else
                            {
                                i += 1;
                            }
                        }
                        File.Delete(from);
                    }
                    catch { }
                    try
                    {
                        var directory = new DirectoryInfo(_filePath);
                        foreach(var file in directory.GetFiles("ConnectionsLogFile*.txt").Where(file => DateTime.UtcNow - file.CreationTimeUtc > TimeSpan.FromDays(20)))
                        {
                            file.Delete();
                        }
                    }
                    catch { }
                }

                using (StreamWriter sw = File.AppendText(Path.Combine(_filePath, "ConnectionsLogFile.txt")))
                {
                    sw.WriteLine(DateTime.Now.ToLongDateString() + "  " + DateTime.Now.ToLongTimeString() + " - " + entry);
                    sw.Flush();
                }
            }
            catch 
            {
            }
#endif
            ConsoleHelper.WriteLine(entry);
        }

        public static void WriteCommandLineLog(string entry, bool clearLog = false, bool newlineBefore = false)
        {
#if LOG
            WriteCmdLineLog("CommandLineLog.txt", entry, clearLog, newlineBefore);

#endif
            if (ConsoleLog)
            {
                if (newlineBefore)
                    Console.WriteLine("");
                Console.WriteLine(entry);
            }
        }

        private static void WriteCmdLineLog(string logName, string entry, bool clearLog = false, bool newlineBefore = false)
        {
            try
            {
#if LOG
                if (!Directory.Exists(_filePath))
                {
                    Directory.CreateDirectory(_filePath);
                }

                if (clearLog)
                {
                    try
                    {
                        File.Delete(Path.Combine(_filePath, logName));
                    }
                    catch { }
                }

                using (StreamWriter sw = File.AppendText(Path.Combine(_filePath, logName)))
                {
                    if (newlineBefore)
                        sw.WriteLine("");
                    sw.WriteLine(DateTime.Now.ToLongDateString() + "  " + DateTime.Now.ToLongTimeString() + " - " + entry);
                    sw.Flush();
                }
#endif
            }
            catch { }

            ConsoleHelper.WriteLine(entry);
        }


        #endregion

    }
}
