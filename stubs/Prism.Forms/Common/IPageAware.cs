// Stands in for Prism's IPageAware: a service that knows the page it belongs to.
using Xamarin.Forms;

namespace Prism.Common
{
    /// <summary>Implemented by navigation services created for one page.</summary>
    public interface IPageAware
    {
        Page Page { get; set; }
    }
}
