// Stands in for the Android OS's side of the device: activity and service management, permissions, system services, status bar, toasts and dialogs; the public members are what a host (stubs/AndroidHost, tests) drives the app with.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Hardware;
using Android.Locations;
using Android.OS;
using Android.Widget;
using State = Android.App.Activity.LifecycleState;

namespace Android.Host
{
    /// <summary>
    /// The device the app runs on. Lifecycle callbacks run on <see cref="MainLoop"/>; the events
    /// are raised on the thread that caused them (mostly the main thread).
    /// </summary>
    public static class AndroidDevice
    {
        private static readonly object _gate = new object();
        private static readonly List<Activity> _activities = new List<Activity>();
        private static readonly List<Service> _services = new List<Service>();
        private static readonly List<AlertDialog> _dialogs = new List<AlertDialog>();
        private static readonly Dictionary<int, (Service Owner, Notification Notification)> _notifications = new Dictionary<int, (Service, Notification)>();
        private static readonly HashSet<string> _granted = new HashSet<string>();
        private static (Activity Activity, string[] Permissions, int Code)? _permissionRequest;
        private static (Activity Activity, Intent Intent, int Code)? _resultRequest;
        private static int _startId;

        /// <summary>The folder holding the device's storage: internal/ (app-private), storage/ (shared: Documents, Download), sdcard/ (removable card, when present).</summary>
        public static string DataDirectory { get; set; } = Path.Combine(Path.GetTempPath(), "freedom-android");

        /// <summary>The Android API level (Build.VERSION.SdkInt).</summary>
        public static int SdkLevel { get; set; } = 34;

        /// <summary>Whether Google Play services are installed; no by default.</summary>
        public static bool PlayServicesAvailable { get; set; }

        /// <summary>The activity started last and not finished: the one on screen.</summary>
        public static Activity CurrentActivity
        {
            get
            {
                lock (_gate)
                {
                    return _activities.LastOrDefault();
                }
            }
        }

        public static IReadOnlyList<Service> Services
        {
            get
            {
                lock (_gate)
                {
                    return _services.ToArray();
                }
            }
        }

        /// <summary>The alert dialogs on screen, the top one last.</summary>
        public static IReadOnlyList<AlertDialog> Dialogs
        {
            get
            {
                lock (_gate)
                {
                    return _dialogs.ToArray();
                }
            }
        }

        /// <summary>The status bar's notifications by id.</summary>
        public static IReadOnlyDictionary<int, Notification> Notifications
        {
            get
            {
                lock (_gate)
                {
                    return _notifications.ToDictionary(x => x.Key, x => x.Value.Notification);
                }
            }
        }

        /// <summary>The permissions an activity asks for, now waiting for <see cref="AnswerPermissions"/>; null when none wait.</summary>
        public static IReadOnlyList<string> RequestedPermissions
        {
            get
            {
                lock (_gate)
                {
                    return _permissionRequest?.Permissions;
                }
            }
        }

        /// <summary>The action an activity started for a result, now waiting for <see cref="DeliverActivityResult"/>; null when none waits.</summary>
        public static string RequestedAction
        {
            get
            {
                lock (_gate)
                {
                    return _resultRequest?.Intent.Action;
                }
            }
        }

        /// <summary>A new activity is on screen, or null when the last one finished.</summary>
        public static event Action<Activity> ActivityChanged;

        public static event Action<IReadOnlyList<string>> PermissionsRequested;

        public static event Action<Intent> ActivityForResultRequested;

        public static event Action<Toast> ToastShown;

        public static event Action<AlertDialog> DialogShown;

        public static event Action<Notification> NotificationShown;

        /// <summary>The app asked to open a URI (a browser on a device).</summary>
        public static event Action<System.Uri> UriOpened;

        /// <summary>Starts the activity of <paramref name="app"/> marked MainLauncher, as tapping the app's icon does.</summary>
        public static void Launch(Assembly app)
        {
            var launcher = app.GetTypes().FirstOrDefault(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true)
                           ?? throw new InvalidOperationException($"{app.GetName().Name} has no MainLauncher activity.");
            StartActivity(new Intent(Application.Context, launcher));
        }

        /// <summary>Grants permissions up front, as a user who allowed them before.</summary>
        public static void Grant(params string[] permissions)
        {
            lock (_gate)
            {
                _granted.UnionWith(permissions);
            }
        }

