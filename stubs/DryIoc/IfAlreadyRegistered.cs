// Stands in for DryIoc's IfAlreadyRegistered: what a registration does when the service type already has one.
namespace DryIoc
{
    /// <summary>What to do when the service type is already registered.</summary>
    public enum IfAlreadyRegistered
    {
        /// <summary>Replace the existing registrations (the default here, as in Prism's container rules).</summary>
        Replace,
        /// <summary>Add unless the same implementation type is already registered for the service.</summary>
        AppendNewImplementation
    }
}
