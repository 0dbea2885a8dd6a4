/*
 * Prism pub/sub event delivering the IComponent whose history changed.
 */
using CyvoTro.Freedom.Data.Models;
using Prism.Events;

namespace CyvoTro.Freedom.Events {
    class ComponentHistoryChangedEvent : PubSubEvent<IComponent> { }
}
