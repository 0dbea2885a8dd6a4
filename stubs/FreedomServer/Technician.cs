// Stands in for the back-office server's technician record (the columns of the app's ChateauUser table).
using System;

namespace FreedomServer
{
    /// <summary>
    /// One entry of DIR/technicians.json; sent as a ChateauUser by api/User/Technicians, without the password.
    /// </summary>
    public sealed record Technician
    {
        public Guid Id { get; init; }
        public string FirstName { get; init; }
        public string LastName { get; init; }
        public string Email { get; init; }
        public DateTime? Birthdate { get; init; }
        public string UserName { get; init; }
        public DateTime? OGIExpFirstInspectionDate { get; init; }
        public int? OGIExpNumInspections { get; init; }
        public string Password { get; init; }
        public bool Active { get; init; } = true;
        public string Roles { get; init; }
        public string Certifications { get; init; }
    }
}
