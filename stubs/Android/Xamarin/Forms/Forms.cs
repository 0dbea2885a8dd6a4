// Stands in for Xamarin.Forms.Forms of Xamarin.Forms.Platform.Android: Init gives Xamarin.Forms a headless platform (no renderers) whose main thread is Android.Host.MainLoop.
using global::Android.Content;
using global::Android.OS;
using Xamarin.Forms.Platform.Android;

namespace Xamarin.Forms
{
    public static class Forms
    {
        public static bool IsInitialized { get; private set; }

        /// <summary>The activity passed to Init; null after the activity-less Init.</summary>
        public static Context Context { get; private set; }

        /// <summary>Xamarin.Forms feature flags (Device.Flags).</summary>
        public static void SetFlags(params string[] flags)
        {
            Device.SetFlags(flags);
        }

        public static void Init(Context activity, Bundle bundle)
        {
            Context = activity;
            Init();
        }

        /// <summary>
        /// The headless platform alone, for tests and hosts without an activity: Device.PlatformServices,
        /// Device.Info (a landscape tablet), the tablet idiom and the system styles in DependencyService.
        /// Later calls change nothing.
        /// </summary>
        public static void Init()
        {
            HeadlessPlatform.Init();
            IsInitialized = true;
        }
    }
}
