/*
 * Plain row for one checklist question with the answer counted as correct, an Order number, an
 * Enabled flag and an optional ComponentTypeId link.
 */
using System;

namespace CyvoTro.Freedom.Data.Models.Safety
{
    /// <summary>
    /// Row of table SimpleMaintenanceChecklist.
    /// </summary>
    public class SimpleMaintenanceChecklist
    {
        public Guid Id { get; set; }
        public bool Enabled { get; set; }
        public int Order { get; set; }
        public Guid? ComponentTypeId { get; set; }
        public bool CorrectAnswer { get; set; }
        public string Question { get; set; }
    }
}
