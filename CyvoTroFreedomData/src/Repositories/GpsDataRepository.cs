/*
 * Reads and writes GPS rows by Id, each on its own short-lived connection. GetById returns the
 * default value when FirstOrDefault finds no row, and Save passes the row to InsertOrReplace.
 */
using System;
using System.Linq;
using CyvoTro.Freedom.Data.Models;

namespace CyvoTro.Freedom.Data.Repositories
{
    public class GpsDataRepository : SyncRepository<GpsData>
    {
        public GpsDataRepository(DatabaseSettings databaseSettings) : base(databaseSettings)
        {
        }

        public GpsData GetById(Guid id)
        {
            using (var connection = CreateConnection())
            {
                return connection.FirstOrDefault<GpsData>(g => g.Id == id, false);
            }
        }

        public void Save(GpsData gpsData)
        {
            using (var connection = CreateConnection())
            {
                connection.InsertOrReplace(gpsData);
            }
        }
    }
}
