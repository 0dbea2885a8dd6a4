// Stands in for Prism's IContainerProvider.
using System;

namespace Prism.Ioc
{
    /// <summary>The resolving side of the app's container.</summary>
    public interface IContainerProvider
    {
        object Resolve(Type type);

        /// <summary>Resolves <paramref name="type"/>, passing the given instances to its constructor where their types fit.</summary>
        object Resolve(Type type, params (Type Type, object Instance)[] parameters);

        /// <summary>Resolves the type registered under <paramref name="name"/> (pages and dialogs).</summary>
        object Resolve(Type type, string name);
    }
}
