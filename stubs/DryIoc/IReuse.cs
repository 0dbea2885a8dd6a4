// Stands in for DryIoc's IReuse: how long a registered service's instance lives.
namespace DryIoc
{
    /// <summary>Lifetime of the instances of a registration.</summary>
    public interface IReuse
    {
        /// <summary>True when one instance is kept for the life of the container.</summary>
        bool IsSingleton { get; }
    }
}
