/*
 * Prism event with no payload; subscribers are notified without data.
 */
using Prism.Events;

namespace CyvoTro.Freedom.Events {
    public class InspectionFlowStarted : PubSubEvent { }
}
