// Stands in for Prism's NavigationParameters.
using Prism.Common;

namespace Prism.Navigation
{
    /// <summary>Values passed along with a navigation.</summary>
    public class NavigationParameters : ParametersBase, INavigationParameters
    {
    }
}
