/*
 * Tracks whether a DFU-mode device is expected and searches Windows Plug and Play entities for
 * one. A caller first registers a connection with ExpectingDfuModeDevice, and
 * CancelExpectationOfDfuModeDevice clears it again. FoundDfuModeDevice then either marks that
 * registered connection as DFU or, when nothing was registered, waits and broadcasts a
 * "FoundDfuDevice" message. SearchForDfuMeter polls WMI once a second and returns a device
 * interface path, or an empty string if none appears before the time runs out. All state is
 * static, so every caller shares one expectation.
 */
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using CommunityToolkit.Mvvm.Messaging;
using System;
using System.Linq;
using System.Management;
using System.Threading.Tasks;

namespace BrireTo.SDK.LDConnectionStd.Utilities
{
    public static class DfuSwitchboard
    {
        private static readonly Guid DFU_GUID = new Guid("{3FE809AB-FB91-4CB5-A643-69670D52366E}");
        private static readonly string DFU_VID = "VID_0483";
        private static readonly string DFU_PID = "PID_DF11";

        private static bool _expecting = false;

        private static ILDConnection _conn = null;
       
        public static void ExpectingDfuModeDevice(ILDConnection conn)
        {
            _conn = conn;
            _expecting = true;
        } // ExpectingDfuModeDevice()

        public static void CancelExpectationOfDfuModeDevice()
        {
            _conn = null;
            _expecting = false;
        } // CancelExpectationOfDfuModeDevice()

        public static async Task FoundDfuModeDevice()
        {
            // This branch reads _conn, so it relies on ExpectingDfuModeDevice having run first;
            // _conn itself stays set after the flag is cleared.
            if (_expecting)
            {
                _conn.ConnectionType =  ConnectionType.DFU;
                _expecting = false;
            }
            else
            {
                // With no registered connection, the found event goes to any messenger subscribers
                // instead, after a fixed 5 second wait.
                await Task.Delay(5000);

                WeakReferenceMessenger.Default.Send(new MessagePayload("FoundDfuDevice"));
            } // if/else
        } // FoundDfuModeDevice()

        public static async Task<string> SearchForDfuMeter(TimeSpan duration)
        {
            string devicePath = string.Empty;
            DateTime startTime = DateTime.Now;
            DateTime endTime = startTime + duration;

            // The LIKE filter narrows results by vendor ID only; the product ID and device name
            // are checked per entity below.
            string query = "SELECT Name, DeviceID FROM Win32_PnPEntity WHERE DeviceID LIKE '%" + DFU_VID + "%'";
            do
            {
                using (var searcher = new ManagementObjectSearcher(query))
                {
                    foreach (var entity in searcher.Get())
                    {
                        string deviceId = (string)entity.GetPropertyValue("DeviceID");
                        string name = (string)entity.GetPropertyValue("Name");
                        // If several entities match, each overwrites devicePath, so the last match
                        // is returned.
                        if (deviceId.Contains(DFU_VID) && deviceId.Contains(DFU_PID) && "STM Device in DFU Mode" == name)
                        {
                            // For example, "USB\VID_0483&PID_DF11\206F315C334E" splits into three
                            // parts, and index 2 is the serial used in the path.
                            string[] vidpidserial = deviceId.Split('\\');
                            if (vidpidserial.Length > 2)
                            {
                            //"\\?\USB#VID_0483&PID_DF11#206F315C334E#{3fe809ab-fb91-4cb5-a643-69670d52366e}"
                                devicePath = "\\\\?\\USB#VID_0483&PID_DF11#" + vidpidserial[2] + "#{" + DFU_GUID.ToString().ToUpper() + "}";
                            }
                        }
                        entity.Dispose();
                    }
                }

                if (string.IsNullOrEmpty(devicePath))
                {
                    await Task.Delay(1000);
                }
            }
            while (DateTime.Now < endTime && string.IsNullOrEmpty(devicePath));

            return devicePath;
        }


    } // class
}
