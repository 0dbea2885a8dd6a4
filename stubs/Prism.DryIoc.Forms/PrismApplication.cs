// Stands in for Prism.DryIoc.Forms' PrismApplication: a Prism application on a DryIoc container.
using DryIoc;
using Prism.Ioc;

namespace Prism.DryIoc
{
    /// <summary>The application base class: see <see cref="PrismApplicationBase"/> for the start-up order.</summary>
    public abstract class PrismApplication : PrismApplicationBase
    {
        protected PrismApplication(IPlatformInitializer platformInitializer = null)
            : base(platformInitializer)
        {
        }

        protected override IContainerExtension CreateContainerExtension()
        {
            return new DryIocContainerExtension(new Container());
        }
    }
}
