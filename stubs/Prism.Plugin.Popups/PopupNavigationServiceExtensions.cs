// Stands in for Prism.Plugin.Popups' ClearPopupStackAsync extension.
using System;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Services;

namespace Prism.Navigation
{
    public static class PopupNavigationServiceExtensions
    {
        /// <summary>Closes every open popup (and dialog shown as one).</summary>
        public static async Task<INavigationResult> ClearPopupStackAsync(this INavigationService navigationService, INavigationParameters parameters = null, bool animated = true)
        {
            try
            {
                await PopupNavigation.Instance.PopAllAsync(animated);
                return new NavigationResult { Success = true };
            }
            catch (Exception ex)
            {
                return new NavigationResult { Success = false, Exception = ex };
            }
        }
    }
}
