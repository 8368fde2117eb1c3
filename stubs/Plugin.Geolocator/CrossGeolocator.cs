// Stand-in for Xam.Plugin.Geolocator (assembly Plugin.Geolocator), which no registry here serves: no geolocation here.
namespace GeolocatorPlugin.Abstractions
{
    public interface IGeolocator
    {
        bool IsGeolocationAvailable { get; }
        bool IsGeolocationEnabled { get; }
    }
}

namespace GeolocatorPlugin
{
    using GeolocatorPlugin.Abstractions;

    public static class CrossGeolocator
    {
        public static bool IsSupported => false;

        public static IGeolocator Current => throw new NotImplementedException("Geolocation is not supported on this platform.");
    }
}
