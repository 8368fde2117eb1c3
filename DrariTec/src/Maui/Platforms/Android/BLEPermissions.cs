/*
 * Two MAUI permission sets for Bluetooth LE. BleMonitorDroid picks one by Android major version,
 * requests it, and checks it before scanning. Each entry pairs an Android manifest permission with
 * true, marking it as one requested at runtime.
 */
using System.Runtime.Versioning;
using Microsoft.Maui.Devices;

namespace DrariTec.Maui.Platforms.Android {
    public class BLEPermissionForAndroidPre12 : Microsoft.Maui.ApplicationModel.Permissions.BasePlatformPermission
    {
        public override (string androidPermission, bool isRuntime)[] RequiredPermissions
        {
            get
            {
                // Before Android 12, access is covered by the legacy Bluetooth and BluetoothAdmin
                // permissions plus fine location.
                var result =
                    new List<(string androidPermission, bool isRuntime)>
                    {
                        (global::Android.Manifest.Permission.Bluetooth, true),
                        (global::Android.Manifest.Permission.BluetoothAdmin, true),
                        (global::Android.Manifest.Permission.AccessFineLocation, true)
                    };

                return result.ToArray();
            }
        }
        
        
    }
}

namespace DrariTec.Maui.Platforms.Android {
    /// <summary>
    /// API 31 is Android 12, where scan, connect and advertise became separate runtime permissions.
    /// The attribute lets the platform analyzer flag uses on older versions.
    /// </summary>
    [SupportedOSPlatform("android31.0")]
    public class BLEPermissionForAndroid12Plus : Microsoft.Maui.ApplicationModel.Permissions.BasePlatformPermission
    {
        public override (string androidPermission, bool isRuntime)[] RequiredPermissions
        {
            get
            {
                var result =
                    new List<(string androidPermission, bool isRuntime)>
                    {
                        (global::Android.Manifest.Permission.BluetoothScan, true),
                        (global::Android.Manifest.Permission.BluetoothConnect, true),
                        (global::Android.Manifest.Permission.BluetoothAdvertise, true),
                        (global::Android.Manifest.Permission.AccessFineLocation, true)
                    };


                return result.ToArray();
            }
        }

    }
}
