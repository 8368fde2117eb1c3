/*
 * Android implementation of the connectivity checks: it reads the SSID of the current Wi-Fi
 * connection from the system WifiManager and opens the system location or wireless settings
 * screens.
 */
using System;
using DrariTec.Maui.Utilities;
using Android.App;
using Android.Content;
using Android.Net.Wifi;

namespace DrariTec.Droid
{
    public class LDCheckWifiAndroid : LDCheckConnectivityBase
    {
        /// <summary>
        /// Android implementation: AndroidManifest.xml must include ACCESS_FINE_LOCATION
        /// </summary>
        protected override string GetCurrentSsid()
        {
            WifiManager? wfm = Application.Context.GetSystemService(Context.WifiService) as WifiManager;
            // The platform reports the SSID wrapped in double quotes, so they are stripped; a
            // missing manager, connection info or SSID yields an empty string rather than null.
            string ssid = wfm?.ConnectionInfo?.SSID?.Replace("\"", "") ?? string.Empty;
            return ssid;
        }

        /// <summary>
        /// Open the location setting dialog
        /// </summary>
        public override void OpenLocationSettings()
        {
            var intent = new Intent(Android.Provider.Settings.ActionLocationSourceSettings);
            // NewTask is required because the activity is started from the application context and
            // not from an activity.
            intent.AddFlags(ActivityFlags.NewTask);
            Application.Context.StartActivity(intent);
        }
        
        /// <summary>
        /// Open the wireless setting dialog
        /// </summary>
        public override void OpenWirelessDataSettings()
        {
            var intent = new Intent(Android.Provider.Settings.ActionWirelessSettings);
            intent.AddFlags(ActivityFlags.NewTask);
            Application.Context.StartActivity(intent);
        }
    }
}
