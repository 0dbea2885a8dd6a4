/*
 * Hosts the Xamarin.Forms app: OnCreate attaches global exception handlers, initializes the Forms,
 * Essentials, popup, maps and barcode libraries, then loads App with AndroidInitializer, whose
 * RegisterTypes fills the static ContainerRegistry. The three handlers share that field to resolve
 * the logging and dialog services, log the exception and show it, swallowing any error of their
 * own. Permission and activity results are forwarded to ZXing, Xamarin.Essentials and MSAL, and
 * OnDestroy stops the analyzer background service.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using DryIoc;
using DryIoc.Modules;
using Freedom.Droid.Services;
using CyvoTro.Freedom.Extensions;
using Cyvotro.Common.Extensions.Task;
using Cyvotro.Common.Services;
using Microsoft.Identity.Client;
using Prism.DryIoc;
using Prism.Ioc;
using Prism.Services.Dialogs;
using Rg.Plugins.Popup;
using Xamarin.Essentials;
using Xamarin.Forms;
using ZXing.Mobile;

namespace Freedom.Droid
{
    [Activity(Label = "Freedom", Icon = "@mipmap/ic_launcher", Theme = "@style/MainTheme", ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation)]
    public class MainActivity : global::Xamarin.Forms.Platform.Android.FormsAppCompatActivity
    {
        /// <summary>
        /// Null until AndroidInitializer.RegisterTypes runs; the handlers' null-conditional chains
        /// then simply log and show nothing.
        /// </summary>
        public static IContainerRegistry ContainerRegistry;

        protected override void OnDestroy()
        {
            // The intent names the service type explicitly, and the service is stopped through the
            // application context as the activity is destroyed.
            var k = new Intent(Android.App.Application.Context, typeof(AnalyzerAndroidBackgroundService));
            Android.App.Application.Context.StopService(k);
            base.OnDestroy();
        }

        protected override void OnCreate(Bundle bundle)
        {
            try
            {
                AndroidAuthService.MainActivity = this;
                // Both layouts are assigned before base.OnCreate, because FormsAppCompatActivity
                // inflates them during its own OnCreate.
                TabLayoutResource = Resource.Layout.Tabbar;
                ToolbarResource = Resource.Layout.Toolbar;
                // Handlers are attached before any initialization so that later startup failures
                // reach them; until the container is registered they can only break into the
                // debugger.
                AppDomain.CurrentDomain.UnhandledException += CurrentDomainOnUnhandledException;
                TaskScheduler.UnobservedTaskException += TaskSchedulerOnUnobservedTaskException;
                AndroidEnvironment.UnhandledExceptionRaiser += AndroidEnvironmentOnUnhandledException;

                base.OnCreate(bundle);

                Popup.Init(this);
                // Forms flags must be set before Forms.Init; this one enables the experimental
                // CarouselView.
                Forms.SetFlags("CarouselView_Experimental");
                Forms.Init(this, bundle);
                Platform.Init(Application);
                ZXing.Net.Mobile.Forms.Android.Platform.Init();
                Xamarin.FormsGoogleMaps.Init(this, bundle);
                // App receives AndroidInitializer, whose RegisterTypes fills the ContainerRegistry
                // that the handlers below depend on.
                LoadApplication(new App(new AndroidInitializer()));
                MobileBarcodeScanner.Initialize(Application);
            }
            catch (Exception e)
            {
                // Rethrows after the debugger break, so a failed startup is not hidden.
                if (Debugger.IsAttached) Debugger.Break();
                throw;
            }
        }

        private void AndroidEnvironmentOnUnhandledException(object sender, RaiseThrowableEventArgs e)
        {
            if (Debugger.IsAttached)
                Debugger.Break();
            try
            {
                // Any error while resolving, logging or showing the dialog is swallowed, so the
                // handler itself cannot throw.
                var log = ContainerRegistry?.GetContainer()?.Resolve<ILoggingService>();
                log?.Error(e.Exception);
                var dialog = ContainerRegistry?.GetContainer()?.Resolve<IDialogService>();
                dialog?.ShowUnexpectedException(e.Exception).DontWait();
            }
            catch (Exception exception)
            {
            }

            // Marking the exception handled tells Xamarin.Android not to terminate the app for it.
            e.Handled = true;
        }

        private void TaskSchedulerOnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            if (Debugger.IsAttached)
                Debugger.Break();

            try
            {
                var log = ContainerRegistry?.GetContainer()?.Resolve<ILoggingService>();
                log?.Error(e.Exception);
                var dialog = ContainerRegistry?.GetContainer()?.Resolve<IDialogService>();
                dialog?.ShowUnexpectedException(e.Exception).DontWait();
            }
            catch (Exception exception)
            {
            }

            // Marks the faulted task's exception as observed, so the task scheduler does not
            // escalate it.
            e.SetObserved();
        }

        private void CurrentDomainOnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            if (Debugger.IsAttached) Debugger.Break();
            // ExceptionObject is typed object, so non-Exception values are skipped; this event has
            // no handled flag, so logging here cannot keep the process alive.
            if (e.ExceptionObject is Exception exception)
                try
                {
                    var log = ContainerRegistry?.GetContainer()?.Resolve<ILoggingService>();
                    log?.Error(exception);
                    var dialog = ContainerRegistry?.GetContainer()?.Resolve<IDialogService>();
                    dialog?.ShowUnexpectedException(exception).DontWait();
                }
                catch (Exception)
                {
                }
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions,
            [GeneratedEnum] Permission[] grantResults)
        {
            // Forwards permission results to ZXing and Xamarin.Essentials so their pending
            // requests complete, then passes them on to the base activity.
            ZXing.Net.Mobile.Android.PermissionsHandler.OnRequestPermissionsResult(requestCode, permissions,
                grantResults);
            Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }

        protected override void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);
            // Hands the result back to MSAL so an interactive sign-in started from this activity
            // can finish.
            AuthenticationContinuationHelper.SetAuthenticationContinuationEventArgs(requestCode, resultCode, data);
        }
    }
}
