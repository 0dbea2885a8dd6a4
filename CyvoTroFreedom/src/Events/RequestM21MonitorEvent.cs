/*
 * Prism pub/sub event delivering an ILookupItem payload to its subscribers.
 */
using CyvoTro.Freedom.Data.Models;
using Prism.Events;

namespace CyvoTro.Freedom.Events
{
    public class RequestM21MonitorEvent : PubSubEvent<ILookupItem> { }
}
