/*
 * Lookup entry for an emission point, ordered by Rank. It can be limited to one component type and
 * nested under another entry through ParentId. IsNew and IsDeleted are flags kept on the row
 * itself.
 */
using System;

namespace CyvoTro.Freedom.Data.Models
{
    /// <summary>
    /// Row of table EmissionPoint.
    /// </summary>
    public class EmissionPoint
    {
        public Guid Id { get; set; }
        public bool IsNew { get; set; }
        public Guid? ComponentType { get; set; }
        public string SysCode { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public int Rank { get; set; }
        public string Type { get; set; }
        public Guid? ParentId { get; set; }
        public bool IsDeleted { get; set; }
    }
}
