/*
 * Prism pub/sub event delivering the CarriedPropertyViewModel whose deletion is requested.
 */
using CyvoTro.Freedom.ViewModels.SmartFlag;
using Prism.Events;

namespace CyvoTro.Freedom.Events
{
    public class CarriedPropertyDeleteRequestedEvent : PubSubEvent<CarriedPropertyViewModel> { }
}
