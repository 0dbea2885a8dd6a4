// Stands in for Prism.DryIoc's PrismIocExtensions, plus the DryIoc-reuse and module registrations the app calls on IContainerRegistry.
using DryIoc;
using DryIoc.Modules;
using Prism.Ioc;

namespace Prism.DryIoc
{
    public static class PrismIocExtensions
    {
        /// <summary>The DryIoc container behind the registry.</summary>
        public static IContainer GetContainer(this IContainerRegistry containerRegistry)
        {
            return ((DryIocContainerExtension)containerRegistry).Instance;
        }

        public static void Register<TFrom, TTo>(this IContainerRegistry containerRegistry, IReuse reuse)
            where TTo : TFrom
        {
            containerRegistry.GetContainer().Register<TFrom, TTo>(reuse);
        }

        public static void Register<T>(this IContainerRegistry containerRegistry, IReuse reuse)
        {
            containerRegistry.GetContainer().Register<T>(reuse);
        }

        /// <summary>Creates the DryIoc module and lets it register its types.</summary>
        public static void RegisterModule<TModule>(this IContainerRegistry containerRegistry)
            where TModule : IModule, new()
        {
            containerRegistry.GetContainer().RegisterModule<TModule>();
        }
    }
}
