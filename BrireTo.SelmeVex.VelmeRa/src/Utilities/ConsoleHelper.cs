/************************************************************************
** DESCRIPTION: This library file has tools worth accessing all over a project, regardless of Package...
*************************************************************************/

using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

using System.Windows;
using static System.IO.Directory;

namespace BrireTo.SelmeVex.VelmeRa.Utilities
{
   /// <summary>
   /// Static-only helper: GetConsole and ReleaseConsole track one process-wide console, and the
   /// Write, WriteLine and Clear methods print only while ConsoleIsActive. GenericExceptionMessage
   /// and GenericDebugMessage write to Console directly, and Run and GetWindowsVersion start cmd
   /// processes.
   /// </summary>
   public class ConsoleHelper
   {
      #region Truing dat dll shiz 

      [DllImport("kernel32.dll")]
      private static extern bool AllocConsole();

      /// <summary>
      /// With the default of -1 the process attaches to its parent's console. GetConsole tries this
      /// first and allocates a new console only when it fails.
      /// </summary>
      [DllImport("Kernel32.dll")]
      public static extern bool AttachConsole(int processId = -1); 

      [DllImport("kernel32.dll")]
      private static extern bool FreeConsole();

      // This delegate enables you to register a function in buffer/heap memory, so it can't be garbage collected...
      private delegate bool HandlerRoutine(uint dwControlType);

      // The getting of a pointer to that memory, done here.
      static HandlerRoutine routine = new HandlerRoutine(ConsoleCtrlHandler);

      // This will set OS triggered events, set in C++ when running unmanaged code, to interact with streams regardless of an interrupt (i.e. like a console window x out)
      [DllImport("kernel32")]
      private static extern bool SetConsoleCtrlHandler(HandlerRoutine HandlerRoutine, bool Add);

      [DllImport("user32.dll")]
      public static extern int DeleteMenu(IntPtr hMenu, int nPosition, int wFlags);

      [DllImport("user32.dll")]
      private static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);

      [DllImport("kernel32.dll", ExactSpelling = true)]
      private static extern IntPtr GetConsoleWindow();

      /// <summary>
      /// With this flag, DeleteMenu treats nPosition as a command id (SC_CLOSE) rather than a menu
      /// index.
      /// </summary>
      const int MF_BYCOMMAND = 0x00000000;
      public const int SC_CLOSE = 0xF060;

      [DllImport("kernel32.dll")]
      private static extern bool SetConsoleIcon(IntPtr hIcon);

      /// <summary>
      /// Registered only for a console this class allocated. On any control signal it releases the
      /// console and returns true, which tells Windows the signal was handled.
      /// </summary>
      private static bool ConsoleCtrlHandler(uint dwControlType)
      {
         ReleaseConsole();

         return true;
      }

      #endregion

      #region Utilities of whatever

      /// <summary>
      /// Set by GetConsole and cleared by ReleaseConsole, so repeated calls to either do nothing.
      /// </summary>
      public static bool ConsoleIsActive { get; private set; }

      /// <summary>
      /// True only after AllocConsole. ReleaseConsole frees the console only in that case; for an
      /// attached console it just clears ConsoleIsActive.
      /// </summary>
      static bool _madeConsole = false;

      public static void GetConsole()
      {
         if (!ConsoleIsActive)
         {
            if (!AttachConsole())
            {
               // if attach fails create console...? probably only debug tool...
               _madeConsole = true;
               AllocConsole();
               try
               {
                  // The icon comes from the WPF application's resources. Any failure, such as no
                  // running Application or a missing resource, keeps the default icon.
                  var icon = new System.Drawing.Icon(Application.GetResourceStream(new Uri("Images/MainLogo.ico", UriKind.Relative)).Stream);
                  SetConsoleIcon(icon.Handle);
               }
               catch { }
               // Removing Close from the console's system menu stops the window's close button
               // from ending the process. The control handler registered next covers other
               // shutdown signals.
               DeleteMenu(GetSystemMenu(GetConsoleWindow(), false), SC_CLOSE, MF_BYCOMMAND);
               SetConsoleCtrlHandler(routine, true);
            }
            ConsoleIsActive = true;
         }
      }

      public static void ReleaseConsole()
      {
         if (ConsoleIsActive)
         {
            if (_madeConsole)
            {
               FreeConsole();
            }

            ConsoleIsActive = false;
         }
      }

      /// <summary>
      /// These output helpers do nothing while no console is active and swallow every exception, so
      /// callers can log without checking first.
      /// </summary>
      public static void Write<T>(T value)
      {
         try
         {
            if (ConsoleIsActive)
            {
               Console.Write(value);
            }
         }
         catch { }
      }

      public static void WriteLine<T>(T value)
      {
         try
         {
            if (ConsoleIsActive)
            {
               Console.WriteLine(value);
            }
         }
         catch { }
      }

      public static void Write(string format, params object[] args)
      {
         try
         {
            if (ConsoleIsActive)
            {
               Console.Write(format, args);
            }
         }
         catch { }
      }

      public static void WriteLine(string format, params object[] args)
      {
         try
         {
            if (ConsoleIsActive)
            {
               Console.WriteLine(format, args);
            }
         }
         catch { }
      }

      public static void Clear()
      {
         try
         {
            if (ConsoleIsActive)
            {
               Console.Clear();
            }
         }
         catch { }
      }


