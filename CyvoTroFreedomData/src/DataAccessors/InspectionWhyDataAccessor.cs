/*
 * Stores and queries InspectionWhy rows. Each row links a component and a tour to an inspection
 * type and a why value, all stored as 36-character text compared without case. CreateTablesAsync
 * makes the table. The inserters write rows on the shared connection, some in one transaction per
 * batch. The Remaining queries read back only the links that no recorded AVO or M21 inspection yet
 * answers. The type and why ids for M21, AVO and New are looked up in LookupItem by Type and
 * SysCode rather than passed in.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CyvoTro.Freedom.Data.Core;
using CyvoTro.Freedom.Data.Models;
using Microsoft.Data.Sqlite;
using Cyvotro.Common.Extensions.Data;

namespace CyvoTro.Freedom.Data.DataAccessors;

public class InspectionWhyDataAccessor : ICreateTables
{
    /// <summary>
    /// IF NOT EXISTS lets CreateTablesAsync run again without error. No key or unique constraint is
    /// declared, so inserting the same four ids twice stores two rows.
    /// </summary>
    public const string InspectionWhyDdl = "CREATE TABLE IF NOT EXISTS 'InspectionWhy' (\r\n'ComponentId' varchar(36) COLLATE NOCASE ,\r\n'TourId' varchar(36) COLLATE NOCASE ,\r\n'InspectionTypeId' varchar(36) COLLATE NOCASE ,\r\n'WhyId' varchar(36) COLLATE NOCASE );";

    private readonly MobileDatabaseConnection _connection;

    internal InspectionWhyDataAccessor(MobileDatabaseConnection connection)
    {
        _connection = connection;
    }

    public async Task CreateTablesAsync()
    {
        await using var command = _connection.CreateCommand();
        command.CommandText = InspectionWhyDdl;
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Builds one INSERT with four parameters, then for each item only replaces the parameter
    /// values and executes again. All rows commit together after the loop. If any insert throws,
    /// Commit is never reached and the disposed transaction keeps none of the batch. An empty
    /// sequence commits an empty transaction.
    /// </summary>
    public async Task InsertAllAsync(IEnumerable<InspectionWhy> inspectionWhys)
    {
        await _connection.OpenAsync();

        await using var transaction = _connection.Connection.BeginTransaction();

        await using var command = _connection.CreateCommand();
        command.CommandText = @"INSERT INTO InspectionWhy (ComponentId, TourId, InspectionTypeId, WhyId) VALUES (@ComponentId, @TourId, @InspectionTypeId, @WhyId);";
        // Microsoft.Data.Sqlite refuses to run a command on a connection with a pending
        // transaction unless the command is given that transaction.
        command.Transaction = transaction;

        var componentId = command.CreateParameter();
        componentId.ParameterName = "@ComponentId";
        command.Parameters.Add(componentId);

        var tourId = command.CreateParameter();
        tourId.ParameterName = "@TourId";
        command.Parameters.Add(tourId);

        var inspectionTypeId = command.CreateParameter();
        inspectionTypeId.ParameterName = "@InspectionTypeId";
        command.Parameters.Add(inspectionTypeId);

        var whyId = command.CreateParameter();
        whyId.ParameterName = "@WhyId";
        command.Parameters.Add(whyId);

        foreach (var inspectionWhy in inspectionWhys)
        {
            componentId.Value = inspectionWhy.ComponentId;
            tourId.Value = inspectionWhy.TourId;
            inspectionTypeId.Value = inspectionWhy.InspectionTypeId;
            whyId.Value = inspectionWhy.WhyId;

            await command.ExecuteNonQueryAsync();
        }

        transaction.Commit();
    }

    /// <summary>
    /// The two scalar subqueries fetch the M21 type id and the New why id. If no LookupItem row
    /// matches, a subquery yields NULL and that column is stored as NULL. This single insert uses
    /// no explicit transaction.
    /// </summary>
    public async Task AddNewInspectionWhyAsync(Guid componentId, Guid tourId)
    {
        await using var command = _connection.CreateCommand();
        command.CommandText = @"INSERT INTO InspectionWhy (ComponentId, TourId, InspectionTypeId, WhyId) VALUES (@componentId, @tourId, (SELECT Id FROM LookupItem WHERE Type = 'InspectionType' AND SysCode = 'M21'), (SELECT Id FROM LookupItem WHERE Type = 'M21Why' AND SysCode = 'New'))";
        command.AddParameter("@componentId", componentId);
        command.AddParameter("@tourId", tourId);

        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Same SQL as AddNewInspectionWhyAsync, with the parameters made once and refilled for each
    /// tuple inside one transaction. For example, tuples (A, T) and (B, T) give two rows with
    /// identical type and why ids that differ only in ComponentId.
    /// </summary>
    public async Task AddNewInspectionWhysAsync(IEnumerable<(Guid componentId, Guid tourId)> inspectionWhys)
    {
        await _connection.Connection.OpenAsync();

        await using var transaction = _connection.Connection.BeginTransaction();

        await using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = @"INSERT INTO InspectionWhy (ComponentId, TourId, InspectionTypeId, WhyId) VALUES (@componentId, @tourId, (SELECT Id FROM LookupItem WHERE Type = 'InspectionType' AND SysCode = 'M21'), (SELECT Id FROM LookupItem WHERE Type = 'M21Why' AND SysCode = 'New'))";
        var componentIdParam = command.AddParameter("@componentId");
        var tourIdParam =  command.AddParameter("@tourId");

        foreach (var (componentId, tourId) in inspectionWhys)
        {
            componentIdParam.Value = componentId;
            tourIdParam.Value = tourId;
            await command.ExecuteNonQueryAsync();
        }

        await transaction.CommitAsync();
    }

    /// <summary>
    /// Each left join can match only when the link's type is the one it tests. AVO links are
    /// checked against AVOInspection on ComponentId and WhyId, and M21 links against
    /// ComponentInspection on ComponentId and M21Why. The where clause keeps rows that neither join
    /// matched. For example, an M21 link with why W for component C drops out once
    /// ComponentInspection holds C with M21Why W. A link of any other type matches neither join and
    /// always comes back.
    /// </summary>
    public async Task<List<InspectionWhy>> GetRemainingForComponentAsync(Guid componentId)
    {
        await using var command = _connection.CreateCommand();
        command.CommandText = @"select iw.ComponentId, iw.TourId, iw.InspectionTypeId, iw.WhyId
from InspectionWhy iw
left join AVOInspection avo on avo.ComponentId = iw.ComponentId and avo.WhyId = iw.WhyId and iw.InspectionTypeId = (select Id from LookupItem where Type = 'InspectionType' and SysCode = 'AVO')
left join ComponentInspection m21 on m21.ComponentId = iw.ComponentId and m21.M21Why = iw.WhyId and iw.InspectionTypeId = (select Id from LookupItem where Type = 'InspectionType' and SysCode = 'M21')
where avo.Id is null and m21.Id is null
and iw.ComponentId = @componentId;";

        command.AddParameter("@componentId", componentId);

        // Ordinals follow the select list: ComponentId, TourId, InspectionTypeId, WhyId.
        await using var reader = await command.ExecuteReaderAsync();
        var items = new List<InspectionWhy>();
        while (await reader.ReadAsync())
        {
            var inspectionWhy = new InspectionWhy
            {
                ComponentId = reader.GetGuid(0),
                TourId = reader.GetGuid(1),
                InspectionTypeId = reader.GetGuid(2),
                WhyId = reader.GetGuid(3)
            };
            items.Add(inspectionWhy);
        }

        return items;
    }

    /// <summary>
    /// Synchronous twin with the same SQL and mapping, so a filter change must be made here, in the
    /// async version and in GetAllRemaining.
    /// </summary>
    public List<InspectionWhy> GetRemainingForComponent(Guid componentId)
    {
        using var command = _connection.CreateCommand();
        command.CommandText = @"select iw.ComponentId, iw.TourId, iw.InspectionTypeId, iw.WhyId
from InspectionWhy iw
left join AVOInspection avo on avo.ComponentId = iw.ComponentId and avo.WhyId = iw.WhyId and iw.InspectionTypeId = (select Id from LookupItem where Type = 'InspectionType' and SysCode = 'AVO')
left join ComponentInspection m21 on m21.ComponentId = iw.ComponentId and m21.M21Why = iw.WhyId and iw.InspectionTypeId = (select Id from LookupItem where Type = 'InspectionType' and SysCode = 'M21')
where avo.Id is null and m21.Id is null
and iw.ComponentId = @componentId;";

        command.AddParameter("@componentId", componentId);

        using var reader = command.ExecuteReader();
        var items = new List<InspectionWhy>();
        while (reader.Read())
        {
            var inspectionWhy = new InspectionWhy
            {
                ComponentId = reader.GetGuid(0),
                TourId = reader.GetGuid(1),
                InspectionTypeId = reader.GetGuid(2),
                WhyId = reader.GetGuid(3)
            };
            items.Add(inspectionWhy);
        }

        return items;
    }

    /// <summary>
    /// The same remaining filter without the component condition, so it returns unanswered links
    /// for all components. An empty table gives an empty list.
    /// </summary>
    public List<InspectionWhy> GetAllRemaining()
    {
        using var command = _connection.CreateCommand();
        command.CommandText =
            @"select iw.ComponentId, iw.TourId, iw.InspectionTypeId, iw.WhyId
from InspectionWhy iw
left join AVOInspection avo on avo.ComponentId = iw.ComponentId and avo.WhyId = iw.WhyId and iw.InspectionTypeId = (select Id from LookupItem where Type = 'InspectionType' and SysCode = 'AVO')
left join ComponentInspection m21 on m21.ComponentId = iw.ComponentId and m21.M21Why = iw.WhyId and iw.InspectionTypeId = (select Id from LookupItem where Type = 'InspectionType' and SysCode = 'M21')
where avo.Id is null and m21.Id is null;";

        using var reader = command.ExecuteReader();
        var items = new List<InspectionWhy>();
        while (reader.Read())
        {
            var inspectionWhy = new InspectionWhy
            {
                ComponentId = reader.GetGuid(0),
                TourId = reader.GetGuid(1),
                InspectionTypeId = reader.GetGuid(2),
                WhyId = reader.GetGuid(3)
            };
            items.Add(inspectionWhy);
        }

        return items;
    }
}
