using System;
using System.Collections.Generic;
using CyvoTro.Freedom.Data.Models;

namespace CyvoTro.Freedom.Data.Repositories.Safety
{
    /// <summary>
    /// Safety notices of location units, kept in memory once read from the mobile database.
    /// </summary>
    public class LUnitSafetyNoticeRepository
    {
        private readonly IDatabaseProvider _databaseProvider;
        private readonly Dictionary<Guid, LUnitSafetyNotice> _cache = new Dictionary<Guid, LUnitSafetyNotice>();

        public LUnitSafetyNoticeRepository(IDatabaseProvider databaseProvider)
        {
            _databaseProvider = databaseProvider;
        }

        /// <summary>
        /// The notice of the location unit with this id; null when it has none or the id is not a
        /// Guid.
        /// </summary>
        public LUnitSafetyNotice GetFromCache(string locationUnitId)
        {
            if (!Guid.TryParse(locationUnitId, out var id))
            {
                return null;
            }
            if (!_cache.TryGetValue(id, out var notice))
            {
                notice = _databaseProvider.GetMobileDatabase().LunitSafetyNotices.GetAsync(id).GetAwaiter().GetResult();
                _cache[id] = notice;
            }
            return notice;
        }

        public void Save(LUnitSafetyNotice notice)
        {
            _databaseProvider.GetMobileDatabase().LunitSafetyNotices.InsertOrUpdateAsync(notice).GetAwaiter().GetResult();
            _cache[notice.LocationUnitId] = notice;
        }
    }
}
