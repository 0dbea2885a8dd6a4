// Stands in for Android.Content.Context (Mono.Android): system services, permissions, activities and services, all handled by the device stand-in.
using Android.Content.PM;
using Android.Host;

namespace Android.Content
{
    public abstract class Context : Java.Lang.Object
    {
        public const string LocationService = "location";
        public const string NotificationService = "notification";
        public const string PowerService = "power";
        public const string SensorService = "sensor";

        /// <summary>The app's resources (strings from Resources/values).</summary>
        public Res.Resources Resources => Res.Resources.Instance;

        /// <summary>The app's private files folder, created when first asked for.</summary>
        public Java.IO.File FilesDir
        {
            get
            {
                var path = System.IO.Path.Combine(AndroidDevice.DataDirectory, "internal", "files");
                System.IO.Directory.CreateDirectory(path);
                return new Java.IO.File(path);
            }
        }

        /// <summary>The device's service of that name, or null for one this device lacks.</summary>
        public Java.Lang.Object GetSystemService(string name)
        {
            return AndroidDevice.GetSystemService(name);
        }

        public Permission CheckSelfPermission(string permission)
        {
            return AndroidDevice.IsGranted(permission) ? Permission.Granted : Permission.Denied;
        }

        public void StartActivity(Intent intent)
        {
            AndroidDevice.StartActivity(intent);
        }

        public void StartService(Intent intent)
        {
            AndroidDevice.StartService(intent);
        }

        public void StartForegroundService(Intent intent)
        {
            AndroidDevice.StartService(intent);
        }

        /// <returns>True when the service was running.</returns>
        public bool StopService(Intent intent)
        {
            return AndroidDevice.StopService(intent.Component);
        }
    }
}
