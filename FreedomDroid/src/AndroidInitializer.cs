/*
 * Prism calls RegisterTypes with its registry; it adds the Android application context and every
 * AndroidModule binding to the underlying DryIoc container, then keeps the registry in
 * MainActivity.ContainerRegistry for the activity's exception handlers.
 */
using Android.App;
using Android.Content;
using DryIoc.Modules;
using Prism.DryIoc;
using Prism.Ioc;

namespace Freedom.Droid
{
    public class AndroidInitializer : IPlatformInitializer
    {
        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
            try
            {

                containerRegistry.GetContainer().RegisterInstance(Application.Context);
                containerRegistry.GetContainer().RegisterModule<AndroidModule>();
                MainActivity.ContainerRegistry = containerRegistry;
            }
            catch (System.Exception e)
            {
                if (System.Diagnostics.Debugger.IsAttached)
                    System.Diagnostics.Debugger.Break();
                throw;
            }
        }
    }
}
