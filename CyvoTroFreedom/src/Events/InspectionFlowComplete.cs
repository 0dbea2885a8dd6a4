/*
 * Prism event with no payload; publishing it only notifies subscribers.
 */
using Prism.Events;

namespace CyvoTro.Freedom.Events {
    public class InspectionFlowComplete : PubSubEvent { }
}
