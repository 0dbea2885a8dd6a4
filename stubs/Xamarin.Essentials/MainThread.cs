// Stands in for Xamarin.Essentials' MainThread: hands work to Xamarin.Forms' Device, whose platform runs the main loop; work already on the main thread runs at once.
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Xamarin.Essentials
{
    public static class MainThread
    {
        /// <summary>True on the platform's main (UI) thread.</summary>
        public static bool IsMainThread => !Device.IsInvokeRequired;

        public static void BeginInvokeOnMainThread(Action action)
        {
            if (IsMainThread)
            {
                action();
            }
            else
            {
                Device.BeginInvokeOnMainThread(action);
            }
        }

        public static Task InvokeOnMainThreadAsync(Action action)
        {
            if (!IsMainThread)
            {
                return Device.InvokeOnMainThreadAsync(action);
            }

            try
            {
                action();
                return Task.CompletedTask;
            }
            catch (Exception e)
            {
                return Task.FromException(e);
            }
        }

        public static Task InvokeOnMainThreadAsync(Func<Task> funcTask)
        {
            return IsMainThread ? funcTask() : Device.InvokeOnMainThreadAsync(funcTask);
        }
    }
}
