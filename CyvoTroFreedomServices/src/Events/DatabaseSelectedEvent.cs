/*
 * Prism pub-sub event whose subscribers receive the published LocalDatabase as payload.
 */
using CyvoTro.Freedom.Data.Models;
using Prism.Events;

namespace CyvoTro.Freedom.Services.Events
{
    public class DatabaseSelectedEvent : PubSubEvent<LocalDatabase>
    {
    }
}
