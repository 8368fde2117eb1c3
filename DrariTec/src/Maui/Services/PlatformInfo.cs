/*
 * Reports whether the app runs on an iOS or Android phone. Both checks need the phone idiom, so a
 * tablet returns false on either platform.
 */
using BrireTo.SDK.LorvaDex.Interface;

namespace DrariTec.Maui.Services
{
    public class PlatformInfo : IPlatformInfo
    {
        public bool IsIosMobile()
        { return 
                Microsoft.Maui.Devices.DeviceInfo.Platform == Microsoft.Maui.Devices.DevicePlatform.iOS && Microsoft.Maui.Devices.DeviceInfo.Idiom == Microsoft.Maui.Devices.DeviceIdiom.Phone;
        }

        public bool IsAndroidMobile()
        {
            return
                Microsoft.Maui.Devices.DeviceInfo.Platform == Microsoft.Maui.Devices.DevicePlatform.Android && Microsoft.Maui.Devices.DeviceInfo.Idiom == Microsoft.Maui.Devices.DeviceIdiom.Phone;
        }
    }
}
