// Stands in for Prism's INavigationAware.
namespace Prism.Navigation
{
    /// <summary>Told when navigation leaves or reaches the page (or its view model).</summary>
    public interface INavigationAware
    {
        void OnNavigatedFrom(INavigationParameters parameters);
        void OnNavigatedTo(INavigationParameters parameters);
    }
}
