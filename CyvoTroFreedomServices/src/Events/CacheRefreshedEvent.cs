/*
 * A Prism event with no payload, published when a cache refresh completes.
 */
using Prism.Events;

namespace CyvoTro.Freedom.Services.Events
{
    public class CacheRefreshedEvent : PubSubEvent
    {
    }
}
