// Stand-in for Plugin.Geolocator (not served): the phone stand-in has location on.
using Plugin.Geolocator.Abstractions;

namespace Plugin.Geolocator
{
    public static class CrossGeolocator
    {
        public static bool IsSupported => true;

        public static IGeolocator Current { get; } = new HostGeolocator();

        private class HostGeolocator : IGeolocator
        {
            /// <summary>
            /// Always true here; the real plugin asks the device.
            /// </summary>
            public bool IsGeolocationAvailable => true;

            public bool IsGeolocationEnabled => true;
        }
    }
}

namespace Plugin.Geolocator.Abstractions
{
    public interface IGeolocator
    {
        bool IsGeolocationAvailable { get; }

        bool IsGeolocationEnabled { get; }
    }
}
