/*
 * Maps the physical device orientation to the app's two-value enum. Only LandscapeLeft and
 * LandscapeRight give Landscape; every other value gives Portrait. The constructor and Init do
 * nothing, and AppDelegate registers this class with MAUI's DependencyService.
 */
using DrariTec.Utilities;
using UIKit;

namespace DrariTec.Maui.Platforms.iOS
{
    public class DeviceOrientation_iOS : IDeviceOrientation
    {
        public DeviceOrientation_iOS()
        {

        }

        public static void Init()
        {
        }
        public DeviceOrientations GetOrientation()
        {
            UIDeviceOrientation deviceOrientation = UIDevice.CurrentDevice.Orientation;
            bool isLandscape = false;

            switch (deviceOrientation)
            {
                case UIDeviceOrientation.LandscapeLeft:
                case UIDeviceOrientation.LandscapeRight:
                    isLandscape = true;
                    break;

                case UIDeviceOrientation.Portrait:
                case UIDeviceOrientation.PortraitUpsideDown:
                    isLandscape = false;
                    break;

                // FaceUp, FaceDown and Unknown fall through to here, so a phone lying flat reads
                // as Portrait.
                default:
                    isLandscape = false;
                    break;
            }

            return isLandscape ? DeviceOrientations.Landscape : DeviceOrientations.Portrait;
        }
    }
}
