// Stands in for Prism's IDestructible.
namespace Prism.Navigation
{
    /// <summary>Called when the page is removed from navigation for good.</summary>
    public interface IDestructible
    {
        void Destroy();
    }
}
