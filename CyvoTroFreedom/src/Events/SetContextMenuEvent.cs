/*
 * Prism pub/sub event passing a List of MenuItem objects to subscribers.
 */
using CyvoTro.Freedom.Models;
using Prism.Events;
using System.Collections.Generic;

namespace CyvoTro.Freedom.Events {
    public class SetContextMenuEvent : PubSubEvent<List<MenuItem>> { }
}
