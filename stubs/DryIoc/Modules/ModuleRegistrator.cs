// Stands in for DryIoc.Modules' RegisterModule extension.
namespace DryIoc.Modules
{
    /// <summary>Loads a module into a container.</summary>
    public static class ModuleRegistrator
    {
        /// <summary>Creates the module and lets it register its types.</summary>
        public static void RegisterModule<TModule>(this IRegistrator registrator)
            where TModule : IModule, new()
        {
            new TModule().RegisterTypes(registrator);
        }
    }
}
