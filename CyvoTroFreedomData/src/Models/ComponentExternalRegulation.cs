/*
 * Links a component to an external regulation under a design type and compliance group, with an
 * optional exemption and a historical start and end.
 */
using System;

namespace CyvoTro.Freedom.Data.Models
{
    /// <summary>
    /// Row of table ComponentExternalRegulation.
    /// </summary>
    public class ComponentExternalRegulation
    {
        public Guid Id { get; set; }
        public Guid ComponentId { get; set; }
        public Guid ExternalRegulationId { get; set; }
        public Guid DesignTypeId { get; set; }
        public Guid ComplianceGroupId { get; set; }
        public Guid? ExemptionId { get; set; }
        public DateTime HistoricalStart { get; set; }
        /// <summary>
        /// Nullable, so a null end leaves the historical window open.
        /// </summary>
        public DateTime? HistoricalEnd { get; set; }
        public bool IsNew { get; set; }
        public bool IsDeleted { get; set; }
        public Guid? ChateauUserId { get; set; }
    }
}
