// Stands in for Prism.Plugin.Popups' registration extensions.
using Prism.Ioc;
using Prism.Navigation;
using Prism.Services.Dialogs;

namespace Prism.Plugin.Popups
{
    public static class PopupRegistrationExtensions
    {
        /// <summary>Navigation services that close the top popup first on going back.</summary>
        public static void RegisterPopupNavigationService(this IContainerRegistry containerRegistry)
        {
            containerRegistry.Register(typeof(INavigationService), typeof(PopupPageNavigationService));
        }

        /// <summary>Dialogs shown as popups.</summary>
        public static void RegisterPopupDialogService(this IContainerRegistry containerRegistry)
        {
            containerRegistry.RegisterSingleton(typeof(IDialogService), typeof(PopupDialogService));
        }
    }
}