        public static bool IsGranted(string permission)
        {
            lock (_gate)
            {
                return _granted.Contains(permission);
            }
        }

        /// <summary>The user's answer to the waiting permission request: allow all or deny all.</summary>
        public static void AnswerPermissions(bool allow)
        {
            (Activity Activity, string[] Permissions, int Code) request;
            lock (_gate)
            {
                request = _permissionRequest ?? throw new InvalidOperationException("No permission request is waiting.");
                _permissionRequest = null;
                if (allow)
                    _granted.UnionWith(request.Permissions);
            }

            SendPermissionsResult(request.Activity, request.Permissions, request.Code);
        }

        /// <summary>The answer to the waiting StartActivityForResult action, e.g. a picked folder's file:// URI.</summary>
        public static void DeliverActivityResult(Result result, string dataUri)
        {
            (Activity Activity, Intent Intent, int Code) request;
            lock (_gate)
            {
                request = _resultRequest ?? throw new InvalidOperationException("No activity result is waiting.");
                _resultRequest = null;
            }

            var data = dataUri == null ? null : new Intent().SetData(Net.Uri.Parse(dataUri));
            RunOnMainThread(() => request.Activity.DeliverActivityResult(request.Code, result, data));
        }

        /// <summary>The back key: cancels the top dialog (a dialog that is not cancelable keeps it), else goes to the activity on screen.</summary>
        public static void Back()
        {
            RunOnMainThread(() =>
            {
                var dialog = Dialogs.LastOrDefault();
                if (dialog != null)
                {
                    if (dialog.Cancelable)
                        DismissDialog(dialog);
                }
                else
                    CurrentActivity?.OnBackPressed();
            });
        }

        /// <summary>The home key: the activity on screen is paused and stopped.</summary>
        public static void SendToBackground()
        {
            RunOnMainThread(() => CurrentActivity?.MoveTo(State.Created));
        }

        /// <summary>Back to the app: the activity on screen is restarted and resumed.</summary>
        public static void BringToForeground()
        {
            RunOnMainThread(() => CurrentActivity?.MoveTo(State.Resumed));
        }

        /// <summary>A GPS fix, delivered to the app's location listeners.</summary>
        public static void SetLocation(double latitude, double longitude, float accuracy = 5, double altitude = 0, float bearing = 0)
        {
            LocationManager.Instance.Deliver(new Location(LocationManager.GpsProvider)
            {
                Latitude = latitude,
                Longitude = longitude,
                Accuracy = accuracy,
                Altitude = altitude,
                Bearing = bearing
            });
        }

        /// <summary>Switches GPS on or off in the device settings.</summary>
        public static void SetGpsEnabled(bool enabled)
        {
            LocationManager.Instance.SetGpsEnabled(enabled);
        }

        /// <summary>The compass heading, in degrees east of magnetic north, of a device lying flat.</summary>
        public static void SetHeading(double degrees)
        {
            SensorManager.Instance.SetHeading(degrees);
        }

        internal static void RunOnMainThread(Action action)
        {
            MainLoop.Post(action);
        }

        internal static Java.Lang.Object GetSystemService(string name)
        {
            switch (name)
            {
                case Context.LocationService: return LocationManager.Instance;
                case Context.SensorService: return SensorManager.Instance;
                case Context.NotificationService: return NotificationManager.Instance;
                case Context.PowerService: return PowerManager.Instance;
                default: return null;
            }
        }

        internal static void StartActivity(Intent intent)
        {
            if (intent.Component == null)
                throw new InvalidOperationException($"No activity found to handle {intent.Action}.");
            RunOnMainThread(() =>
            {
                var previous = CurrentActivity;
                var activity = (Activity)Activator.CreateInstance(intent.Component);
                activity.Intent = intent;
                lock (_gate)
                {
                    _activities.Add(activity);
                }

                if (previous?.State == State.Resumed)
                    previous.MoveTo(State.Started);
                activity.MoveTo(State.Resumed);
                previous?.MoveTo(State.Created);
                ActivityChanged?.Invoke(activity);
            });
        }

