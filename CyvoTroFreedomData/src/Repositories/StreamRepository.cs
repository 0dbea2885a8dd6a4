/*
 * Stores and reads Stream rows, opening and disposing a fresh connection for each call.
 */
using CyvoTro.Freedom.Data.Models;
using System;
using System.Collections.Generic;

namespace CyvoTro.Freedom.Data.Repositories
{
    public class StreamRepository : SyncRepository<Data.Models.Stream>
    {
        public StreamRepository(DatabaseSettings databaseSettings) : base(databaseSettings) { }

        public CyvoTro.Freedom.Data.Models.Stream GetStream(Guid id)
        {
            using (var connection = CreateConnection())
            {
                // Uses the default in-memory filter, so every stream is loaded to find one.
                // Returns null when the Id is absent.
                return connection.FirstOrDefault<Data.Models.Stream>(s => s.Id == id);
            }
        }

        public List<Data.Models.Stream> GetAllStreams()
        {
            using (var connection = CreateConnection())
            {
                return connection.List<Data.Models.Stream>();
            }
        }

        public void Save(Data.Models.Stream stream)
        {
            using (var connection = CreateConnection())
            {
                // Replaces a stored stream with the same primary key, or inserts it.
                connection.InsertOrReplace(stream);
            }
        }
        
        /// <summary>
        /// Unlike the base method, there is no fallback to per-row InsertOrReplace. A failing row
        /// makes the whole call throw, and the transactional InsertAll leaves none of the batch
        /// inserted.
        /// </summary>
        public override void InsertAll(IEnumerable<Data.Models.Stream> streams)
        {
            using (var connection = CreateConnection())
            {
                connection.InsertAll(streams);
            }
        }
    }
}
