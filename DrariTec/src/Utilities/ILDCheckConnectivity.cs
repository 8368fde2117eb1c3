/*
 * Contract to test the current Wi-Fi SSID and to open wireless or location settings.
 */
using CommunityToolkit.Mvvm.DependencyInjection;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;



namespace DrariTec.Utilities
{
    public interface ILDCheckConnectivity
    {
        bool CheckLDWifiSSID();
        void OpenWirelessDataSettings();
        void OpenLocationSettings();
    }
}
