/*
 * A single stored position keyed by Id. Its coordinates are non-nullable doubles, so an unset
 * position reads as 0.
 */
using System;
using SQLite;

namespace CyvoTro.Freedom.Data.Models
{
    /// <summary>
    /// Row of table GpsData.
    /// </summary>
    public class GpsData
    {
        [PrimaryKey] public Guid Id { get; set; }
        public double Longitude { get; set; }
        public double Latitude { get; set; }
        public double Altitude { get; set; }
    }
}
