/*
 * Reads picklist entries through the mobile database the provider hands back. The repository keeps
 * no database of its own and asks the provider for it again on every call.
 */
using System.Collections.Generic;
using System.Linq;
using CyvoTro.Freedom.Data.Models;

namespace CyvoTro.Freedom.Data.Repositories
{
    /// <summary>
    /// Reads picklist entries from the open mobile database.
    /// </summary>
    public class LookupRepository : ILookupRepository
    {
        private readonly IDatabaseProvider _databaseProvider;

        public LookupRepository(IDatabaseProvider databaseProvider)
        {
            _databaseProvider = databaseProvider;
        }

        /// <summary>
        /// With includeDeleted true, every entry that Lookups.GetAll gives is returned; otherwise
        /// entries flagged IsDeleted are dropped. Each call builds a new list.
        /// </summary>
        public List<LookupItem> GetAll(KnownPicklist picklist, bool includeDeleted)
        {
            return _databaseProvider.GetMobileDatabase().Lookups.GetAll(picklist)
                .Where(l => includeDeleted || !l.IsDeleted).ToList();
        }
    }
}
