/*
 * Stores landmarks and GPS rows. A GPS row belongs to a landmark by sharing its Id, not through a
 * separate link column. GetByParentId attaches those rows to the landmarks it returns, while the
 * other readers return bare tables.
 */
using System.Collections.Generic;
using System.Linq;
using CyvoTro.Freedom.Data.Models;

namespace CyvoTro.Freedom.Data.Repositories
{
    public class LandmarksRepository : SyncRepository<Landmark>
    {
        public LandmarksRepository(DatabaseSettings databaseSettings) : base(databaseSettings)
        {
        }

        /// <summary>
        /// After loading the parent's landmarks, fetches in one query every GPS row whose Id
        /// matches one of them and pairs them up by Id. Example: for landmarks A and B where only A
        /// has a stored GPS row, B.GpsData stays null.
        /// </summary>
        public List<Landmark> GetByParentId(System.Guid parentId)
        {
            using (var connection = CreateConnection())
            {
                var list = connection.List<Landmark>(p => p.Parent == parentId, false);
                var ids = list.Select(l => l.Id).ToArray();
                var gpsDatas = connection.List<GpsData>(g => ids.Contains(g.Id), false);
                foreach (var landmark in list)
                {
                    landmark.GpsData = gpsDatas.FirstOrDefault(g => g.Id == landmark.Id);
                }

                return list;
            }
        }

        public List<Landmark> GetAllLandmarks()
        {
            using (var connection = CreateConnection())
            {
                var list = connection.List<Landmark>();
                return list;
            }
        }

        public List<GpsData> GetAllGpsData()
        {
            using (var connection = CreateConnection())
            {
                var list = connection.List<GpsData>();
                return list;
            }
        }

        /// <summary>
        /// GetByParentId finds the saved GpsData again only if its Id equals this landmark's Id.
        /// </summary>
        public void Save(Landmark landmark)
        {
            using (var connection = CreateConnection())
            {
                connection.InsertOrReplace(landmark);
                if (landmark.GpsData != null)
                {
                    connection.InsertOrReplace(landmark.GpsData);
                }
            }
        }
    }
}
