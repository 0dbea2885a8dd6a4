// Stands in for Prism's SubscriptionToken: identifies one subscription.
namespace Prism.Events
{
    /// <summary>Returned by Subscribe; passed to Unsubscribe.</summary>
    public class SubscriptionToken
    {
    }
}
