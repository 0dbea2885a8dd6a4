// Stands in for Prism's IPlatformInitializer.
namespace Prism.Ioc
{
    /// <summary>Registers the platform's services before the app's own registrations.</summary>
    public interface IPlatformInitializer
    {
        void RegisterTypes(IContainerRegistry containerRegistry);
    }
}
