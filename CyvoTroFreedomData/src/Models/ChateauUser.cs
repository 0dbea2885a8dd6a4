using System;
using System.Linq;

namespace CyvoTro.Freedom.Data.Models
{
    /// <summary>
    /// Row of table ChateauUser: a technician. Roles lists role names separated by commas,
    /// semicolons or spaces; "Approver" and "Suggester" (any case) grant those rights.
    /// </summary>
    public class ChateauUser
    {
        public Guid Id { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public DateTime? Birthdate { get; set; }
        public string UserName { get; set; }
        public DateTime? OGIExpFirstInspectionDate { get; set; }
        public int? OGIExpNumInspections { get; set; }
        public string Password { get; set; }
        public bool Active { get; set; }
        public string Roles { get; set; }
        public string Certifications { get; set; }

        public string Name => $"{FirstName} {LastName}".Trim();

        public bool IsApprover => HasRole("Approver");

        public bool IsSuggester => HasRole("Suggester");

        private bool HasRole(string role) =>
            (Roles ?? string.Empty).Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
            .Any(r => r.Equals(role, StringComparison.OrdinalIgnoreCase));
    }
}
