/*
 * Reads the current Wi-Fi SSID through CaptiveNetwork, first asking for when-in-use location
 * permission on every call. The first supported interface with a non-empty SSID wins. Quote
 * characters are stripped, and an empty string means no SSID was found. Both settings methods do
 * nothing.
 */
using CoreLocation;
using DrariTec.Maui.Utilities;
using SystemConfiguration;

namespace DrariTec.Maui.Platforms.iOS
{
    public class LDCheckWifi_iOS : LDCheckConnectivityBase
    {
        protected override string GetCurrentSsid()
        {
            this.GetLocationConsent();
            string ssid = string.Empty;
            CaptiveNetwork.TryGetSupportedInterfaces(out string[] supportedInterfaces);
            // If TryGetSupportedInterfaces leaves the array null, the null-conditional makes ssid
            // null, and the return turns that into an empty string.
            ssid = supportedInterfaces?.Select(item =>
            {
                string interfaceSsid = string.Empty;
                if (!string.IsNullOrEmpty(item) && CaptiveNetwork.TryCopyCurrentNetworkInfo(item, out var data) == StatusCode.OK)
                {
                    interfaceSsid = data?["SSID"]?.ToString() ?? string.Empty;
                }

                return interfaceSsid;
            }).Where(ssid => !string.IsNullOrEmpty(ssid)).FirstOrDefault();

            // For example a value of "\"Lab\"" comes back as "Lab".
            return ssid?.Replace("\"", "") ?? string.Empty;
        }

        public override void OpenLocationSettings()
        {
        }

        public override void OpenWirelessDataSettings()
        {
        }

        private void GetLocationConsent()
        {
            // A new manager is created on each call and only logs status changes; the permission
            // request is made on iOS 8 or later.
            CLLocationManager locationManager = new CLLocationManager();
            locationManager.AuthorizationChanged += (object sender, CLAuthorizationChangedEventArgs args) =>
            {
                Console.WriteLine("Authorization changed to: {0}", args.Status);
            };

            if (UIKit.UIDevice.CurrentDevice.CheckSystemVersion(8, 0))
                locationManager.RequestWhenInUseAuthorization();
        }
    }
}
