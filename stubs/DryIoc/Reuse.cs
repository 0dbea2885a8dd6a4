// Stands in for DryIoc's Reuse: the singleton and transient lifetimes.
namespace DryIoc
{
    /// <summary>The lifetimes a registration can have.</summary>
    public static class Reuse
    {
        /// <summary>One instance per registration for the life of the container.</summary>
        public static readonly IReuse Singleton = new Kind(true);

        /// <summary>A new instance on every resolve.</summary>
        public static readonly IReuse Transient = new Kind(false);

        private sealed class Kind : IReuse
        {
            public Kind(bool isSingleton)
            {
                IsSingleton = isSingleton;
            }

            public bool IsSingleton { get; }
        }
    }
}
