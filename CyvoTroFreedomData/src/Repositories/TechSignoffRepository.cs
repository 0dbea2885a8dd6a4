/*
 * Adds and reads TechSignoff rows, opening and disposing a fresh connection for each call.
 */
using CyvoTro.Freedom.Data.Models;
using System.Collections.Generic;

namespace CyvoTro.Freedom.Data.Repositories
{
    public class TechSignoffRepository : SyncRepository<TechSignoff>
    {
        public TechSignoffRepository(DatabaseSettings databaseSettings) : base(databaseSettings) {}

        public void Save(TechSignoff signoff)
        {
            using (var connection = CreateConnection())
            {
                // Uses plain Insert, so it always adds a row rather than replacing one that has
                // the same key.
                connection.Insert(signoff);
            }
        }

        public List<TechSignoff> GetTechSignoffs()
        {
            using (var connection = CreateConnection())
            {
                return connection.List<TechSignoff>();
            }
        }

        public bool AnySignoffs()
        {
            using (var connection = CreateConnection())
            {
                // Checks only whether the table has any row at all.
                return connection.Any<TechSignoff>();
            }
        }
    }
}
