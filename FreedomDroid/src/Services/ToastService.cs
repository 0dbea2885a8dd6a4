/*
 * Logs a message and then shows it as a short Android toast on the main thread, cancelling the
 * previous toast so only the newest one stays visible.
 */
using CyvoTro.Freedom.Services.Interfaces;
using Cyvotro.Common.Services;
using Xamarin.Forms;
using Android.Widget;
using Android.App;

namespace Freedom.Droid.Services
{
    class ToastService : IToastService
    {
        private readonly ILoggingService _loggingService;
        private global::Android.Widget.Toast _toast;

        public void Toast(string message)
        {
            _loggingService.Info($"Showing toast: {message}");
            // The toast field is read and replaced only inside this main-thread callback, so a new
            // message cancels the toast shown before it.
            Device.BeginInvokeOnMainThread(() => 
                {
                    _toast?.Cancel();
                    _toast = global::Android.Widget.Toast.MakeText(Android.App.Application.Context, message, ToastLength.Short);
                    _toast.Show();
                }
            );
        }

        public ToastService(ILoggingService loggingService)
        {
            _loggingService = loggingService;
        }
    }
}
