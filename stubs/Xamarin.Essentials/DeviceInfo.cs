// Stands in for Xamarin.Essentials' DeviceInfo: the app runs as its Android head, so the platform is Android.
namespace Xamarin.Essentials
{
    public static class DeviceInfo
    {
        public static DevicePlatform Platform => DevicePlatform.Android;
    }
}
