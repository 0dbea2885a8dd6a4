// Stands in for DryIoc's Resolver extensions.
namespace DryIoc
{
    /// <summary>Generic resolve.</summary>
    public static class Resolver
    {
        public static TService Resolve<TService>(this IResolver resolver)
        {
            return (TService)resolver.Resolve(typeof(TService));
        }
    }
}
