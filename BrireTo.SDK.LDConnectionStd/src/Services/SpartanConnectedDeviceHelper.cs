using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LDConnectionStd.Utilities;
using System;
using System.Management;
using System.Threading.Tasks;

namespace BrireTo.SDK.LDConnectionStd.Services
{
    /// <summary>
    /// The DFU-mode watch of DfuSwitchboard behind ISpartanConnectedDeviceHelper, and the lookup of a
    /// meter's USB mass-storage drive.
    /// </summary>
    public class SpartanConnectedDeviceHelper : ISpartanConnectedDeviceHelper
    {
        public void ExpectingDfuModeDevice(ILDConnection conn) => DfuSwitchboard.ExpectingDfuModeDevice(conn);

        public void CancelExpectationOfDfuModeDevice() => DfuSwitchboard.CancelExpectationOfDfuModeDevice();

        public Task FoundDfuModeDevice() => DfuSwitchboard.FoundDfuModeDevice();

        public Task<string> SearchForDfuMeter(TimeSpan duration) => DfuSwitchboard.SearchForDfuMeter(duration);

        /// <summary>
        /// The drive letter ("E:") of the USB disk whose PNP id names this vendor (e.g. "STM") and
        /// serial number; null when none is attached or WMI cannot be asked.
        /// </summary>
        public string GetDriveLetterForDevice(string serialNumber, string deviceVendor)
        {
            string driveLetter = null;
            try
            {
                using var searcher = new ManagementObjectSearcher("select * from Win32_DiskDrive where InterfaceType='USB'");
                foreach (ManagementObject queryObj in searcher.Get())
                {
                    string[] parts = queryObj["PNPDeviceID"].ToString().Split('&');
                    if (parts.Length == 8 && parts[1] == "VEN_" + deviceVendor && parts[6] == serialNumber)
                    {
                        using var partitionSearcher = new ManagementObjectSearcher(
                            $"ASSOCIATORS OF {{Win32_DiskDrive.DeviceID='{queryObj["DeviceID"]}'}} WHERE AssocClass = Win32_DiskDriveToDiskPartition");
                        foreach (ManagementObject partObj in partitionSearcher.Get())
                        {
                            using var diskSearcher = new ManagementObjectSearcher(
                                $"ASSOCIATORS OF {{Win32_DiskPartition.DeviceID='{partObj["DeviceID"]}'}} WHERE AssocClass = Win32_LogicalDiskToPartition");
                            foreach (ManagementObject disk in diskSearcher.Get())
                            {
                                driveLetter = disk["Name"]?.ToString();
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // WMI is absent (not Windows) or refused the query: no drive is reported.
            }
            return driveLetter;
        }
    }
}
