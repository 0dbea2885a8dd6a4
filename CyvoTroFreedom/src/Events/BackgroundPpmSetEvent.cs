/*
 * Prism pub/sub event whose subscribers receive a double payload.
 */
using Prism.Events;

namespace CyvoTro.Freedom.Events {
    class BackgroundPpmSetEvent : PubSubEvent<double> { }
}
