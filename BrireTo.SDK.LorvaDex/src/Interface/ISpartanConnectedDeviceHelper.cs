/*
 * Declares helpers for DFU-mode devices: expecting one for a given connection or cancelling that
 * expectation, searching for one within a time limit, and looking up a drive letter by serial
 * number and vendor.
 */
using System.Threading.Tasks;
using System;

namespace BrireTo.SDK.LorvaDex.Interface;

public interface ISpartanConnectedDeviceHelper
{
    void ExpectingDfuModeDevice(ILDConnection conn);
    void CancelExpectationOfDfuModeDevice();
    /// <summary>
    /// Found and search are asynchronous, and the search returns a string when its Task completes.
    /// </summary>
    Task FoundDfuModeDevice();
    Task<string> SearchForDfuMeter(TimeSpan duration);
    string GetDriveLetterForDevice(string serialNumber, string deviceVendor);
}
