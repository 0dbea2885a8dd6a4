/*
 * Stores rows of three integer values, DefaultSampleTime, DeflectionPpm and DwellTime, keyed by
 * Id, and reads them back as one record. CreateTablesAsync must run first so that the table
 * exists. InsertAllAsync writes a batch inside one transaction, and Get returns the first row or
 * null.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Threading.Tasks;
using CyvoTro.Freedom.Data.Models;
using CyvoTro.Freedom.Data.Core;

namespace CyvoTro.Freedom.Data.DataAccessors
{
    public class CommonInspectionElementsDataAccessor : ICreateTables
    {
        private readonly MobileDatabaseConnection _connection;
        /// <summary>
        /// IF NOT EXISTS lets repeated calls run without error but never changes an existing table.
        /// Get reads the columns by these positions.
        /// </summary>
        private const string CommonInspectionElementsDdl = @"CREATE TABLE IF NOT EXISTS 'CommonInspectionElements' (
'Id' varchar(36) primary key not null COLLATE NOCASE ,
'DefaultSampleTime' integer ,
'DeflectionPpm' integer ,
'DwellTime' integer );";

        internal CommonInspectionElementsDataAccessor(MobileDatabaseConnection connection)
        {
            _connection = connection;
        }

        public async Task CreateTablesAsync()
        {
            await using var command = _connection.CreateCommand();
            command.CommandText = CommonInspectionElementsDdl;
            await command.ExecuteNonQueryAsync();
        }

        public async Task InsertAllAsync(IEnumerable<CommonInspectionElements> commonInspectionElements)
        {
            // The connection is opened first so that BeginTransaction can run. All inserts then
            // share that transaction, so a failure such as a duplicate Id skips Commit, and the
            // disposed transaction rolls back the rows already added.
            await _connection.OpenAsync();
            await using var transaction = _connection.Connection.BeginTransaction();
            await using var command = _connection.CreateCommand();

            command.CommandText =
                "INSERT INTO CommonInspectionElements (Id, DefaultSampleTime, DeflectionPpm, DwellTime) VALUES (@Id, @DefaultSampleTime, @DeflectionPpm, @DwellTime);";
            command.Transaction = transaction;

            // The four parameters are created once, and only their Values change for each row.
            // None of them has a DBNull fallback, so Id and the three integers are expected to be
            // set.
            var id = command.CreateParameter();
            id.ParameterName = "@Id";
            command.Parameters.Add(id);

            var defaultSampleTime = command.CreateParameter();
            defaultSampleTime.ParameterName = "@DefaultSampleTime";
            command.Parameters.Add(defaultSampleTime);

            var deflectionPpm = command.CreateParameter();
            deflectionPpm.ParameterName = "@DeflectionPpm";
            command.Parameters.Add(deflectionPpm);

            var dwellTime = command.CreateParameter();
            dwellTime.ParameterName = "@DwellTime";
            command.Parameters.Add(dwellTime);
            
            foreach (var commonInspectionElement in commonInspectionElements)
            {
                id.Value = commonInspectionElement.Id;
                defaultSampleTime.Value = commonInspectionElement.DefaultSampleTime;
                deflectionPpm.Value = commonInspectionElement.DeflectionPpm;
                dwellTime.Value = commonInspectionElement.DwellTime;
                await command.ExecuteNonQueryAsync();
            }
            
            transaction.Commit();
        }

        /// <summary>
        /// Reads the table as a single record. With no rows it returns null. With several rows it
        /// returns whichever row the database yields first, since the query has no ORDER BY.
        /// GetInt32 on ordinals 1 to 3 expects those columns to be non-NULL.
        /// </summary>
        public CommonInspectionElements? Get()
        {
            using var command = _connection.CreateCommand();
            command.CommandText = "SELECT * FROM CommonInspectionElements;";
            using var reader = command.ExecuteReader();

            if (!reader.Read())
                return null;

            return new CommonInspectionElements
            {
                Id = reader.GetGuid(0),
                DefaultSampleTime = reader.GetInt32(1),
                DeflectionPpm = reader.GetInt32(2),
                DwellTime = reader.GetInt32(3)
            };
        }
    }
}
