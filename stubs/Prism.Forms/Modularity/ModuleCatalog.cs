// Stands in for Prism's ModuleCatalog.
using System;
using System.Collections.Generic;

namespace Prism.Modularity
{
    /// <summary>The modules the app loads, in the order added.</summary>
    public class ModuleCatalog : IModuleCatalog
    {
        private readonly List<Type> _modules = new List<Type>();

        public IEnumerable<Type> Modules => _modules;

        public IModuleCatalog AddModule<TModule>() where TModule : IModule
        {
            if (!_modules.Contains(typeof(TModule)))
            {
                _modules.Add(typeof(TModule));
            }
            return this;
        }
    }
}
