// Stands in for Prism's IModuleCatalog.
using System;
using System.Collections.Generic;

namespace Prism.Modularity
{
    /// <summary>The modules the app loads, in the order added.</summary>
    public interface IModuleCatalog
    {
        IEnumerable<Type> Modules { get; }
        IModuleCatalog AddModule<TModule>() where TModule : IModule;
    }
}
