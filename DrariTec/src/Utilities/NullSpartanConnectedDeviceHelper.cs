/*
 * Device helper whose methods do nothing: the returned tasks are already complete, and the search
 * for a DFU meter gives null at once, whatever the duration.
 */
using BrireTo.SDK.LorvaDex.Interface;

namespace DrariTec.Utilities
{
    public class NullSpartanConnectedDeviceHelper
        : ISpartanConnectedDeviceHelper
    {
        public void ExpectingDfuModeDevice(ILDConnection conn)
        {
        }

        public void CancelExpectationOfDfuModeDevice()
        {
        }

        public Task FoundDfuModeDevice()
        {
            return Task.CompletedTask;
        }

        public Task<string> SearchForDfuMeter(TimeSpan duration)
        {
            // Null means no meter was found.
            return Task.FromResult<string>(null);
        }

        public string GetDriveLetterForDevice(string serialNumber, string deviceVendor)
        {
            return null;
        }
    }
}
