/*
 * Stores leak images as blobs tied to an inspection and a component, along with the time each was
 * added and an IsNew flag. InsertAllAsync loads a list in one transaction, and InsertAsync adds a
 * single row. GetNewAsync returns only rows flagged new, and GetForComponent returns every image
 * for one component. Both readers use select * and map columns by the position they have in the
 * table definition.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CyvoTro.Freedom.Data.Core;
using CyvoTro.Freedom.Data.Models;
using Microsoft.Data.Sqlite;
using System.Data.Common;

using Cyvotro.Common.Extensions.Data;
using Cyvotro.Common.Extensions.Object;

namespace CyvoTro.Freedom.Data.DataAccessors;

public class LeakImageDataAccessor : ICreateTables
{
    /// <summary>
    /// Readers map columns by position: Id 0, InspectionId 1, ComponentId 2, Image 3, DateAdded 4,
    /// IsNew 5. IsNew is an integer column read back with GetBoolean, with 1 meaning true.
    /// </summary>
    private const string LeakImageDdl = "CREATE TABLE IF NOT EXISTS 'LeakImage' (\r\n'Id' varchar(36) primary key not null COLLATE NOCASE ,\r\n'InspectionId' varchar(36) COLLATE NOCASE ,\r\n'ComponentId' varchar(36) COLLATE NOCASE ,\r\n'Image' blob ,\r\n'DateAdded' datetime ,\r\n'IsNew' integer );";

    private readonly MobileDatabaseConnection _connection;

    internal LeakImageDataAccessor(MobileDatabaseConnection connection)
    {
        _connection = connection;
    }

    public async Task CreateTablesAsync()
    {
        await using var command = _connection.CreateCommand();
        command.CommandText = LeakImageDdl;
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// One command with six parameters whose values are replaced for each image. The transaction
    /// commits only after the last row, so an exception partway through leaves the whole batch
    /// uncommitted when the transaction is disposed. An empty list commits nothing.
    /// </summary>
    public async Task InsertAllAsync(List<LeakImage> leakImages)
    {
        await _connection.OpenAsync();

        await using var transaction = _connection.Connection.BeginTransaction();
        await using var command = _connection.CreateCommand();

        command.CommandText = @"INSERT INTO LeakImage (Id, InspectionId, ComponentId, Image, DateAdded, IsNew) VALUES (@Id, @InspectionId, @ComponentId, @Image, @DateAdded, @IsNew);";
        command.Transaction = transaction;

        var id = command.CreateParameter();
        id.ParameterName = "@Id";
        command.Parameters.Add(id);

        var inspectionId = command.CreateParameter();
        inspectionId.ParameterName = "@InspectionId";
        command.Parameters.Add(inspectionId);

        var componentId = command.CreateParameter();
        componentId.ParameterName = "@ComponentId";
        command.Parameters.Add(componentId);

        var image = command.CreateParameter();
        image.ParameterName = "@Image";
        command.Parameters.Add(image);

        var dateAdded = command.CreateParameter();
        dateAdded.ParameterName = "@DateAdded";
        command.Parameters.Add(dateAdded);

        var isNew = command.CreateParameter();
        isNew.ParameterName = "@IsNew";
        command.Parameters.Add(isNew);

        foreach (var leakImage in leakImages)
        {
            id.Value = leakImage.Id;
            inspectionId.Value = leakImage.InspectionId;
            componentId.Value = leakImage.ComponentId;
            image.Value = leakImage.Image;
            dateAdded.Value = leakImage.DateAdded;
            isNew.Value = leakImage.IsNew;
            await command.ExecuteNonQueryAsync();
        }

        transaction.Commit();
    }

    /// <summary>
    /// Filters on IsNew = 1, so images stored with IsNew false, which is 0, are left out.
    /// </summary>
    public async Task<List<LeakImage>> GetNewAsync()
    {
        await using var command = _connection.CreateCommand();
        command.CommandText = "select * from LeakImage where IsNew = 1;";
        await using var reader = await command.ExecuteReaderAsync();
        return await FromDataReader(reader);
    }

    /// <summary>
    /// Despite its name this mapper is asynchronous. It reads until the reader is exhausted and
    /// returns an empty list when there are no rows.
    /// </summary>
    private static async Task<List<LeakImage>> FromDataReader(DbDataReader reader)
    {
        var items = new List<LeakImage>();
        while (await reader.ReadAsync())
        {
            var item = new LeakImage
            {
                Id = reader.GetGuid(0),
                InspectionId = reader.GetGuid(1),
                ComponentId = reader.GetGuid(2),
                Image = reader.GetByteArrayOrDefault(3),
                DateAdded = reader.GetDateTime(4),
                IsNew = reader.GetBoolean(5),
            };
            items.Add(item);
        }

        return items;
    }

    /// <summary>
    /// Plain INSERT outside any transaction, so inserting an Id that already exists fails on the
    /// primary key instead of replacing the row.
    /// </summary>
    public async Task InsertAsync(LeakImage leakImage)
    {
        await using var command = _connection.CreateCommand();
        command.CommandText = @"INSERT INTO LeakImage (Id, InspectionId, ComponentId, Image, DateAdded, IsNew) VALUES (@Id, @InspectionId, @ComponentId, @Image, @DateAdded, @IsNew);";

        command.AddParameter("@Id", leakImage.Id);
        command.AddParameter("@InspectionId", leakImage.InspectionId);
        command.AddParameter("@ComponentId", leakImage.ComponentId);
        command.AddParameter("@Image", leakImage.Image);
        command.AddParameter("@DateAdded", leakImage.DateAdded);
        command.AddParameter("@IsNew", leakImage.IsNew);

        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Repeats the FromDataReader mapping synchronously, so a column change must be made in both
    /// places. A component with no images gives an empty list.
    /// </summary>
    public List<LeakImage> GetForComponent(Guid componentId)
    {
        using var command = _connection.CreateCommand();

        command.CommandText = "SELECT * FROM LeakImage WHERE ComponentId = @componentId;";
        command.AddParameter("@componentId", componentId);
        using var reader = command.ExecuteReader();

        var items = new List<LeakImage>();
        while (reader.Read())
        {
            var item = new LeakImage
            {
                Id = reader.GetGuid(0),
                InspectionId = reader.GetGuid(1),
                ComponentId = reader.GetGuid(2),
                Image = reader.GetByteArrayOrDefault(3),
                DateAdded = reader.GetDateTime(4),
                IsNew = reader.GetBoolean(5),
            };
            items.Add(item);
        }

        return items;
    }
}
