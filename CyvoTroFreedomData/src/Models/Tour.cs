/*
 * Plain row for a tour with a name, a type text and a safety equipment text, keyed on Id through
 * the SQLite PrimaryKey attribute.
 */
using System;
using SQLite;

namespace CyvoTro.Freedom.Data.Models
{
    /// <summary>
    /// Row of table Tour.
    /// </summary>
    public class Tour
    {
        [PrimaryKey] public Guid Id { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public string SafetyEquipment { get; set; }
    }
}
