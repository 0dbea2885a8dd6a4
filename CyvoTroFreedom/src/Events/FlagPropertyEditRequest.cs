/*
 * Prism pub/sub event handing a FlagLookupPropertyViewModel to edit-request subscribers.
 */
using CyvoTro.Freedom.ViewModels.SmartFlag;
using Prism.Events;

namespace CyvoTro.Freedom.Events
{
    public class FlagPropertyEditRequest : PubSubEvent<FlagLookupPropertyViewModel> { }
}
