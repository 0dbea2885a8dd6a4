// Stands in for DryIoc's IContainer.
namespace DryIoc
{
    /// <summary>A container that both registers and resolves.</summary>
    public interface IContainer : IRegistrator, IResolver
    {
    }
}
