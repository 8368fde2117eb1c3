/*
 * Routes log calls from a static entry point to a logging provider that is looked up lazily from
 * the dependency-injection container, and only on Windows. The provider keeps one writer per log
 * type. Each writer is created on first use for a monthly file in the logs folder. A writer
 * appends timestamped lines under a lock and filters them against a per-type level that falls back
 * to a shared default. Changes to the persisted options reapply those levels to existing writers,
 * and log files past a retention age are purged when the provider is constructed. The file also
 * holds small selection wrappers and a plain data record.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using CommunityToolkit.Mvvm.DependencyInjection;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Utilities;

public class LogFileStd
{
   private const string s_logDateTimeStampFormat = "yy-MM-dd HH:mm:ss.fff";

   /// <summary>
   /// Stays null if no provider is registered, so the lookup is retried on every later call and the
   /// messages are dropped until it succeeds.
   /// </summary>
   private static ILogProvider s_instance;

   public static void WriteLog(string entry, LogType type = LogType.GeneralLog, LogLevel logLevel = LogLevel.Critical, LogOutputType writeOutput = LogOutputType.LogFile)
   {
      WriteLog(() => entry, type, logLevel, writeOutput);
   }

   public static void WriteLog(Func<string> entry, LogType type = LogType.GeneralLog, LogLevel logLevel = LogLevel.Critical, LogOutputType writeOutput = LogOutputType.LogFile)
   {
      // On any other platform every logging call silently does nothing.
      if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
      {
         if (s_instance == null)
         {
            Ioc.Default.TryGetInstance(out s_instance);
         }
         s_instance?.WriteLog(entry, type, logLevel, writeOutput);
      }
   }
   public static void Error(Exception ex, LogType logType = LogType.GeneralLog, LogLevel logLevel = LogLevel.Error)
   {
      if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
      {
         if (s_instance == null)
         {
            Ioc.Default.TryGetInstance(out s_instance);
         }
         s_instance?.Error(ex, logType, logLevel);
      }
   }
   public static void WriteLog(string entry, string excMsg)
   {
      // Joins the entry and the exception message with a line break, then logs with the
      // general-log defaults.
      WriteLog(() => entry + Environment.NewLine + excMsg);
   }

   public static void WriteLog(string entry)
   {
      WriteLog(() => entry);
   }

   public static void WriteLog(Func<string> entry)
   {
      WriteLog(entry, LogType.GeneralLog, LogLevel.Critical, LogOutputType.LogFile);
   }

   public static void WriteUpgradeLog(string entry, string serNum = "")
   {
      // With the default empty serial number the line still begins with ": ".
      WriteLog(() => serNum + ": " + entry, LogType.UpgradeLog, LogLevel.Info);
   }

   public static void WriteConnectionsLog(string entry)
   {
      WriteLog(() => entry, LogType.MeterConnectionsLog, LogLevel.Info);
   }

   public static void WriteFileExportLog(string entry)
   {
      WriteLog(entry, LogType.FileProcessing, LogLevel.Info);
   }
   public static void WriteCommandLineLog(string entry)
   {
      WriteLog(entry, LogType.CommandLineLog, LogLevel.Info);
   }
}
public class LoggingOption : EnumValueSelection<LogType>
{
   public string ToolTip => Value.GetLocalizedDisplayString(true, DisplayStringType.Tooltip);
   public EnumValueSelection<LogLevel> Level { get; set; }
   public LoggingOption(LogType type) : base(type) { }
}
public class LogProvider : ILogProvider
{
   private class LogFileWriter : ILogFile
   {
      private string _path;
      private object _lock;
      private LogProvider _parent;
      /// <summary>
      /// A null override falls back to the provider's default when read, so changes to the default
      /// reach every writer that has no override of its own.
      /// </summary>
      public LogLevel? Level
      {
         get => _level ?? _parent._defaultLogLevel;
         set
         {
            _level = value;
         }
      }
      public LogType Type { get; }
      private LogLevel? _level = LogLevel.Off;
      public LogFileWriter(LogProvider parent, string path, LogType type, LogLevel? level)
      {
         // Do not log anything during Unit Testing
         if (path.Contains("UnitTesting"))
         {
            // This forced Off lasts only until an options change reassigns Level from the stored
            // settings.
            level = LogLevel.Off;
         }

         _path = path;
         Type = type;
         _lock = new object();
         _parent = parent;
         _level = level;
      }

      public void Write(LogLevel level, string msg, LogOutputType writeOutput = LogOutputType.LogFile)
      {
         Write(level, () => msg, writeOutput);
      }
      /// <summary>
      /// The message delegate is not called while the level check rejects the entry.
      /// </summary>
      public void Write(LogLevel level, Func<string> msg, LogOutputType writeOutput = LogOutputType.LogFile)
      {
         string fullMsg = null;
         bool fileCreated = false;
         try
         {
            lock (_lock)
            {
               // An entry is written only when its level's value is no higher than the writer's
               // effective level.
               if (level <= Level)
               {
                  // Recorded before the append creates the file, so the finally block grants
                  // access only when this call created it.
                  fileCreated = !File.Exists(_path);
                  using (StreamWriter file = File.AppendText(_path))
                  {
                     fullMsg = DateTime.Now.ToString(s_logDateTimeStampFormat) + " " + msg();
                     file.WriteLine(fullMsg);
                     file.Flush();
                  }
               }
            }
         }
         catch (DirectoryNotFoundException)
         {
            // We should only check for directory existence once since Directory.CreateDirectory does nothing if it already exists
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            // The retry runs after the missing folder is created and goes through the lock and
            // level check again.
            Write(level, msg);
         }
         finally
         {
            if (fileCreated)
            {
               // Grant permission on the file for members of the users group
               _path.GrantAccessToFile();
            }
         }

         // Console output is decided outside the lock and does not depend on the level check; the
         // message delegate is evaluated again here.
         if (writeOutput.HasFlag(LogOutputType.Console) || _parent.WriteAllLoggingToConsole)
         {
            Console.ForegroundColor = ConsoleColor.Yellow;
            Console.Write(DateTime.Now.ToString(s_logDateTimeStampFormat));
            Console.ForegroundColor = ConsoleColor.White;
            Console.WriteLine(" " + msg());
         }
      }

      public void Error(Exception ex, LogLevel level = LogLevel.Error)
      {
         Write(level, () => ex.ToFullExceptionString(int.MaxValue));
      }
   }

   private const string s_logDateTimeStampFormat = "yy-MM-dd HH:mm:ss.fff";
   private readonly IPathProvider _pathProvider;
   private readonly string _rootFolder;
   private IPersistenceManager _options;
   public bool WriteAllLoggingToConsole { get; set; }
   /// <summary>
   /// Writers are cached per type, so each type's file path is fixed at first use for the life of
   /// the provider.
   /// </summary>
   private Dictionary<LogType, LogFileWriter> _logs = new Dictionary<LogType, LogFileWriter>();
   private LogLevel _defaultLogLevel = LogLevel.Off;
   public LogProvider(IPathProvider pathProvider, IPersistenceManager options)
   {
      _pathProvider = pathProvider;
      // An empty name yields the logs root folder, which is created up front.
      _rootFolder = pathProvider.Logs("");
      Directory.CreateDirectory(_rootFolder);
      _options = options;
      _defaultLogLevel = _options.Get("Logging", "LogLevel", LogLevel.Off);
      WriteAllLoggingToConsole = _options.Get("Logging", "WriteToConsoleToo", false);
      // Subscribing here lets later settings changes update writers that already exist.
      _options.OptionsChanged += Options_OptionsChanged;
      PurgeOldLogs();
   }

   private void Options_OptionsChanged(object sender, OptionChangeType e)
   {
      foreach (KeyValuePair<LogType, LogFileWriter> log in _logs)
      {
         // The per-type setting is keyed by the enum name; if it is absent, the override is
         // cleared and the writer follows the default again.
         if (_options.TryGet("Logging", log.Key.ToString(), out LogLevel level))
            log.Value.Level = level;
         else
            log.Value.Level = null;
      }
      _defaultLogLevel = _options.Get("Logging", "LogLevel", LogLevel.Off);
      WriteAllLoggingToConsole = _options.Get("Logging", "WriteToConsoleToo", false);
   }

   public ILogFile GetLog(LogType type)
   {
      if (!_logs.TryGetValue(type, out LogFileWriter log))
      {
         var now = DateTime.Now;
         // Year and month come from the moment of first use, and the month is not zero-padded, so
         // a writer keeps its file across a month change.
         string path = Path.Combine(_rootFolder, $"{type}_{now.Year}-{now.Month}.txt");
         log = new LogFileWriter(this, path, type, _options.TryGet("Logging", type.ToString(), out LogLevel level) ? level : null);
         _logs.Add(type, log);
      }
      return log;
   }

   private void PurgeOldLogs()
   {
      bool purged = false;
      var now = DateTime.Now;
      // Defaults to 6, so files last written more than six months before now are deleted; values
      // above 12 are capped at 12.
      int monthOffset = _options.Get("Logging", "PurgeAgeMonths", 6);
      if (monthOffset > 12) // Don't allow a value greater than one year
         monthOffset = 12;
      if (Directory.Exists(_rootFolder))
      {
         try
         {
            // An exception while reading or deleting ends the whole pass, so the files after it
            // are not checked in this run.
            foreach (var file in Directory.GetFiles(_rootFolder).Select((f) => new FileInfo(f)))
            {
               // Remove old log files
               if (file.LastWriteTime < now.AddMonths(-monthOffset))
               {
                  file.Delete();
                  purged = true;
               }
            }
         }
         catch (Exception)
         {
            // Sometimes one of the log files gets corrupted
         }
      }
      if (purged)
      {
         // This is the instance method, so the notice goes to the general log at Critical level
         // and creates that writer during construction.
         WriteLog(() => $"Purged log files older than {now.AddMonths(-monthOffset)}");
      }
   }

   public void WriteLog(Func<string> entry, LogType type = LogType.GeneralLog, LogLevel logLevel = LogLevel.Critical, LogOutputType writeOutput = LogOutputType.LogFile)
   {
      var log = GetLog(type);
      // Because only LogFile is passed, the console copy here depends only on
      // WriteAllLoggingToConsole.
      log.Write(logLevel, entry, LogOutputType.LogFile);
   }

   public void Error(Exception ex, LogType type = LogType.GeneralLog, LogLevel logLevel = LogLevel.Critical)
   {
      GetLog(type).Error(ex, logLevel);
   }
}
public class LogRetentionSelection : EnumValueSelection<LogRetention>
{
   private readonly string _name;
   /// <summary>
   /// Uses the given name if there is one, otherwise the enum's numeric value, followed by a space
   /// and the localized units; a value of 30 with no name gives "30 " plus the units.
   /// </summary>
   public override string Name => (_name ?? ((int)Value).ToString()) + " " + Value.GetLocalizedUnits();
   public LogRetentionSelection(LogRetention value, string name = null) : base(value)
   {
      _name = name;
   }
}
public class MarineMammalsData
{
   public double Rms { get; set; }
   public double Sel { get; set; }
   public double Peak { get; set; }
   public double P90 { get; set; }
   public double StartTime { get; set; }
   public int AudioRecordNum { get; set; }
   /// <summary>
   /// Copies the six constructor arguments into the matching settable properties without any
   /// checks.
   /// </summary>
   public MarineMammalsData(double rms, double sel, double peak, double p90, double startTime, int audioRecNum)
   {
      Rms = rms;
      Sel = sel;
      Peak = peak;
      P90 = p90;
      StartTime = startTime;
      AudioRecordNum = audioRecNum;
   }
}
