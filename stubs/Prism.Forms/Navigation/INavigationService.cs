// Stands in for Prism's INavigationService.
using System.Threading.Tasks;

namespace Prism.Navigation
{
    /// <summary>Navigates by page names: "/A/B" replaces the whole app's pages, "A" goes on from the current page.</summary>
    public interface INavigationService
    {
        Task<INavigationResult> NavigateAsync(string name);
        Task<INavigationResult> NavigateAsync(string name, INavigationParameters parameters);
        Task<INavigationResult> GoBackAsync(INavigationParameters parameters);
    }
}
