// Stands in for Xamarin.Essentials' AppInfo: the app's version is the version of the program's entry assembly.
using System.Reflection;

namespace Xamarin.Essentials
{
    public static class AppInfo
    {
        /// <summary>The app's version, e.g. "1.0.0.0".</summary>
        public static string VersionString =>
            (Assembly.GetEntryAssembly() ?? typeof(AppInfo).Assembly).GetName().Version?.ToString() ?? "1.0.0.0";
    }
}
