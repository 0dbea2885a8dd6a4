/*
 * Join row placing one component on one tour. The key is Id, not the pair, so the same pairing can
 * appear in more than one row.
 */
using System;
using SQLite;

namespace CyvoTro.Freedom.Data.Models
{
    /// <summary>
    /// Row of table ComponentTourMap.
    /// </summary>
    public class ComponentTourMap : IComponentTourMap
    {
        [PrimaryKey] public Guid Id { get; set; }
        public Guid TourId { get; set; }
        public Guid ComponentId { get; set; }
    }
}
