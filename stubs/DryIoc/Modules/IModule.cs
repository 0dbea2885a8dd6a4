// Stands in for DryIoc.Modules' IModule: a group of registrations.
namespace DryIoc.Modules
{
    /// <summary>Adds its registrations to a container.</summary>
    public interface IModule
    {
        void RegisterTypes(IRegistrator container);
    }
}
