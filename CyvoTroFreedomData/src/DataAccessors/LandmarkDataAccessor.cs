/*
 * Keeps Landmark rows in a SQLite table, each with an id, a parent id and optional name, type and
 * comment text. InsertAllAsync bulk-loads a list in one transaction and InsertOrUpdate writes one
 * row. GetAllAsync and GetByParentId read rows back through two mappers that depend on the column
 * order of the table definition.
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

public class LandmarkDataAccessor : ICreateTables
{
    /// <summary>
    /// The select * readers map columns by position in this order: Id 0, Parent 1, Name 2, Type 3,
    /// Comment 4. Reordering these columns would misread every row.
    /// </summary>
    private const string LandmarkDdl = "CREATE TABLE IF NOT EXISTS 'Landmark' (\r\n'Id' varchar(36) primary key not null COLLATE NOCASE ,\r\n'Parent' varchar(36) COLLATE NOCASE ,\r\n'Name' varchar ,\r\n'Type' varchar ,\r\n'Comment' varchar );";

    private readonly MobileDatabaseConnection _connection;

    internal LandmarkDataAccessor(MobileDatabaseConnection connection)
    {
        _connection = connection;
    }

    public async Task CreateTablesAsync()
    {
        await using var command = _connection.CreateCommand();
        command.CommandText = LandmarkDdl;
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Reuses one command across the list, replacing only the parameter values for each landmark.
    /// The rows commit together after the loop, so a throw on any row leaves none stored. Name,
    /// Type and Comment go through AsDbNull, while Id and Parent are bound as they are.
    /// </summary>
    public async Task InsertAllAsync(List<Landmark> landmarks)
    {
        await _connection.OpenAsync();

        await using var transaction = _connection.Connection.BeginTransaction();
        await using var command = _connection.CreateCommand();

        command.CommandText = "INSERT INTO Landmark (Id, Parent, Name, Type, Comment) VALUES (@Id, @Parent, @Name, @Type, @Comment);";
        command.Transaction = transaction;

        var id = command.CreateParameter();
        id.ParameterName = "@Id";
        command.Parameters.Add(id);

        var parent = command.CreateParameter();
        parent.ParameterName = "@Parent";
        command.Parameters.Add(parent);

        var name = command.CreateParameter();
        name.ParameterName = "@Name";
        command.Parameters.Add(name);

        var type = command.CreateParameter();
        type.ParameterName = "@Type";
        command.Parameters.Add(type);

        var comment = command.CreateParameter();
        comment.ParameterName = "@Comment";
        command.Parameters.Add(comment);

        foreach (var item in landmarks)
        {
            id.Value = item.Id;
            parent.Value = item.Parent;
            name.Value = item.Name.AsDbNull();
            type.Value = item.Type.AsDbNull();
            comment.Value = item.Comment.AsDbNull();
            await command.ExecuteNonQueryAsync();
        }

        transaction.Commit();
    }

    public async Task<List<Landmark>> GetAllAsync()
    {
        await using var command = _connection.CreateCommand();
        command.CommandText = "select * from Landmark;";
        await using var reader = await command.ExecuteReaderAsync();

        return await FromDataReaderAsync(reader);
    }

    /// <summary>
    /// Matches FromDataReader line for line except that it advances the reader asynchronously, so
    /// any column change must be made in both mappers.
    /// </summary>
    private static async Task<List<Landmark>> FromDataReaderAsync(DbDataReader reader)
    {
        var items = new List<Landmark>();
        while (await reader.ReadAsync())
        {
            var item = new Landmark
            {
                Id = reader.GetGuid(0),
                Parent = reader.GetGuid(1),
                Name = reader.GetStringOrDefault(2),
                Type = reader.GetStringOrDefault(3),
                Comment = reader.GetStringOrDefault(4),
            };
            items.Add(item);
        }

        return items;
    }

    private static List<Landmark> FromDataReader(DbDataReader reader)
    {
        var items = new List<Landmark>();
        while (reader.Read())
        {
            var item = new Landmark
            {
                Id = reader.GetGuid(0),
                Parent = reader.GetGuid(1),
                Name = reader.GetStringOrDefault(2),
                Type = reader.GetStringOrDefault(3),
                Comment = reader.GetStringOrDefault(4),
            };
            items.Add(item);
        }

        return items;
    }

    /// <summary>
    /// Returns only the direct children of parentId, not deeper descendants. No match gives an
    /// empty list.
    /// </summary>
    public List<Landmark> GetByParentId(Guid parentId)
    {
        using var command = _connection.CreateCommand();
        command.CommandText = "select * from Landmark where Parent = @parentId;";
        command.AddParameter("@parentId", parentId);
        using var reader = command.ExecuteReader();
        return FromDataReader(reader);
    }

    /// <summary>
    /// In SQLite, REPLACE INTO deletes any existing row with the same primary key Id and then
    /// inserts. This one call therefore adds a new landmark or overwrites every column of an
    /// existing one. It runs outside any transaction.
    /// </summary>
    public void InsertOrUpdate(Landmark landmark)
    {
        using var command = _connection.CreateCommand();

        command.CommandText = "REPLACE INTO Landmark (Id, Parent, Name, Type, Comment) VALUES (@Id, @Parent, @Name, @Type, @Comment);";
        command.AddParameter("@Id", landmark.Id);
        command.AddParameter("@Parent", landmark.Parent);
        command.AddParameter("@Name", landmark.Name);
        command.AddParameter("@Type", landmark.Type);
        command.AddParameter("@Comment", landmark.Comment);

        command.ExecuteNonQuery();
    }
}
