/*
 * Stores a PPM threshold per component and looks one up by component ID. CreateTablesAsync sets up
 * the two-column table and InsertAllAsync writes a list of thresholds in one transaction. GetAsync
 * reads a single value back as a nullable int, or null when the component has no row.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CyvoTro.Freedom.Data.Core;
using CyvoTro.Freedom.Data.Models;
using Cyvotro.Common.Extensions.Object;

namespace CyvoTro.Freedom.Data.DataAccessors
{
    public class ComponentQuickRepairThresholdDataAccessor : ICreateTables
    {
        private readonly MobileDatabaseConnection _connection;

        /// <summary>
        /// The table has no key or uniqueness rule, so the same ComponentId can be inserted more
        /// than once. ComponentId compares without regard to letter case.
        /// </summary>
        private const string ComponentQuickRepairThresholdDdl = @"CREATE TABLE IF NOT EXISTS 'ComponentQuickRepairThreshold' (
'ComponentId' varchar(36) COLLATE NOCASE ,
'PPMThreshold' integer );";

        internal ComponentQuickRepairThresholdDataAccessor(MobileDatabaseConnection connection)
        {
            _connection = connection;
        }

        public async Task CreateTablesAsync()
        {
            await using var command = _connection.CreateCommand();
            command.CommandText = ComponentQuickRepairThresholdDdl;
            await command.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Commits only after every row is written; if an insert throws, the uncommitted
        /// transaction is disposed and no rows from this call remain. The two parameters are
        /// created once and reused for each item.
        /// </summary>
        public async Task InsertAllAsync(List<ComponentQuickRepairThreshold> thresholds)
        {
            await _connection.OpenAsync();
            await using var transaction = _connection.Connection.BeginTransaction();
            await using var command = _connection.CreateCommand();
            {
                command.CommandText =
                    "INSERT INTO ComponentQuickRepairThreshold (ComponentId, PPMThreshold) " +
                    "VALUES (@ComponentId, @PPMThreshold);";

                command.Transaction = transaction;
                var componentId = command.CreateParameter();
                componentId.ParameterName = "@ComponentId";
                command.Parameters.Add(componentId);
                var ppmThreshold = command.CreateParameter();
                ppmThreshold.ParameterName = "@PPMThreshold";
                command.Parameters.Add(ppmThreshold);

                foreach (var threshold in thresholds)
                {
                    componentId.Value = threshold.ComponentId;
                    ppmThreshold.Value = threshold.PPMThreshold;
                    await command.ExecuteNonQueryAsync();
                }

                transaction.Commit();
            }
        }

        /// <summary>
        /// Returns null when no row has this component ID. When several rows share it,
        /// ExecuteScalarAsync yields the first column of the first row.
        /// </summary>
        public async Task<int?> GetAsync(Guid componentId)
        {
            await using var command = _connection.CreateCommand();
            command.CommandText = "select PPMThreshold from ComponentQuickRepairThreshold where ComponentId = @componentId;";
            var guidParam = command.CreateParameter();
            guidParam.ParameterName = "@componentId";
            guidParam.Value = componentId;
            command.Parameters.Add(guidParam);

            // The cast expects the scalar to come back as a 64-bit integer, or null when there is
            // no row.
            var result = (long?) await command.ExecuteScalarAsync();

            // Narrows the stored value to int, so a stored 500 comes back as 500. Convert.ToInt32
            // throws OverflowException when the value is outside the int range.
            return result == null ? (int?) null : Convert.ToInt32(result.Value);
        }
    }
}
