using DrariTec.Utilities;

namespace DrariTec.Maui.Utilities
{
    public abstract class LDCheckConnectivityBase : ILDCheckConnectivity
    {
        public abstract void OpenWirelessDataSettings();

        public abstract void OpenLocationSettings();

        /// <summary>
        /// Must not return null, because the caller calls Replace on the result directly.
        /// </summary>
        protected abstract string GetCurrentSsid();

        /// <summary>
        /// has to return the SSID for the current wifi. There was a hack needed in port to UWP
        /// because there was no good programming support. IMportant that this
        /// used to effeciently get by only the SSID. Getting the list of SSIDS
        /// is SLOW. A whole second. But this app needs this value three to four times per
        /// device poll. Performance is key.
        /// </summary>
        /// <returns></returns>
        public bool CheckLDWifiSSID()
        {
            var isLDWifi = false;
            // Quotes are removed, so a quoted SSID such as "HVM200-7" still passes the prefix
            // test.
            string cSsid = GetCurrentSsid().Replace("\"", "");
            if (!System.String.IsNullOrEmpty(cSsid))
            {
                // The prefix test is case-sensitive, and any SSID starting with either prefix
                // counts as an instrument network.
                if (cSsid.StartsWith("HVM200") || cSsid.StartsWith("831C"))
                    isLDWifi = true;
            }

            return isLDWifi;
        }
    }


}
