// Stands in for Prism's INavigationResult.
using System;

namespace Prism.Navigation
{
    /// <summary>Outcome of a navigation: failures carry the exception instead of throwing it.</summary>
    public interface INavigationResult
    {
        bool Success { get; }
        Exception Exception { get; }
    }
}
