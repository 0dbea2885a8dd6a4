/*
 * Prism pub/sub event delivering an Analyzer instance to its subscribers.
 */
using CyvoTro.Freedom.Data.Models;
using Prism.Events;

namespace CyvoTro.Freedom.Events {
    class ManualAnalyzerSetEvent : PubSubEvent<Analyzer> { }
}
