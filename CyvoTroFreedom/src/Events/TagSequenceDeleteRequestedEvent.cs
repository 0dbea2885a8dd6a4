/*
 * Prism pub/sub event delivering the TagSequenceViewModel whose deletion is requested.
 */
using CyvoTro.Freedom.ViewModels.SmartFlag;
using Prism.Events;

namespace CyvoTro.Freedom.Events
{
    public class TagSequenceDeleteRequestedEvent : PubSubEvent<TagSequenceViewModel> { }
}
