// Stands in for DryIoc's IResolver: the resolution side of the container.
using System;

namespace DryIoc
{
    /// <summary>Resolves services; <see cref="Resolver"/> adds the generic form.</summary>
    public interface IResolver
    {
        /// <summary>Returns the service (the last registration), an IEnumerable of every registration,
        /// or a new instance of an unregistered concrete class.</summary>
        object Resolve(Type serviceType);

        /// <summary>As <see cref="Resolve(Type)"/>, but when a new instance is built, <paramref name="args"/> are
        /// passed to its constructor parameters whose types they fit.</summary>
        object Resolve(Type serviceType, object[] args);
    }
}
