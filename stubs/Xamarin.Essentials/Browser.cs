// Stands in for Xamarin.Essentials' Browser: no browser here, so the address to open is reported.
using System;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class Browser
    {
        /// <summary>Receives each address opened; standard output unless a host sets it.</summary>
        public static Action<string> Report { get; set; } = Console.WriteLine;

        public static Task OpenAsync(string uri, BrowserLaunchMode launchMode)
        {
            Report?.Invoke($"browser: open {uri}");
            return Task.CompletedTask;
        }
    }
}
