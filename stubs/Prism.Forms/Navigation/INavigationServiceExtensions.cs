// Stands in for Prism's INavigationServiceExtensions.
namespace Prism.Navigation
{
    public static class INavigationServiceExtensions
    {
        /// <summary>The path of page names from the app's root to the service's page, e.g. "/MenuPage/NavigationPage/HomePage".</summary>
        public static string GetNavigationUriPath(this INavigationService navigationService)
        {
            return ((PageNavigationService)navigationService).GetNavigationUriPath();
        }
    }
}
