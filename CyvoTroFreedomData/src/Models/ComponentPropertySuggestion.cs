/*
 * A proposed value for one named property of a component: who suggested it and why, who entered
 * it, and the approval state. The key is SuggestionId, not ComponentId, so one component can have
 * many suggestions.
 */
using System;
using SQLite;

namespace CyvoTro.Freedom.Data.Models
{
    /// <summary>
    /// Row of table ComponentPropertySuggestion.
    /// </summary>
    public class ComponentPropertySuggestion
    {
        public Guid ComponentId { get; set; }
        [PrimaryKey] public Guid SuggestionId { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public string LookupType { get; set; }
        public string SuggestedValue { get; set; }
        public Guid SuggesterId { get; set; }
        public DateTime SuggestedDate { get; set; }
        /// <summary>
        /// Rejected, ApproverId, ApprovedDate and ApprovalEnteredById are all nullable, so a row
        /// can exist before any decision is recorded.
        /// </summary>
        public bool? Rejected { get; set; }
        public Guid? ApproverId { get; set; }
        public DateTime? ApprovedDate { get; set; }
        public Guid ChangeReasonId { get; set; }
        public bool IsNew { get; set; }
        public Guid SuggestionEnteredById { get; set; }
        public Guid? ApprovalEnteredById { get; set; }
    }
}
