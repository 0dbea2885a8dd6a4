// Stands in for DryIoc's IRegistrator: the registration side of the container.
using System;

namespace DryIoc
{
    /// <summary>Registers services; the typed overloads are extensions in <see cref="Registrator"/>.</summary>
    public interface IRegistrator
    {
        /// <summary>Registers <paramref name="implementationType"/> under each of <paramref name="serviceTypes"/>,
        /// sharing one instance between them when the reuse is singleton.</summary>
        void Register(Type[] serviceTypes, Type implementationType, IReuse reuse, IfAlreadyRegistered? ifAlreadyRegistered);

        /// <summary>Registers an existing instance under <paramref name="serviceType"/>.</summary>
        void RegisterInstance(Type serviceType, object instance);

        /// <summary>Registers an existing instance under its static type; reachable without the DryIoc
        /// namespace's extensions (FreedomDroid's AndroidInitializer imports only DryIoc.Modules).</summary>
        void RegisterInstance<TService>(TService instance) => RegisterInstance(typeof(TService), instance);
    }
}
