using System;
using System.Collections.Generic;
using System.Linq;

namespace CyvoTro.Freedom.Data.Models
{
    /// <summary>
    /// Row of table Connection: a saved link to a Freedom service, with its credentials and the
    /// local copies of its databases, one of them selected.
    /// </summary>
    public class Connection
    {
        private LocalDatabase _selectedDatabase;

        public Guid Id { get; set; }
        public string Name { get; set; }
        public bool IsDefault { get; set; }
        public string FreedomUrl { get; set; }
        public Guid SelectedDatabaseId { get; set; }
        public ConnectionCredentials Credentials { get; set; }
        public List<LocalDatabase> LocalDatabases { get; set; } = new List<LocalDatabase>();

        /// <summary>
        /// Choosing a database also sets SelectedDatabaseId, the column that stores the choice.
        /// </summary>
        public LocalDatabase SelectedDatabase
        {
            get => _selectedDatabase;
            set
            {
                _selectedDatabase = value;
                SelectedDatabaseId = value?.Id ?? Guid.Empty;
            }
        }

        /// <summary>
        /// A connection can be used once it is filled as the app fills one: it names the service
        /// URL, has credentials to sign in with, and lists at least one local database (start-up
        /// opens the first) of which one is selected, so there is a database file to open.
        /// </summary>
        public bool IsValid => !string.IsNullOrWhiteSpace(FreedomUrl)
                               && Credentials != null
                               && LocalDatabases != null && LocalDatabases.Any()
                               && SelectedDatabase != null;
    }
}
