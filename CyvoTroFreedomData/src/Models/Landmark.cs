/*
 * Named point of interest under a parent. Its GpsData is [Ignore]d, so it is loaded and saved
 * through its own table.
 */
using System;
using SQLite;

namespace CyvoTro.Freedom.Data.Models
{
    /// <summary>
    /// Row of table Landmark.
    /// </summary>
    public class Landmark
    {
        [PrimaryKey] public Guid Id { get; set; }
        public Guid Parent { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public string Comment { get; set; }
        [Ignore] public GpsData GpsData { get; set; }
    }
}
