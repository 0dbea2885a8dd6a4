// Stands in for Prism's IInitialize.
namespace Prism.Navigation
{
    /// <summary>Called once when the page is created for a navigation, before it is shown.</summary>
    public interface IInitialize
    {
        void Initialize(INavigationParameters parameters);
    }
}
