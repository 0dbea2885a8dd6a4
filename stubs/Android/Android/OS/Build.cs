// Stands in for Android.OS.Build (Mono.Android): the device's Android version, Android.Host.AndroidDevice.SdkLevel.
using Android.Host;

namespace Android.OS
{
    public static class Build
    {
        public static class VERSION
        {
            public static BuildVersionCodes SdkInt => (BuildVersionCodes)AndroidDevice.SdkLevel;
        }
    }
}
