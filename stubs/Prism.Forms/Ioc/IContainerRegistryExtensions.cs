// Stands in for Prism's RegisterForNavigation and RegisterDialog extensions.
using Prism.Mvvm;

namespace Prism.Ioc
{
    public static class IContainerRegistryExtensions
    {
        /// <summary>Makes <typeparamref name="TView"/> reachable by navigation under its type name (or <paramref name="name"/>).</summary>
        public static void RegisterForNavigation<TView>(this IContainerRegistry containerRegistry, string name = null)
        {
            containerRegistry.Register(typeof(object), typeof(TView), name ?? typeof(TView).Name);
        }

        /// <summary>Makes <typeparamref name="TView"/> a dialog under its type name (or <paramref name="name"/>), bound to <typeparamref name="TViewModel"/>.</summary>
        public static void RegisterDialog<TView, TViewModel>(this IContainerRegistry containerRegistry, string name = null)
        {
            ViewModelLocationProvider.Register<TView, TViewModel>();
            containerRegistry.Register(typeof(object), typeof(TView), name ?? typeof(TView).Name);
        }
    }
}
