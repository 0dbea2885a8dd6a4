// Stands in for Prism's NavigationResult.
using System;

namespace Prism.Navigation
{
    /// <summary>Outcome of a navigation.</summary>
    public class NavigationResult : INavigationResult
    {
        public bool Success { get; set; }
        public Exception Exception { get; set; }
    }
}
