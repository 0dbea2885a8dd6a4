/*
 * Starts and runs a foreground Android service that keeps the process alive while an analyzer is
 * connected. StartAnalyzerAndroidService launches AnalyzerAndroidBackgroundService with the serial
 * as an intent extra. The service posts an ongoing notification and promotes itself to the
 * foreground. It then resolves the device manager and location services from the container exposed
 * by MainActivity.ContainerRegistry, and holds a partial wake lock. When the app's task is
 * removed, it leaves the foreground, releases the wake lock and kills the process.
 */
using Android;
using Android.App;
using Android.Content;
using Android.Locations;
using Android.OS;
using Android.Runtime;
using AndroidX.Core.App;
using DryIoc;
using Java.Net;
using Cyvotro.Common;
using Cyvotro.Common.Services;
using CyvoTro.Freedom.Services;
using CyvoTro.Freedom.Services.Interfaces;
using Prism.DryIoc;
using ILocationService = CyvoTro.Freedom.Services.Interfaces.ILocationService;
using Debugger = System.Diagnostics.Debugger;

namespace Freedom.Droid.Services
{
    public class StartAnalyzerAndroidService : IAnalyzerBackgroundService
    {
        public void ConnectToDevice(string serial)
        {
            var intent = new Intent(Android.App.Application.Context, typeof(AnalyzerAndroidBackgroundService));
            intent.PutExtra("serial", serial);
            // From API 26 a background start must go through StartForegroundService, which obliges
            // the service to call StartForeground soon after; OnStartCommand does so before any
            // early return.
            if ((int)Build.VERSION.SdkInt >= 26)
                Android.App.Application.Context.StartForegroundService(intent);
            else
                Android.App.Application.Context.StartService(intent);
        }
    }

    [Service]
    public class AnalyzerAndroidBackgroundService : Service
    {
        PowerManager.WakeLock _wakeLock;
        public override IBinder OnBind(Intent intent)
        {
            return null;
        }

        public override void OnTaskRemoved(Intent rootIntent)
        {
            // The flags overload of StopForeground exists only from API 24; older versions take
            // the boolean form, where true also removes the notification.
            if ((int)Build.VERSION.SdkInt >= 24)
                StopForeground(StopForegroundFlags.Remove);
            else
                StopForeground(true);
            StopSelf();
            _wakeLock?.Release();
            base.OnDestroy();
            // The wake lock is released before the process is killed, so nothing keeps the CPU
            // awake once it is gone.
            System.Diagnostics.Process.GetCurrentProcess().Kill();
        }

        public override StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
        {
            // A sticky restart can deliver a null intent, so the serial is read through
            // null-conditional access and may be null.
            string serial = intent?.Extras?.GetString("serial");
            var notificationManager = (NotificationManager)GetSystemService(NotificationService);
            if ((int)Build.VERSION.SdkInt >= 26)
            {
                // The channel id given here must match the one passed to
                // NotificationCompat.Builder below, or on API 26+ the notification has no channel
                // to post to.
                var channel = new NotificationChannel("123123",
                                                          "phxappNotification",
                                                          NotificationImportance.Default);
                channel.LockscreenVisibility = NotificationVisibility.Private;

                notificationManager.CreateNotificationChannel(channel);
            }
            Notification notification = new NotificationCompat.Builder(this, "123123")
                .SetContentTitle(Resources.GetString(Resource.String.app_name))
                .SetContentText("Analyzer connected")
                .SetOngoing(true)
                .Build();
            // This call must come before the container check so that a service started with
            // StartForegroundService is promoted even on the path that stops at once.
            StartForeground(123123, notification);
            // A sticky restart runs in a new process where the app (and its container) is not loaded.
            if (MainActivity.ContainerRegistry == null)
            {
                StopSelf();
                return StartCommandResult.Sticky;
            }
            // Both services are resolved from the DryIoc container behind the Prism registry set
            // up by MainActivity.
            var container = Prism.DryIoc.PrismIocExtensions.GetContainer(MainActivity.ContainerRegistry);
            var deviceService = Resolver.Resolve<IDeviceManagerService>(container);
            deviceService.DevicesFound += (e) =>
            {
            };
            var locationService = Resolver.Resolve<ILocationService>(Prism.DryIoc.PrismIocExtensions.GetContainer(MainActivity.ContainerRegistry));
            locationService.LocationChanged += (object sender, LocationInfo info) =>
            {

            };
            var powerManager = (PowerManager)GetSystemService(PowerService);
            // The wake lock is created once per service instance and acquired only when not
            // already held, so repeated start commands do not stack acquisitions that a single
            // Release in OnTaskRemoved could not undo.
            if (_wakeLock == null)
                _wakeLock = powerManager.NewWakeLock(WakeLockFlags.Partial, "Freedom:WakeLock");
            if (!_wakeLock.IsHeld)
                _wakeLock.Acquire();
            // Sticky asks Android to recreate the service after the system kills it, which leads
            // to the restart case handled above.
            return StartCommandResult.Sticky;
        }
    }
}
