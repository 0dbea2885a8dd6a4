/*
 * Stores reports of unmonitored components in one SQLite table, and runs every command on the
 * MobileDatabaseConnection it is given. CreateTablesAsync has to run on a new database before
 * GetAllAsync or InsertAsync, since both assume the table exists. It can be repeated, because the
 * DDL only creates a missing table. GetAllAsync runs a select * and hands the reader to
 * FromDataReader, which maps columns by position, so the DDL column order and the reader ordinals
 * must stay in step. InsertAsync writes one row through named parameters.
 */
using CyvoTro.Freedom.Data.Core;
using CyvoTro.Freedom.Data.Models.Moc;
using Cyvotro.Common.Extensions.Data;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading.Tasks;

namespace CyvoTro.Freedom.Data.DataAccessors
{
    public class UnmonitoredComponentDataAccessor : ICreateTables
    {
        /// <summary>
        /// Shared connection passed in by the creator; this class opens it lazily through
        /// CreateCommand but never closes or disposes it.
        /// </summary>
        private readonly MobileDatabaseConnection _connection;

        /// <summary>
        /// Ids are 36-character text with COLLATE NOCASE, so comparisons of Guid strings ignore
        /// letter case. IF NOT EXISTS leaves an existing table untouched, so adding a column here
        /// does not change a database that already has the table.
        /// </summary>
        private const string UnmonitoredComponentDdl = @"CREATE TABLE IF NOT EXISTS 'UnmonitoredComponent' (
'Id' varchar(36) primary key not null COLLATE NOCASE ,
'ComponentId' varchar(36) COLLATE NOCASE ,
'UnmonitoredReasonId' varchar(36) COLLATE NOCASE ,
'DateReported' datetime ,
'ReportedById' varchar(36) COLLATE NOCASE ,
'Latitude' float ,
'Longitude' float ,
'GpsAccuracy' float ,
'GpsAltitude' float );";

        /// <summary>
        /// Internal, so only code in this assembly can create the accessor.
        /// </summary>
        internal UnmonitoredComponentDataAccessor(MobileDatabaseConnection connection)
        {
            _connection = connection;
        }

        #region DDL

        public async Task CreateTablesAsync()
        {
            // CreateCommand opens the connection if it is closed, so this can be the first call
            // made on it.
            await using var command = _connection.CreateCommand();
            command.CommandText = UnmonitoredComponentDdl;
            await command.ExecuteNonQueryAsync();
        }

        #endregion

        #region CRUD

        public async Task<List<UnmonitoredComponent>> GetAllAsync()
        {
            await using var command = _connection.CreateCommand();
            command.CommandText = "select * from UnmonitoredComponent;";
            await using var reader = await command.ExecuteReaderAsync();
            return await FromDataReader(reader);
        }

        /// <summary>
        /// Ordinals 0 to 8 follow the DDL order: Id, ComponentId, UnmonitoredReasonId,
        /// DateReported, ReportedById, Latitude, Longitude, GpsAccuracy, GpsAltitude. The reason id
        /// and the four GPS columns use the nullable readers, and the other columns do not. The
        /// float columns come back as decimal. An empty table yields an empty list.
        /// </summary>
        private static async Task<List<UnmonitoredComponent>> FromDataReader(DbDataReader reader)
        {
            var list = new List<UnmonitoredComponent>();
            while (await reader.ReadAsync())
            {
                var item = new UnmonitoredComponent()
                {
                    Id = reader.GetGuid(0),
                    ComponentId = reader.GetGuid(1),
                    UnmonitoredReasonId = reader.GetNullableGuid(2),
                    DateReported = reader.GetDateTime(3),
                    ReportedById = reader.GetGuid(4),
                    Latitude = reader.GetNullableDecimal(5),
                    Longitude = reader.GetNullableDecimal(6),
                    GpsAccuracy = reader.GetNullableDecimal(7),
                    GpsAltitude = reader.GetNullableDecimal(8),
                };
                list.Add(item);
            }

            return list;
        }

        /// <summary>
        /// A plain INSERT: if a row with the same Id already exists, the primary key is violated
        /// and the command fails instead of replacing that row.
        /// </summary>
        public async Task InsertAsync(UnmonitoredComponent unmonitoredComponent)
        {
            await using var command = _connection.CreateCommand();
            command.CommandText = @"INSERT INTO UnmonitoredComponent(Id, ComponentId, UnmonitoredReasonId, DateReported, ReportedById, Latitude, Longitude, GpsAccuracy, GpsAltitude) VALUES (@Id, @ComponentId, @UnmonitoredReasonId, @DateReported, @ReportedById, @Latitude, @Longitude, @GpsAccuracy, @GpsAltitude);";

            var paramId = command.CreateParameter();
            paramId.ParameterName = "@Id";
            // The object cast makes ?? apply to the boxed value. A nullable property with no value
            // boxes to null and is sent as DBNull.Value, which the provider writes as SQL NULL;
            // any other value is sent unchanged.
            paramId.Value = (object)unmonitoredComponent.Id ?? DBNull.Value;
            command.Parameters.Add(paramId);
            var paramComponentId = command.CreateParameter();
            paramComponentId.ParameterName = "@ComponentId";
            paramComponentId.Value = (object)unmonitoredComponent.ComponentId ?? DBNull.Value;
            command.Parameters.Add(paramComponentId);
            var paramUnmonitoredReasonId = command.CreateParameter();
            paramUnmonitoredReasonId.ParameterName = "@UnmonitoredReasonId";
            paramUnmonitoredReasonId.Value = (object)unmonitoredComponent.UnmonitoredReasonId ?? DBNull.Value;
            command.Parameters.Add(paramUnmonitoredReasonId);
            var paramDateReported = command.CreateParameter();
            paramDateReported.ParameterName = "@DateReported";
            paramDateReported.Value = (object)unmonitoredComponent.DateReported ?? DBNull.Value;
            command.Parameters.Add(paramDateReported);
            var paramReportedById = command.CreateParameter();
            paramReportedById.ParameterName = "@ReportedById";
            paramReportedById.Value = (object)unmonitoredComponent.ReportedById ?? DBNull.Value;
            command.Parameters.Add(paramReportedById);
            var paramLatitude = command.CreateParameter();
            paramLatitude.ParameterName = "@Latitude";
            paramLatitude.Value = (object)unmonitoredComponent.Latitude ?? DBNull.Value;
            command.Parameters.Add(paramLatitude);
            var paramLongitude = command.CreateParameter();
            paramLongitude.ParameterName = "@Longitude";
            paramLongitude.Value = (object)unmonitoredComponent.Longitude ?? DBNull.Value;
            command.Parameters.Add(paramLongitude);
            var paramGpsAccuracy = command.CreateParameter();
            paramGpsAccuracy.ParameterName = "@GpsAccuracy";
            paramGpsAccuracy.Value = (object)unmonitoredComponent.GpsAccuracy ?? DBNull.Value;
            command.Parameters.Add(paramGpsAccuracy);
            var paramGpsAltitude = command.CreateParameter();
            paramGpsAltitude.ParameterName = "@GpsAltitude";
            paramGpsAltitude.Value = (object)unmonitoredComponent.GpsAltitude ?? DBNull.Value;
            command.Parameters.Add(paramGpsAltitude);

            await command.ExecuteNonQueryAsync();
        }


        #endregion
    }
}
