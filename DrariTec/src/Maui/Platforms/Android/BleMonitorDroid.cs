/*
 * Android BLE monitor that requests the Bluetooth permissions matching the OS version when it is
 * constructed. It starts scanning only while those permissions are granted.
 */
namespace DrariTec.Maui.Platforms.Android
{
    using Microsoft.Maui.ApplicationModel;
    using Microsoft.Maui.Devices;
    using System.Threading.Tasks;
    using CommunityToolkit.Mvvm.DependencyInjection;
    using static Microsoft.Maui.ApplicationModel.Permissions;
    using BrireTo.SDK.LorvaDex.Extension;

    public class BleMonitorDroid : BLE.MobileBLEMonitor
    {
        private const int
            _androidVersionThatNeedsMoreBlePermissions =
                12; // API Level 31 is Android 12, our min is 26 so will need to add check somewhere in 2 years;

        private const int _androidLegacyVersionBlePermissions = 11;

        private BasePermission _permissions = new BLEPermissionForAndroid12Plus();

        public BleMonitorDroid(BrireTo.SDK.LDConnectionStd.Utilities.KnownMeterManager deviceManager) : base(
            deviceManager)
        {
            // Major is an integer, so these two branches cover every version. Version 12 or later
            // gets the split permissions; 11 or earlier, for example Android 10, gets the legacy
            // set.
            if (DeviceInfo.Version.Major >= _androidVersionThatNeedsMoreBlePermissions)
            {
                _permissions = new BLEPermissionForAndroid12Plus();
            }
            else if (DeviceInfo.Version.Major <= _androidLegacyVersionBlePermissions)
            {
                _permissions = new BLEPermissionForAndroidPre12();
            }

            // The request is not awaited, so the constructor returns while the prompt may still be
            // open.
            _permissions.RequestAsync().SafeFireAndForget();
        }


        protected override async Task TryStartScanning(bool refresh = false)
        {
            var checkStatus = await _permissions.CheckStatusAsync();
            // Any other status skips scanning silently, and the request is not repeated here.
            if (checkStatus == PermissionStatus.Granted)
            {
                await base.TryStartScanning(refresh);
            }
        }
    }
}
