// Stands in for Xamarin.Forms.Platform.Android.FormsAppCompatActivity: the activity that hosts a Xamarin.Forms Application, passing lifecycle and the back key to it; nothing is inflated or drawn.
using global::Android.OS;

namespace Xamarin.Forms.Platform.Android
{
    public class FormsAppCompatActivity : global::Android.App.Activity
    {
        private Application _application;
        private bool _started;
        private bool _paused;

        /// <summary>Layout of the tab bar (Resource.Layout id); kept, as nothing is inflated here.</summary>
        public static int TabLayoutResource { get; set; }

        /// <summary>Layout of the toolbar (Resource.Layout id); kept, as nothing is inflated here.</summary>
        public static int ToolbarResource { get; set; }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
        }

        /// <summary>Makes <paramref name="application"/> the current one; it starts when the activity does.</summary>
        protected void LoadApplication(Application application)
        {
            _application = application ?? throw new System.ArgumentNullException(nameof(application));
            Xamarin.Forms.Application.SetCurrentApplication(application);
        }

        protected override void OnStart()
        {
            base.OnStart();
            if (_application != null && !_started)
            {
                _started = true;
                _application.SendStart();
            }
        }

        protected override void OnResume()
        {
            base.OnResume();
            if (_paused)
                _application?.SendResume();
            _paused = false;
        }

        protected override void OnPause()
        {
            base.OnPause();
            _paused = true;
            _application?.SendSleep();
        }

        /// <summary>The top modal page, else the main page, gets the back key; unhandled, the activity finishes.</summary>
        public override void OnBackPressed()
        {
            var main = _application?.MainPage;
            var modals = main?.Navigation.ModalStack;
            var top = modals?.Count > 0 ? modals[modals.Count - 1] : main;
            if (top?.SendBackButtonPressed() != true)
                base.OnBackPressed();
        }
    }
}
