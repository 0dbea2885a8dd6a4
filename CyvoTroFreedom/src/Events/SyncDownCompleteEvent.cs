/*
 * Prism event with no payload; subscribers are notified without data.
 */
using Prism.Events;

namespace CyvoTro.Freedom.Events {

    class SyncDownCompleteEvent : PubSubEvent { }
}
