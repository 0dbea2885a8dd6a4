// Stands in for Prism's IModule.
using Prism.Ioc;

namespace Prism.Modularity
{
    /// <summary>A part of the app that registers its types and then initializes.</summary>
    public interface IModule
    {
        void RegisterTypes(IContainerRegistry containerRegistry);
        void OnInitialized(IContainerProvider containerProvider);
    }
}
