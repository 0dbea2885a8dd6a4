// Stands in for Xamarin.Forms.Platform.Android's AndroidPlatformServices: main thread, timers, named sizes, hashing, streams and URIs without an Android UI.
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using global::Android.Host;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms.Platform.Android
{
    internal sealed class HeadlessPlatformServices : IPlatformServices
    {
        private static readonly HttpClient _http = new HttpClient();

        public bool IsInvokeRequired => !MainLoop.IsMainThread;

        /// <summary>
        /// Always Light here, whereas the Android platform services follow the device's night-mode
        /// setting.
        /// </summary>
        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        public string RuntimePlatform => Device.Android;

        public void BeginInvokeOnMainThread(Action action)
        {
            MainLoop.Post(action);
        }

        public Ticker CreateTicker()
        {
            return new HeadlessTicker();
        }

        public Assembly[] GetAssemblies()
        {
            return AppDomain.CurrentDomain.GetAssemblies();
        }

        public string GetHash(string input)
        {
            return GetMD5Hash(input);
        }

        public string GetMD5Hash(string input)
        {
            return string.Concat(MD5.HashData(Encoding.UTF8.GetBytes(input)).Select(b => b.ToString("x2")));
        }

        /// <summary>Android's text sizes in device-independent units.</summary>
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Micro: return 10;
                case NamedSize.Medium: return 17;
                case NamedSize.Large: return 22;
                case NamedSize.Body: return 16;
                case NamedSize.Caption: return 12;
                case NamedSize.Header: return 96;
                case NamedSize.Subtitle: return 16;
                case NamedSize.Title: return 24;
                default: return 14;
            }
        }

        public Color GetNamedColor(string name)
        {
            return Color.Default;
        }

        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken)
        {
            return _http.GetStreamAsync(uri, cancellationToken);
        }

        public IIsolatedStorageFile GetUserStoreForApplication()
        {
            // Every call throws here, whereas the Android platform services return the app's
            // isolated storage.
            throw new NotSupportedException("The headless platform has no isolated storage.");
        }

        public void OpenUriAction(Uri uri)
        {
            AndroidDevice.OpenUri(uri);
        }

        /// <summary>Calls <paramref name="callback"/> on the main thread every <paramref name="interval"/> while it returns true.</summary>
        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            MainLoop.PostDelayed(() =>
            {
                if (callback())
                    StartTimer(interval, callback);
            }, interval);
        }

        public void QuitApplication()
        {
            AndroidDevice.FinishAll();
        }

        /// <summary>Nothing is drawn, so native views have no size.</summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint)
        {
            return new SizeRequest(Size.Zero);
        }
    }
}
