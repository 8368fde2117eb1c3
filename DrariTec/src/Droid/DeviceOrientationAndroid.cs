/*
 * Reports whether the Android default display is in portrait or landscape, based on its current
 * rotation. The constructor and Init do nothing.
 */
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using DrariTec.Utilities;

namespace DrariTec.Droid
{
    public class DeviceOrientationAndroid : IDeviceOrientation
    {
        public DeviceOrientationAndroid()
        {

        }

        public static void Init()
        {
        }

        public DeviceOrientations GetOrientation()
        {
#pragma warning disable CA1422 // Validate platform compatibility
#pragma warning restore CA1422 // Validate platform compatibility
            // Gets the window manager from the "window" system service and reads the rotation of
            // its default display.
            var rotation = Application.Context.GetSystemService("window").JavaCast<IWindowManager>().DefaultDisplay.Rotation;

            // Rotation is measured from the device's natural orientation, which this mapping
            // treats as portrait: 0° or 180° gives Portrait, and 90° or 270° gives Landscape.
            if (rotation == SurfaceOrientation.Rotation0 || rotation == SurfaceOrientation.Rotation180)
                return DeviceOrientations.Portrait;

            return DeviceOrientations.Landscape;
        }
    }
}
