/*
 * Orientation values, with Undefined as the default, and a contract reporting the current one.
 */
namespace DrariTec.Utilities
{
    public enum DeviceOrientations
    {
        Undefined,
        Landscape,
        Portrait
    }

    public interface IDeviceOrientation
    {
        DeviceOrientations GetOrientation();
    }
}
