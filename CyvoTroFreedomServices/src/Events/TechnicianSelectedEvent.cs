/*
 * Prism pub-sub event whose subscribers receive the published ChateauUser as payload.
 */
using CyvoTro.Freedom.Data.Models;
using Prism.Events;

namespace CyvoTro.Freedom.Services.Events
{
    public class TechnicianSelectedEvent : PubSubEvent<ChateauUser>
    {
    }
}
