/************************************************************************
** DESCRIPTION: This library file has methods to help work with Windows 7 BLE dongles.
*************************************************************************/

using System;
using System.Diagnostics;
using System.Management;
using System.Threading;
using BrireTo.SelmeVex.VelmeRa.Utilities;

namespace BrireTo.Tools.WinSpecific.Utilities
{
   /// <summary>
   /// Helpers to install a driver for the dongle and detect it through WMI. On Windows 10 or later,
   /// installing is skipped and detection reports Configured without querying.
   /// </summary>
   public static class BLETools
   {
      //"VID_XXXX&PID_XXXX"
      private static readonly string VID_STR = "VID_" + VID.ToString("X4");
      /// <summary>
      /// Upper-case four-digit hex, the same form the IDs take inside a PnP DeviceID.
      /// </summary>
      private static readonly string PID_STR = "PID_" + PID.ToString("X4");

      /// <summary>
      /// Blocks the calling thread until the tool exits or the dongle reports the configured name.
      /// Every exception is swallowed.
      /// </summary>
      public static void EnableBLEOnWindows7()
      {
         // Early exit if not windows 7.
         if (ConsoleHelper.IsWindows10OrGreater() == false)
         {
            try
            {
               // Prevent more than one instance of the tool from being run...
               if (!_waitingForExit)
               {
                  // Set before Start, so a repeated call during the wait does nothing.
                  _waitingForExit = true;
                  Process proc = new Process
                  {
                     StartInfo = {
                       FileName = "wdi-simple.exe",
                       Arguments = $"-v 0x{VID:x4} -p 0x{PID:x4} -t 0 -n \"{BLE_NAME}\" -m \"{BLE_MAKE}\"",
                       CreateNoWindow = true,
                       UseShellExecute = true,
                       WindowStyle = ProcessWindowStyle.Hidden },
                     EnableRaisingEvents = true,
                  };
                  // Exited fires only because EnableRaisingEvents is set. It ends the wait if the
                  // tool quits before the dongle shows as configured.
                  proc.Exited += Proc_Exited;
                  proc.Start();
                  WaitLoop(proc);
               }
            }
            catch
            {
               // if something goes wrong, nothing to do but let the application continue.
               // at least on some device sets (Win7 64 bit), there was consistently some sort of exception thrown in here.
            }
         }
      }


      /// <summary>
      /// Polls once a second until Proc_Exited clears the flag or detection reports Configured. The
      /// tool process is neither awaited nor killed here.
      /// </summary>
      private static void WaitLoop(Process proc)
      {
         while (_waitingForExit)
         {
            Thread.Sleep(1000);
            // Rechecked because Proc_Exited may have cleared the flag during the sleep.
            if (_waitingForExit && DetectBleDongle() == BleDetectionState.Configured)
            {
               // Extra delay to let Windows finish with the driver overwrite.
               Thread.Sleep(5000);
               try
               {
                  _waitingForExit = false;
               }
               catch
               {
                  // if something goes wrong, nothing to do but let the application continue.
               }
            }
         }
      }

      /// <summary>
      /// Runs on a thread-pool thread and clears the flag that WaitLoop reads.
      /// </summary>
      private static void Proc_Exited(object sender, EventArgs e)
      {
         if (sender is Process)
         {
            _waitingForExit = false;
         }
      }

      /// <summary>
      /// Shared by the waiting thread and the Exited callback. It also blocks re-entry into
      /// EnableBLEOnWindows7.
      /// </summary>
      private static bool _waitingForExit = false;
      // See https://stackoverflow.com/questions/4591463/c-sharp-wmi-get-system-hardware-pnpentity-friendly-name-and-system-hardware-pn
      const int VID = 0x00000A1A;
      const int PID = 0x00000001;
      const string BLE_NAME = "BrireTo Compatible BLE Dongle";
      const string BLE_MAKE = "BrireTo, A Div. of PCB Lornetro, Inc.";


      static bool _scanning = false;
      static object _scanMutex = new object();

      /// <summary>
      /// Returns Missing both when no matching device exists and when another scan is already
      /// running. Callers cannot tell these apart. Every stack is found through the same dongle
      /// query.
      /// </summary>
      public static BleDetectionState DetectBleDongle(BleStack stack = BleStack.Any)
      {
         BleDetectionState retVal = BleDetectionState.Missing;
         // Keep from re-entry
         bool doScan = false;
         // Only claiming the flag is locked. The WMI query itself runs outside the lock.
         lock (_scanMutex)
         {
            if (!_scanning)
            {
               _scanning = true;
               doScan = true;
            }
         }
         if (doScan)
         {
            try
            {
            // For Windows 7 OS
            if (ConsoleHelper.IsWindows10OrGreater() == false)
            {
               // DeviceID must contain both the VID and the PID text. Matching devices are checked
               // in turn until one carries the configured name.
               using (var searcher = new ManagementObjectSearcher("SELECT Name, DeviceID, Description FROM Win32_PnPEntity WHERE DeviceID LIKE '%" + VID_STR + "%' AND DeviceID LIKE '%" + PID_STR + "%'"))
               {
                  foreach (var queryObj in searcher.Get())
                  {
                     // Write every property of the found device to the console
                     foreach (var property in queryObj.Properties)
                     {
                        ConsoleHelper.WriteLine(property.Name, property.Value);
                     }
                     _ = (string)queryObj.GetPropertyValue("DeviceID");
                     string name = (string)queryObj.GetPropertyValue("Name");
                     string description = (string)queryObj.GetPropertyValue("Description");
                     // A device counts as Configured only if BLE_NAME appears as its Name or
                     // Description. Any other match counts only as Detected.
                     if (name == BLE_NAME || description == BLE_NAME)
                     {
                        retVal = BleDetectionState.Configured; // nice
                     }
                     else
                     {
                        retVal = BleDetectionState.Detected; // but that all...
                     }
                     queryObj.Dispose();
                     if (retVal == BleDetectionState.Configured)
                     {
                        break;
                     }
                  }
               }
            }
            else
            {
               retVal = BleDetectionState.Configured; // assume that the drivers have been installed properly by our OEM manufacturer.
            }
            }
            finally
            {
               _scanning = false;
            }
         }

         return retVal;
      }
   }
}
