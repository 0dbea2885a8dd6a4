/*
 * Binds the app's service interfaces to their Android implementations in DryIoc;
 * AndroidInitializer loads this module while the container is being set up.
 */
using DryIoc;
using DryIoc.Modules;
using CyvoTro.Freedom.Services;
using CyvoTro.Freedom.Services.Interfaces;
using Cyvotro.Common.Android.IO;
using Cyvotro.Common.Android.Services;
using Cyvotro.Common.IO;
using Cyvotro.Common.Services;
using Freedom.Droid.Services;

namespace Freedom.Droid
{
    public class AndroidModule : IModule
    {

        public void RegisterTypes(IRegistrator container)
        {
            // Reuse.Singleton gives one shared instance per container, created on first resolve
            // and reused by every consumer.
            container.Register<IFileManager, AndroidFileManager>(Reuse.Singleton);
            container.Register<IToastService, ToastService>(Reuse.Singleton);
            container.Register<IBluetoothService, AndroidBluetoothService>(Reuse.Singleton);
            container.Register<IVersionService, AndroidVersionService>(Reuse.Singleton);
            container.Register<IBearingService, AndroidBearingService>(Reuse.Singleton);
            container.Register<ILocationService, AndroidLocationService>(Reuse.Singleton);
            container.Register<IAvailableServices, GoogleServices>(Reuse.Singleton);
            container.Register<IExifService, AndroidExifService>(Reuse.Singleton);
            // With no reuse given, DryIoc registers this as transient, so each resolve creates a
            // new StartAnalyzerAndroidService.
            container.Register<IAnalyzerBackgroundService, StartAnalyzerAndroidService>();
            container.Register<IAuthService, AndroidAuthService>(Reuse.Singleton);
        }
    }
}
