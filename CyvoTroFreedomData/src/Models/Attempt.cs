/*
 * Plain record of one attempt on a component, linking technician, attempt type and method by Guid.
 * sqlite-net keys the row on Id.
 */
using System;
using SQLite;

namespace CyvoTro.Freedom.Data.Models
{
    /// <summary>
    /// Row of table Attempt.
    /// </summary>
    public class Attempt
    {
        [PrimaryKey] public Guid Id { get; set; }
        public Guid ComponentId { get; set; }
        public Guid TechnicianId { get; set; }
        public DateTime DatePerformed { get; set; }
        public Guid AttemptTypeId { get; set; }
        public Guid AttemptMethodId { get; set; }
        public bool IsDirectedMaintenance { get; set; }
        /// <summary>
        /// AttemptBy is free text stored beside TechnicianId. Nothing here ties the two values
        /// together.
        /// </summary>
        public string AttemptBy { get; set; }
    }
}
