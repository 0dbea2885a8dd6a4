// Stands in for Android.App.Activity (Mono.Android): a screen whose lifecycle the device stand-in (Android.Host.AndroidDevice) drives on the main thread.
using Android.Content;
using Android.Content.PM;
using Android.Host;
using Android.OS;
using Android.Runtime;

namespace Android.App
{
    public class Activity : Context
    {
        internal enum LifecycleState
        {
            New = -1,
            Destroyed = 0,
            Created = 1,
            Started = 2,
            Resumed = 3
        }

        private bool _stopped;

        internal LifecycleState State { get; private set; } = LifecycleState.New;

        /// <summary>The intent that started the activity.</summary>
        public Intent Intent { get; internal set; }

        public Application Application => Application.Instance;

        public bool IsFinishing { get; private set; }

        /// <summary>
        /// These callbacks are empty, and nothing checks that an override calls its base; Android
        /// throws SuperNotCalledException when an override of OnCreate, OnStart, OnResume, OnPause,
        /// OnStop or OnDestroy skips the base call.
        /// </summary>
        protected virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        protected virtual void OnRestart()
        {
        }

        protected virtual void OnStart()
        {
        }

        protected virtual void OnResume()
        {
        }

        protected virtual void OnPause()
        {
        }

        protected virtual void OnStop()
        {
        }

        protected virtual void OnDestroy()
        {
        }

        /// <summary>The back key; by default the activity finishes.</summary>
        public virtual void OnBackPressed()
        {
            Finish();
        }

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions,
            [GeneratedEnum] Permission[] grantResults)
        {
        }

        protected virtual void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
        {
        }

        /// <summary>Asks the user (the host) for the permissions; the answer comes to OnRequestPermissionsResult.</summary>
        public void RequestPermissions(string[] permissions, int requestCode)
        {
            AndroidDevice.RequestPermissions(this, permissions, requestCode);
        }

        /// <summary>Starts the activity, or for an action leaves it to the host, whose answer comes to OnActivityResult.</summary>
        public void StartActivityForResult(Intent intent, int requestCode)
        {
            AndroidDevice.StartActivityForResult(this, intent, requestCode);
        }

        public void Finish()
        {
            IsFinishing = true;
            AndroidDevice.Finish(this);
        }

        internal void DeliverActivityResult(int requestCode, Result resultCode, Intent data)
        {
            OnActivityResult(requestCode, resultCode, data);
        }

        /// <summary>Runs the lifecycle callbacks that lead from the current state to <paramref name="target"/>.</summary>
        internal void MoveTo(LifecycleState target)
        {
            while (State != target && State != LifecycleState.Destroyed)
            {
                switch (State)
                {
                    case LifecycleState.New:
                        State = LifecycleState.Created;
                        // OnCreate always gets null here; Android passes a saved-state bundle when
                        // it recreates an activity.
                        OnCreate(null);
                        break;
                    case LifecycleState.Created when target > State:
                        if (_stopped)
                            OnRestart();
                        State = LifecycleState.Started;
                        OnStart();
                        break;
                    case LifecycleState.Created:
                        State = LifecycleState.Destroyed;
                        OnDestroy();
                        break;
                    case LifecycleState.Started when target > State:
                        State = LifecycleState.Resumed;
                        OnResume();
                        break;
                    case LifecycleState.Started:
                        State = LifecycleState.Created;
                        _stopped = true;
                        OnStop();
                        break;
                    case LifecycleState.Resumed:
                        State = LifecycleState.Started;
                        OnPause();
                        break;
                }
            }
        }
    }
}
