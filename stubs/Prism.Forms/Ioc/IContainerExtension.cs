// Stands in for Prism's IContainerExtension.
namespace Prism.Ioc
{
    /// <summary>The app's container, both sides.</summary>
    public interface IContainerExtension : IContainerProvider, IContainerRegistry
    {
    }
}
