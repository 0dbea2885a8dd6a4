/*
 * Maps a component type in a given physical state to an external regulation. All three ids are
 * required Guids.
 */
using System;

namespace CyvoTro.Freedom.Data.Models
{
    /// <summary>
    /// Row of table ExternalRegulationMap.
    /// </summary>
    public class ExternalRegulationMap
    {
        public Guid Id { get; set; }
        public Guid ComponentTypeId { get; set; }
        public Guid PhysicalStateId { get; set; }
        public Guid ExternalRegulationId { get; set; }
    }
}
