using Android.Content;
using Android.Net;
using Android.OS;
using Android.Provider;
using Android.Util;
using CommunityToolkit.Mvvm.DependencyInjection;
using Java.Lang;
using Java.Util;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;
using NetApp = Android.App.Application;



namespace DrariTec.Utilities
{
    /// <summary>
    /// Checks for an instrument's Wi-Fi network and opens the matching system settings pages.
    /// </summary>
    public interface ILDCheckConnectivity
    {
        bool CheckLDWifiSSID();
        void OpenWirelessDataSettings();
        void OpenLocationSettings();
    }
}