        internal static void StartActivityForResult(Activity activity, Intent intent, int requestCode)
        {
            if (intent.Component != null)
            {
                StartActivity(intent);
                return;
            }

            lock (_gate)
            {
                _resultRequest = (activity, intent, requestCode);
            }

            ActivityForResultRequested?.Invoke(intent);
        }

        internal static void Finish(Activity activity)
        {
            RunOnMainThread(() =>
            {
                bool wasOnScreen;
                lock (_gate)
                {
                    wasOnScreen = activity == _activities.LastOrDefault();
                    if (!_activities.Remove(activity))
                        return;
                }

                if (wasOnScreen)
                {
                    activity.MoveTo(State.Started);
                    CurrentActivity?.MoveTo(State.Resumed);
                }

                activity.MoveTo(State.Destroyed);
                if (wasOnScreen)
                    ActivityChanged?.Invoke(CurrentActivity);
            });
        }

        internal static void FinishAll()
        {
            lock (_gate)
            {
                foreach (var activity in _activities.ToArray())
                    activity.Finish();
            }
        }

        /// <summary>Permissions all granted already are answered at once, without asking.</summary>
        internal static void RequestPermissions(Activity activity, string[] permissions, int requestCode)
        {
            lock (_gate)
            {
                if (!permissions.All(_granted.Contains))
                {
                    _permissionRequest = (activity, permissions, requestCode);
                    permissions = null;
                }
            }

            if (permissions != null)
                SendPermissionsResult(activity, permissions, requestCode);
            else
                PermissionsRequested?.Invoke(RequestedPermissions);
        }

        private static void SendPermissionsResult(Activity activity, string[] permissions, int requestCode)
        {
            var results = permissions.Select(p => IsGranted(p) ? Permission.Granted : Permission.Denied).ToArray();
            RunOnMainThread(() => activity.OnRequestPermissionsResult(requestCode, permissions, results));
        }

        /// <summary>Creates the service if it is not running, then hands it the intent.</summary>
        internal static void StartService(Intent intent)
        {
            RunOnMainThread(() =>
            {
                Service service;
                lock (_gate)
                {
                    service = _services.FirstOrDefault(s => s.GetType() == intent.Component);
                }

                if (service == null)
                {
                    service = (Service)Activator.CreateInstance(intent.Component);
                    lock (_gate)
                    {
                        _services.Add(service);
                    }

                    service.OnCreate();
                }

                service.OnStartCommand(intent, 0, ++_startId);
            });
        }

        /// <returns>True when the service was running.</returns>
        internal static bool StopService(Type serviceType)
        {
            Service service;
            lock (_gate)
            {
                service = _services.FirstOrDefault(s => s.GetType() == serviceType);
            }

            if (service == null)
                return false;
            RunOnMainThread(() =>
            {
                lock (_gate)
                {
                    if (!_services.Remove(service))
                        return;
                }

                RemoveNotifications(service);
                service.OnDestroy();
            });
            return true;
        }

        /// <summary>From API 26 a notification needs a channel the app created, else the foreground start fails as on Android.</summary>
        internal static void ShowNotification(Service owner, int id, Notification notification)
        {
            if (SdkLevel >= 26 && !NotificationManager.Instance.HasChannel(notification.ChannelId))
                throw new InvalidOperationException("Bad notification for startForeground: invalid channel for service notification.");
            lock (_gate)
            {
                _notifications[id] = (owner, notification);
            }

            NotificationShown?.Invoke(notification);
        }

        internal static void RemoveNotifications(Service owner)
        {
            lock (_gate)
            {
                foreach (var id in _notifications.Where(x => x.Value.Owner == owner).Select(x => x.Key).ToArray())
                    _notifications.Remove(id);
            }
        }

        internal static void ShowToast(Toast toast)
        {
            ToastShown?.Invoke(toast);
        }

        internal static void ShowDialog(AlertDialog dialog)
        {
            lock (_gate)
            {
                if (dialog.IsShowing)
                    return;
                dialog.IsShowing = true;
                _dialogs.Add(dialog);
            }

            DialogShown?.Invoke(dialog);
        }

        internal static void DismissDialog(AlertDialog dialog)
        {
            lock (_gate)
            {
                dialog.IsShowing = false;
                _dialogs.Remove(dialog);
            }
        }

        internal static void OpenUri(System.Uri uri)
        {
            UriOpened?.Invoke(uri);
        }
    }
}
