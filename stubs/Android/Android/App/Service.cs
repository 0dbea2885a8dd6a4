// Stands in for Android.App.Service (Mono.Android): a background service the device stand-in creates, starts and destroys on the main thread.
using Android.Content;
using Android.Host;
using Android.OS;

namespace Android.App
{
    public abstract class Service : Context
    {
        public abstract IBinder OnBind(Intent intent);

        public virtual void OnCreate()
        {
        }

        public virtual StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
        {
            return StartCommandResult.Sticky;
        }

        public virtual void OnTaskRemoved(Intent rootIntent)
        {
        }

        public virtual void OnDestroy()
        {
        }

        /// <summary>Shows the service's ongoing notification.</summary>
        public void StartForeground(int id, Notification notification)
        {
            AndroidDevice.ShowNotification(this, id, notification);
        }

        public void StopForeground(StopForegroundFlags flags)
        {
            if (flags.HasFlag(StopForegroundFlags.Remove))
                AndroidDevice.RemoveNotifications(this);
        }

        public void StopForeground(bool removeNotification)
        {
            StopForeground(removeNotification ? StopForegroundFlags.Remove : StopForegroundFlags.Detach);
        }

        public void StopSelf()
        {
            AndroidDevice.StopService(GetType());
        }
    }
}
