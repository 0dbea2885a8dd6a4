// Stands in for the set-up Xamarin.Forms.Platform.Android does in Forms.Init: installs the headless platform into Xamarin.Forms.
using global::Android.Host;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms.Platform.Android
{
    internal static class HeadlessPlatform
    {
        private static readonly object _gate = new object();
        private static bool _initialized;

        internal static void Init()
        {
            lock (_gate)
            {
                if (_initialized)
                    return;
                MainLoop.Start();
                Device.PlatformServices = new HeadlessPlatformServices();
                Device.Info = new HeadlessDeviceInfo();
                // The idiom is always Tablet here, whereas Forms.Init on Android picks phone or
                // tablet from the device's screen.
                Device.SetIdiom(TargetIdiom.Tablet);
                Device.SetFlowDirection(FlowDirection.LeftToRight);
                DependencyService.Register<ISystemResourcesProvider, HeadlessSystemResources>();
                _initialized = true;
            }
        }
    }
}