      /// <summary>
      /// Runs the command through "cmd /C" with no window and with stdin, stdout and stderr
      /// redirected. stderr is read asynchronously from the start. The caller owns the returned
      /// process, which is still running, and can for example read stdout with
      /// SendMessageGetResponse.
      /// </summary>
      public static Process Run(string command, bool admin = false)
      {
         var proc = new Process();
         proc.StartInfo.FileName = "cmd.exe";
         proc.StartInfo.Arguments = "/C " + command;
         proc.StartInfo.UseShellExecute = false;
         proc.StartInfo.RedirectStandardInput = true;
         proc.StartInfo.RedirectStandardOutput = true;
         proc.StartInfo.CreateNoWindow = true;
         proc.StartInfo.RedirectStandardError = true;
         if (admin)
         {
            proc.StartInfo.Verb = "runas";
         }
         proc.Start();
         proc.BeginErrorReadLine();
         return proc;
      }

      #endregion

      #region Consolation prize...

      public static void GenericExceptionMessage(Exception ex, [System.Runtime.CompilerServices.CallerMemberName] string caller = null) // https://stackoverflow.com/a/937017
      {
         // CallerMemberName fills caller automatically, and an empty name prints as "??". The
         // message is written even when no console is active.
         string _caller = string.IsNullOrWhiteSpace(caller) ? "??" : caller;

         Console.WriteLine("Exception in [" + _caller + "]: " + ex.Message + " " + ex.StackTrace);
      }

      /// <summary>
      /// Conditional("DEBUG") removes calls from builds without the DEBUG symbol. Each output line
      /// holds a "dd HH:mm:ss.fffff" timestamp, the file name without its directory, the member and
      /// the line number, then the message.
      /// </summary>
      [Conditional("DEBUG")] // https://stackoverflow.com/a/937017
      public static void GenericDebugMessage(string message = null,
         [System.Runtime.CompilerServices.CallerFilePath] string fileName = null,
         [System.Runtime.CompilerServices.CallerLineNumber] int lineNum = 0,
         [System.Runtime.CompilerServices.CallerMemberName] string caller = null)
      {
         // Only a non-blank message gets the "> " prefix. A null or blank one passes through
         // unchanged, so only the location is written.
         string _message = string.IsNullOrWhiteSpace(message) ? message : "> " + message;
         string _fileName = string.IsNullOrWhiteSpace(fileName) ? "??" : fileName;
         string _caller = string.IsNullOrWhiteSpace(caller) ? "??" : caller;

         try
         {
            Console.Write($"{System.DateTime.Now.ToString("dd HH:mm:ss.fffff")}-{Path.GetFileName(_fileName)}:{_caller}:{lineNum}");
            Console.WriteLine(_message);
         }
         catch (Exception)
         {
         }
      }

      #endregion

      #region Windows Version

      /// <summary>
      /// Starts a hidden cmd, sends "ver" and reads lines until one holds digits, a dot or comma,
      /// then digits. It returns the first such pair, so a line containing "10.0.19045" yields
      /// 10.0f. It returns 0 when nothing matches or reading fails.
      /// </summary>
      public static float GetWindowsVersion()
      {
         float retVal = (float)0;

         var verProc = new Process();
         verProc.StartInfo.CreateNoWindow = true;
         verProc.StartInfo.UseShellExecute = false;
         verProc.StartInfo.RedirectStandardOutput = true;
         verProc.StartInfo.RedirectStandardInput = true;
         verProc.StartInfo.FileName = "cmd";
         verProc.Start();

         Match match = null;
         int tryCnt = 0;
         try
         {
            while (true)
            {
               verProc.StandardInput.WriteLine("ver");
               match = Regex.Match(verProc.StandardOutput.ReadLine(), @"\d+[,.]\d+");
               if (match.Success)
               {
                  break;
               }

               // Each non-matching line sends another "ver". Because the comparison sees tryCnt
               // before the increment, the loop gives up after the 11th non-matching line (tryCnt
               // 0 through 10).
               if (tryCnt++ >= 10)
               {
                  break;
               }
            }

            // With no match, Value is empty, float.Parse throws, and the catch leaves retVal at 0.
            // A null line from ReadLine also ends up here through the same catch.
            retVal = float.Parse(match.Value, NumberStyles.Any, CultureInfo.InvariantCulture);
         }
         catch { }


         try
         {
            verProc.StandardInput.WriteLine("exit");

            // Cleanup runs in the background: cmd gets "exit", and if it is still running one
            // second later it is killed. The method returns without waiting for this.
            Task.Run(async () =>
            {
               await Task.Delay(1000);
               if (!verProc.HasExited)
               {
                  verProc.Kill();
               }
            });
         }
         catch { }

         return retVal;
      }

      public static bool IsWindows10OrGreater()
      {
         bool retVal = false;

         // Rounds to the nearest integer, so 6.3 gives 6 and 10.0 gives 10. A failed lookup gives
         // 0 and so reports false.
         int version = (int)Math.Round(GetWindowsVersion());
         // This is a condition hit when performing certification in-house, and we need it to look like a Win 7 Machine.
         bool isHostedAtLD = false;
         string certTestPath = "M:\\proc\\BrireTo Published Procedures";
         // Whenever this directory exists the result is false, whatever version was detected.
         if (Exists(certTestPath))
         {
            isHostedAtLD = true;
         }

         if (version >= 10 && !isHostedAtLD)
         {
            retVal = true;
         }

         return retVal;
      }

      #endregion
   }
}
