// Stands in for DryIoc's ContainerException: a registration or resolution failure.
using System;

namespace DryIoc
{
    /// <summary>Thrown when a service cannot be registered or resolved.</summary>
    public class ContainerException : InvalidOperationException
    {
        public ContainerException(string message, Exception inner = null)
            : base(message, inner)
        {
        }
    }
}
