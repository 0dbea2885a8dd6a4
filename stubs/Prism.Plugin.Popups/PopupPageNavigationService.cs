// Stands in for Prism.Plugin.Popups' PopupPageNavigationService.
using System.Linq;
using System.Threading.Tasks;
using Prism.Ioc;
using Prism.Navigation;
using Rg.Plugins.Popup.Services;

namespace Prism.Plugin.Popups
{
    /// <summary>Page navigation where going back closes the top popup when one is open.</summary>
    public class PopupPageNavigationService : PageNavigationService
    {
        public PopupPageNavigationService(IContainerProvider container)
            : base(container)
        {
        }

        public override async Task<INavigationResult> GoBackAsync(INavigationParameters parameters)
        {
            if (PopupNavigation.Instance.PopupStack.Any())
            {
                await PopupNavigation.Instance.PopAsync();
                return new NavigationResult { Success = true };
            }
            return await base.GoBackAsync(parameters);
        }
    }
}
