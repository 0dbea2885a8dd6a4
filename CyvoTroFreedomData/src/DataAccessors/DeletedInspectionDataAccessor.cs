/*
 * Keeps a record of deleted inspections in a separate SQLite table. CreateTablesAsync creates the
 * table, InsertAsync adds one row per deleted inspection, and GetAllAsync reads every row back
 * into DeletedInspection objects. All three methods run asynchronously with one command each on
 * the shared MobileDatabaseConnection, and the table's column order is what the reader's
 * positional mapping relies on.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Threading.Tasks;
using Cyvotro.Common.Extensions.Data;
using Cyvotro.Common.Extensions.Object;
using CyvoTro.Freedom.Data.Core;
using CyvoTro.Freedom.Data.Extensions;
using CyvoTro.Freedom.Data.Models;

namespace CyvoTro.Freedom.Data.DataAccessors;

public class DeletedInspectionDataAccessor : ICreateTables
{
    private readonly MobileDatabaseConnection _connection;
    /// <summary>
    /// The column order fixes the ordinals FromDataReader reads after select *. Id is the primary
    /// key and is compared ignoring case, and Pass is an integer column that is read back with
    /// GetBoolean.
    /// </summary>
    private const string DeletedInspectionDdl = "CREATE TABLE IF NOT EXISTS 'DeletedInspection' (\r\n" +
                                                "'Id' varchar(36) primary key not null COLLATE NOCASE ,\r\n" +
                                                "'DatePerformed' datetime,\r\n" +
                                                "'TechId' varchar(36) COLLATE NOCASE ,\r\n" +
                                                "'ComponentId' varchar(36) COLLATE NOCASE ,\r\n" +
                                                "'InspectionTypeId' varchar(36) COLLATE NOCASE ,\r\n" +
                                                "'InspectionReasonId' varchar(36) COLLATE NOCASE ,\r\n" +
                                                "'DeletedById' varchar(36) COLLATE NOCASE ,\r\n" +
                                                "'DeletedDate' datetime,\r\n" +
                                                "'Comment' varchar,\r\n" +
                                                "'Pass' integer,\r\n" +
                                                "'NetPpm' float,\r\n" +
                                                "'Accuracy' float,\r\n" +
                                                "'Longitude' float,\r\n" +
                                                "'Latitude' float,\r\n" +
                                                "'Altitude' float );";
    internal DeletedInspectionDataAccessor(MobileDatabaseConnection connection)
    {
        _connection = connection;
    }
    /// <summary>
    /// IF NOT EXISTS lets this run on every start without error, but a table that already exists
    /// keeps its old columns.
    /// </summary>
    public async Task CreateTablesAsync()
    {
        await using var command = _connection.CreateCommand();
        command.CommandText = DeletedInspectionDdl;
        await command.ExecuteNonQueryAsync();
    }
    /// <summary>
    /// Returns every row with no filter and no ordering, so the order is whatever SQLite yields.
    /// </summary>
    public async Task<List<DeletedInspection>> GetAllAsync()
    {
        await using var command = _connection.CreateCommand();
        command.CommandText = "select * from DeletedInspection;";
        await using var reader = await command.ExecuteReaderAsync();
        return await FromDataReader(reader);
    }
    /// <summary>
    /// Reads columns 0 to 14 by position. Comment and the five measurements go through
    /// GetStringOrDefault or GetNullableDouble, while the Ids, both dates and Pass use plain
    /// getters with no null handling here.
    /// </summary>
    private static async Task<List<DeletedInspection>> FromDataReader(DbDataReader reader)
    {
        var deletedInspections = new List<DeletedInspection>();
        while (await reader.ReadAsync())
        {
            var datapoint = new DeletedInspection()
            {
                Id = reader.GetGuid(0),
                DatePerformed = reader.GetDateTime(1),
                TechId = reader.GetGuid(2),
                ComponentId = reader.GetGuid(3),
                InspectionTypeId = reader.GetGuid(4),
                InspectionReasonId = reader.GetGuid(5),
                DeletedById = reader.GetGuid(6),
                DeletedDate = reader.GetDateTime(7),
                Comment = reader.GetStringOrDefault(8),
                Pass = reader.GetBoolean(9),
                NetPpm = reader.GetNullableDouble(10),
                Accuracy = reader.GetNullableDouble(11),
                Longitude = reader.GetNullableDouble(12),
                Latitude = reader.GetNullableDouble(13),
                Altitude = reader.GetNullableDouble(14)
            };
            deletedInspections.Add(datapoint);
        }
        return deletedInspections;
    }
    /// <summary>
    /// A plain INSERT, unlike the REPLACE used for connections: inserting an Id that is already
    /// stored, even with different letter case, fails on the primary key instead of overwriting the
    /// row. Comment, Pass and the measurements pass through AsDbNull, while the Ids and dates are
    /// bound as they are.
    /// </summary>
    public async Task InsertAsync(DeletedInspection deletedInspection)
    {
        await using var command = _connection.CreateCommand();
        command.CommandText = "INSERT INTO DeletedInspection " +
                              "(Id, DatePerformed, TechId, ComponentId, InspectionTypeId, InspectionReasonId, DeletedById, DeletedDate, Comment, Pass, NetPpm, Accuracy, Longitude, Latitude, Altitude) " +
                              "VALUES (@Id, @DatePerformed, @TechId, @ComponentId, @InspectionTypeId, @InspectionReasonId, @DeletedById, @DeletedDate, @Comment, @Pass, @NetPpm, @Accuracy, @Longitude, @Latitude, @Altitude);";
        command.AddParameter("@Id", deletedInspection.Id);
        command.AddParameter("@DatePerformed", deletedInspection.DatePerformed);
        command.AddParameter("@TechId", deletedInspection.TechId);
        command.AddParameter("@ComponentId", deletedInspection.ComponentId);
        command.AddParameter("@InspectionTypeId", deletedInspection.InspectionTypeId);
        command.AddParameter("@InspectionReasonId", deletedInspection.InspectionReasonId);
        command.AddParameter("@DeletedById", deletedInspection.DeletedById);
        command.AddParameter("@DeletedDate", deletedInspection.DeletedDate);
        command.AddParameter("@Comment", deletedInspection.Comment.AsDbNull());
        command.AddParameter("@Pass", deletedInspection.Pass.AsDbNull());
        command.AddParameter("@NetPpm", deletedInspection.NetPpm.AsDbNull());
        command.AddParameter("@Accuracy", deletedInspection.Accuracy.AsDbNull());
        command.AddParameter("@Longitude", deletedInspection.Longitude.AsDbNull());
        command.AddParameter("@Latitude", deletedInspection.Latitude.AsDbNull());
        command.AddParameter("@Altitude", deletedInspection.Altitude.AsDbNull());
        await command.ExecuteNonQueryAsync();
    }
}
