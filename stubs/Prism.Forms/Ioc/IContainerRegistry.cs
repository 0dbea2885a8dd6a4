// Stands in for Prism's IContainerRegistry.
using System;

namespace Prism.Ioc
{
    /// <summary>The registering side of the app's container.</summary>
    public interface IContainerRegistry
    {
        IContainerRegistry RegisterInstance(Type type, object instance);
        IContainerRegistry RegisterSingleton(Type from, Type to);
        IContainerRegistry Register(Type from, Type to);

        /// <summary>Registers <paramref name="to"/> (transient) under a name, as pages and dialogs are.</summary>
        IContainerRegistry Register(Type from, Type to, string name);
    }
}
