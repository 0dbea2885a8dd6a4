/*
 * Stores and loads OGI sensitivity check records in one SQLite table through a shared
 * MobileDatabaseConnection. The table must exist before any other call, and CreateTablesAsync is
 * what creates it. Writes happen in two ways: as a batch of plain inserts inside one transaction,
 * or as a single REPLACE for one record. Reads return either every row or only the newest row
 * whose TechName is not 'Battery Change', and that last query has both async and blocking
 * versions. Every read goes through ReadFromRow, which maps columns by position, so the DDL column
 * order, both insert column lists and the reader ordinals must stay in the same order.
 */
using System;
using Cyvotro.Common.Extensions.Data;
using Cyvotro.Common.Extensions.Object;
using CyvoTro.Freedom.Data.Core;
using CyvoTro.Freedom.Data.Extensions;
using CyvoTro.Freedom.Data.Models;
using Microsoft.Data.Sqlite;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading.Tasks;

namespace CyvoTro.Freedom.Data.DataAccessors
{
    /// <summary>
    /// Data accessor for the OGISensitivityCheck table; as an ICreateTables implementation it
    /// supplies its own schema through CreateTablesAsync.
    /// </summary>
    public class OgiSensitivityCheckDataAccessor : ICreateTables
    {
        /// <summary>
        /// Shared connection wrapper; every command in this class is created from it, and
        /// InsertAllAsync also reaches its underlying Connection to start a transaction.
        /// </summary>
        private readonly MobileDatabaseConnection _connection;
        
        /// <summary>
        /// Because of IF NOT EXISTS, running this again is harmless, but it never alters a table
        /// that already exists, so a column added here will not reach existing databases. Id and
        /// TechId use COLLATE NOCASE, so two ids that differ only in letter case count as equal for
        /// the primary key. The boolean checks are stored as integer columns and read back with
        /// GetNullableBoolean.
        /// </summary>
        private const string OgiSensitivityCheckDdl = @"CREATE TABLE IF NOT EXISTS 'OGISensitivityCheck' (
'Id' varchar(36) primary key not null COLLATE NOCASE ,
'TechId' varchar(36) COLLATE NOCASE ,
'TechName' varchar ,
'Timestamp' datetime ,
'CylinderID' varchar ,
'GasMixture' varchar ,
'CameraMake' varchar ,
'CameraModel' varchar ,
'CameraSerial' varchar ,
'Temperature' float ,
'WindSpeed' float ,
'SelectedWindDirection' varchar ,
'Pressure' float ,
'SelectedCloudCover' varchar ,
'SelectedMoisture' varchar ,
'Distance' float ,
'FlowRate' float ,
'ImageTagStart' datetime ,
'ImageTagEnd' datetime ,
'VideoTagStart' datetime ,
'VideoTagEnd' datetime ,
'CameraOn' integer ,
'LiveIRInViewfinder' integer ,
'NoErrors' integer ,
'FocusProperly' integer ,
'HighSensitivityWorks' integer ,
'EnhancedWorks' integer ,
'IRWorks' integer ,
'CameraDeltaInSeconds' integer );";
        
        /// <summary>
        /// Internal, so only code in the same assembly can create an accessor; the connection is
        /// kept as given.
        /// </summary>
        internal OgiSensitivityCheckDataAccessor(MobileDatabaseConnection connection)
        {
            _connection = connection;
        }

        /// <summary>
        /// Runs the DDL above as a single non-query command; safe to call on every startup because
        /// of IF NOT EXISTS.
        /// </summary>
        public async Task CreateTablesAsync()
        {
            await using var command = _connection.CreateCommand();
            command.CommandText = OgiSensitivityCheckDdl;
            await command.ExecuteNonQueryAsync();
        }
        
        /// <summary>
        /// Inserts each record in the list as a new row, reusing one prepared command and one
        /// transaction. An empty list still opens and commits an empty transaction. A duplicate Id,
        /// including a case-only variant, makes the insert throw. The commit is then skipped, so
        /// when the transaction is disposed none of the batch is kept.
        /// </summary>
        public async Task InsertAllAsync(List<OgiSensitivityCheck> ogiSensitivityChecks)
        {
            // This is the only method here that opens the connection itself before using it.
            await _connection.OpenAsync();
            // One transaction for the whole batch means either every row is written or, if any
            // insert throws, none of them are.
            await using var transaction = _connection.Connection.BeginTransaction();

            await using var command = _connection.CreateCommand();
            command.CommandText =
                @"INSERT INTO OGISensitivityCheck (Id, TechId, TechName, Timestamp, CylinderID, GasMixture, CameraMake, CameraModel, CameraSerial, Temperature, WindSpeed, SelectedWindDirection, Pressure, SelectedCloudCover, SelectedMoisture, Distance, FlowRate, ImageTagStart, ImageTagEnd, VideoTagStart, VideoTagEnd, CameraOn, LiveIRInViewfinder, NoErrors, FocusProperly, HighSensitivityWorks, EnhancedWorks, IRWorks, CameraDeltaInSeconds) VALUES (@Id, @TechId, @TechName, @Timestamp, @CylinderID, @GasMixture, @CameraMake, @CameraModel, @CameraSerial, @Temperature, @WindSpeed, @SelectedWindDirection, @Pressure, @SelectedCloudCover, @SelectedMoisture, @Distance, @FlowRate, @ImageTagStart, @ImageTagEnd, @VideoTagStart, @VideoTagEnd, @CameraOn, @LiveIRInViewfinder, @NoErrors, @FocusProperly, @HighSensitivityWorks, @EnhancedWorks, @IRWorks, @CameraDeltaInSeconds);";

            // The command is bound to the transaction so each ExecuteNonQueryAsync in the loop
            // runs inside the batch.
            command.Transaction = transaction;
            // Each parameter is created and added once, then only its Value changes per record;
            // every ParameterName must match a placeholder in the INSERT text above.
            var id = command.CreateParameter();
            id.ParameterName = "@Id";
            command.Parameters.Add(id);
            var techId = command.CreateParameter();
            techId.ParameterName = "@TechId";
            command.Parameters.Add(techId);
            var techName = command.CreateParameter();
            techName.ParameterName = "@TechName";
            command.Parameters.Add(techName);
            var timestamp = command.CreateParameter();
            timestamp.ParameterName = "@Timestamp";
            command.Parameters.Add(timestamp);
            var cylinderID = command.CreateParameter();
            cylinderID.ParameterName = "@CylinderID";
            command.Parameters.Add(cylinderID);
            var gasMixture = command.CreateParameter();
            gasMixture.ParameterName = "@GasMixture";
            command.Parameters.Add(gasMixture);
            var cameraMake = command.CreateParameter();
            cameraMake.ParameterName = "@CameraMake";
            command.Parameters.Add(cameraMake);
            var cameraModel = command.CreateParameter();
            cameraModel.ParameterName = "@CameraModel";
            command.Parameters.Add(cameraModel);
            var cameraSerial = command.CreateParameter();
            cameraSerial.ParameterName = "@CameraSerial";
            command.Parameters.Add(cameraSerial);
            var temperature = command.CreateParameter();
            temperature.ParameterName = "@Temperature";
            command.Parameters.Add(temperature);
            var windSpeed = command.CreateParameter();
            windSpeed.ParameterName = "@WindSpeed";
            command.Parameters.Add(windSpeed);
            var selectedWindDirection = command.CreateParameter();
            selectedWindDirection.ParameterName = "@SelectedWindDirection";
            command.Parameters.Add(selectedWindDirection);
            var pressure = command.CreateParameter();
            pressure.ParameterName = "@Pressure";
            command.Parameters.Add(pressure);
            var selectedCloudCover = command.CreateParameter();
            selectedCloudCover.ParameterName = "@SelectedCloudCover";
            command.Parameters.Add(selectedCloudCover);
            var selectedMoisture = command.CreateParameter();
            selectedMoisture.ParameterName = "@SelectedMoisture";
            command.Parameters.Add(selectedMoisture);
            var distance = command.CreateParameter();
            distance.ParameterName = "@Distance";
            command.Parameters.Add(distance);
            var flowRate = command.CreateParameter();
            flowRate.ParameterName = "@FlowRate";
            command.Parameters.Add(flowRate);
            var imageTagStart = command.CreateParameter();
            imageTagStart.ParameterName = "@ImageTagStart";
            command.Parameters.Add(imageTagStart);
            var imageTagEnd = command.CreateParameter();
            imageTagEnd.ParameterName = "@ImageTagEnd";
            command.Parameters.Add(imageTagEnd);
            var videoTagStart = command.CreateParameter();
            videoTagStart.ParameterName = "@VideoTagStart";
            command.Parameters.Add(videoTagStart);
            var videoTagEnd = command.CreateParameter();
            videoTagEnd.ParameterName = "@VideoTagEnd";
            command.Parameters.Add(videoTagEnd);
            var cameraOn = command.CreateParameter();
            cameraOn.ParameterName = "@CameraOn";
            command.Parameters.Add(cameraOn);
            var liveIRInViewfinder = command.CreateParameter();
            liveIRInViewfinder.ParameterName = "@LiveIRInViewfinder";
            command.Parameters.Add(liveIRInViewfinder);
            var noErrors = command.CreateParameter();
            noErrors.ParameterName = "@NoErrors";
            command.Parameters.Add(noErrors);
            var focusProperly = command.CreateParameter();
            focusProperly.ParameterName = "@FocusProperly";
            command.Parameters.Add(focusProperly);
            var highSensitivityWorks = command.CreateParameter();
            highSensitivityWorks.ParameterName = "@HighSensitivityWorks";
            command.Parameters.Add(highSensitivityWorks);
            var enhancedWorks = command.CreateParameter();
            enhancedWorks.ParameterName = "@EnhancedWorks";
            command.Parameters.Add(enhancedWorks);
            var iRWorks = command.CreateParameter();
            iRWorks.ParameterName = "@IRWorks";
            command.Parameters.Add(iRWorks);
            var cameraDeltaInSeconds = command.CreateParameter();
            cameraDeltaInSeconds.ParameterName = "@CameraDeltaInSeconds";
            command.Parameters.Add(cameraDeltaInSeconds);
            

            // Values are overwritten in place for each record, so every parameter must be assigned
            // on every pass, or a value from the previous record would be written again.
            foreach (var ogiSensitivityCheck in ogiSensitivityChecks)
            {
                // Id, TechId, Timestamp, the doubles and CameraDeltaInSeconds are passed as they
                // are, while the strings, date tags and booleans go through AsDbNull.
                id.Value = ogiSensitivityCheck.Id;
                techId.Value = ogiSensitivityCheck.TechId;
                techName.Value = ogiSensitivityCheck.TechName.AsDbNull();
                timestamp.Value = ogiSensitivityCheck.Timestamp;
                cylinderID.Value = ogiSensitivityCheck.CylinderID.AsDbNull();
                gasMixture.Value = ogiSensitivityCheck.GasMixture.AsDbNull();
                cameraMake.Value = ogiSensitivityCheck.CameraMake.AsDbNull();
                cameraModel.Value = ogiSensitivityCheck.CameraModel.AsDbNull();
                cameraSerial.Value = ogiSensitivityCheck.CameraSerial.AsDbNull();
                temperature.Value = ogiSensitivityCheck.Temperature;
                windSpeed.Value = ogiSensitivityCheck.WindSpeed;
                selectedWindDirection.Value = ogiSensitivityCheck.SelectedWindDirection.AsDbNull();
                pressure.Value = ogiSensitivityCheck.Pressure;
                selectedCloudCover.Value = ogiSensitivityCheck.SelectedCloudCover.AsDbNull();
                selectedMoisture.Value = ogiSensitivityCheck.SelectedMoisture.AsDbNull();
                distance.Value = ogiSensitivityCheck.Distance;
                flowRate.Value = ogiSensitivityCheck.FlowRate;
                imageTagStart.Value = ogiSensitivityCheck.ImageTagStart.AsDbNull(true);
                imageTagEnd.Value = ogiSensitivityCheck.ImageTagEnd.AsDbNull(true);
                videoTagStart.Value = ogiSensitivityCheck.VideoTagStart.AsDbNull(true);
                videoTagEnd.Value = ogiSensitivityCheck.VideoTagEnd.AsDbNull(true);
                cameraOn.Value = ogiSensitivityCheck.CameraOn.AsDbNull();
                liveIRInViewfinder.Value = ogiSensitivityCheck.LiveIRInViewfinder.AsDbNull();
                noErrors.Value = ogiSensitivityCheck.NoErrors.AsDbNull();
                focusProperly.Value = ogiSensitivityCheck.FocusProperly.AsDbNull();
                highSensitivityWorks.Value = ogiSensitivityCheck.HighSensitivityWorks.AsDbNull();
                enhancedWorks.Value = ogiSensitivityCheck.EnhancedWorks.AsDbNull();
                iRWorks.Value = ogiSensitivityCheck.IRWorks.AsDbNull();
                cameraDeltaInSeconds.Value = ogiSensitivityCheck.CameraDeltaInSeconds;

                // Executes one INSERT per record; with 3 records this runs three times before the
                // single commit.
                await command.ExecuteNonQueryAsync();    
            }

            // Reached only when every insert succeeded; an exception above leaves the transaction
            // uncommitted.
            transaction.Commit();
        }

        /// <summary>
        /// Returns every row in the table in whatever order SQLite yields them, since the query has
        /// no ORDER BY; an empty table gives an empty list.
        /// </summary>
        public async Task<List<OgiSensitivityCheck>> GetAllAsync()
        {
            await using var command = _connection.CreateCommand();
            // select * returns columns in table-definition order, which is what ReadFromRow's
            // fixed ordinals rely on.
            command.CommandText = "select * from OGISensitivityCheck;";

            await using var reader = await command.ExecuteReaderAsync();
            return await FromDataReader(reader);
        }
        
        /// <summary>
        /// Reads forward until ReadAsync returns false, turning each row into a model through
        /// ReadFromRow.
        /// </summary>
        private static async Task<List<OgiSensitivityCheck>> FromDataReader(DbDataReader reader)
        {
            var ogiSensitivityChecks = new List<OgiSensitivityCheck>();
            
            while (await reader.ReadAsync())
            {
                var bumpTestType = ReadFromRow(reader);
                ogiSensitivityChecks.Add(bumpTestType);
            }
            
            return ogiSensitivityChecks;
        }
        
        /// <summary>
        /// Maps one current row to a model by column ordinal, 0 for Id through 28 for
        /// CameraDeltaInSeconds, in the same order as the DDL. Inserting or reordering a column in
        /// the table without updating these indices would shift every later field.
        /// </summary>
        private static OgiSensitivityCheck ReadFromRow(DbDataReader reader)
        {
            return new OgiSensitivityCheck
            {
                Id = reader.GetGuid(0),
                TechId = reader.GetGuid(1),
                TechName = reader.GetStringOrDefault(2),
                Timestamp = reader.GetDateTime(3),
                CylinderID = reader.GetStringOrDefault(4),
                GasMixture = reader.GetStringOrDefault(5),
                CameraMake = reader.GetStringOrDefault(6),
                CameraModel = reader.GetStringOrDefault(7),
                CameraSerial = reader.GetStringOrDefault(8),
                Temperature = reader.GetDoubleOrDefault(9),
                WindSpeed = reader.GetDoubleOrDefault(10),
                SelectedWindDirection = reader.GetStringOrDefault(11),
                Pressure = reader.GetDoubleOrDefault(12),
                SelectedCloudCover = reader.GetStringOrDefault(13),
                SelectedMoisture = reader.GetStringOrDefault(14),
                Distance = reader.GetDoubleOrDefault(15),
                FlowRate = reader.GetDoubleOrDefault(16),
                ImageTagStart = reader.GetNullableDateTime(17),
                ImageTagEnd = reader.GetNullableDateTime(18),
                VideoTagStart = reader.GetNullableDateTime(19),
                VideoTagEnd = reader.GetNullableDateTime(20),
                CameraOn = reader.GetNullableBoolean(21),
                LiveIRInViewfinder = reader.GetNullableBoolean(22),
                NoErrors = reader.GetNullableBoolean(23),
                FocusProperly = reader.GetNullableBoolean(24),
                HighSensitivityWorks = reader.GetNullableBoolean(25),
                EnhancedWorks = reader.GetNullableBoolean(26),
                IRWorks = reader.GetNullableBoolean(27),
                CameraDeltaInSeconds = reader.GetInt64OrDefault(28)
            };
        }

        /// <summary>
        /// Returns the row with the latest Timestamp among rows whose TechName is not 'Battery
        /// Change', or null when no row qualifies.
        /// </summary>
        public async Task<OgiSensitivityCheck> GetLastAsync()
        {
            await using var command = _connection.CreateCommand();
            // In SQL a NULL TechName makes != evaluate to NULL, so rows with no TechName are
            // excluded as well. If several rows share the latest Timestamp, which one limit 1
            // returns is not defined.
            command.CommandText =
                $"select * from OGISensitivityCheck where TechName != 'Battery Change' order by Timestamp desc limit 1;";

            await using var reader = await command.ExecuteReaderAsync();
            // An empty table, or one holding only excluded rows, gives null instead of a model.
            if (!await reader.ReadAsync())
            {
                return null;
            }
            return ReadFromRow(reader);
        }

        /// <summary>
        /// Writes one record, either adding it or overwriting the row with the same Id; it runs as
        /// a single statement with no transaction of its own.
        /// </summary>
        public async Task InsertOrUpdateAsync(OgiSensitivityCheck check)
        {
            await using var command = _connection.CreateCommand();
            // REPLACE deletes any row whose Id conflicts, ignoring case, and inserts the new one.
            // Every column therefore takes the new record's values, and a field that is null on
            // the model becomes NULL in the row rather than keeping its old value.
            command.CommandText =
                @"REPLACE INTO OGISensitivityCheck (Id, TechId, TechName, Timestamp, CylinderID, GasMixture, CameraMake, CameraModel, CameraSerial, Temperature, WindSpeed, SelectedWindDirection, Pressure, SelectedCloudCover, SelectedMoisture, Distance, FlowRate, ImageTagStart, ImageTagEnd, VideoTagStart, VideoTagEnd, CameraOn, LiveIRInViewfinder, NoErrors, FocusProperly, HighSensitivityWorks, EnhancedWorks, IRWorks, CameraDeltaInSeconds) VALUES (@Id, @TechId, @TechName, @Timestamp, @CylinderID, @GasMixture, @CameraMake, @CameraModel, @CameraSerial, @Temperature, @WindSpeed, @SelectedWindDirection, @Pressure, @SelectedCloudCover, @SelectedMoisture, @Distance, @FlowRate, @ImageTagStart, @ImageTagEnd, @VideoTagStart, @VideoTagEnd, @CameraOn, @LiveIRInViewfinder, @NoErrors, @FocusProperly, @HighSensitivityWorks, @EnhancedWorks, @IRWorks, @CameraDeltaInSeconds);";

            // Unlike the batch insert, TechId, Timestamp, the doubles and CameraDeltaInSeconds go
            // through AsDbNull here too; only Id is passed as it is.
            command.AddParameter("@Id", check.Id);
            command.AddParameter("@TechId", check.TechId.AsDbNull());
            command.AddParameter("@TechName", check.TechName.AsDbNull());
            command.AddParameter("@Timestamp", check.Timestamp.AsDbNull());
            command.AddParameter("@CylinderID", check.CylinderID.AsDbNull());
            command.AddParameter("@GasMixture", check.GasMixture.AsDbNull());
            command.AddParameter("@CameraMake", check.CameraMake.AsDbNull());
            command.AddParameter("@CameraModel", check.CameraModel.AsDbNull());
            command.AddParameter("@CameraSerial", check.CameraSerial.AsDbNull());
            command.AddParameter("@Temperature", check.Temperature.AsDbNull());
            command.AddParameter("@WindSpeed", check.WindSpeed.AsDbNull());
            command.AddParameter("@SelectedWindDirection", check.SelectedWindDirection.AsDbNull());
            command.AddParameter("@Pressure", check.Pressure.AsDbNull());
            command.AddParameter("@SelectedCloudCover", check.SelectedCloudCover.AsDbNull());
            command.AddParameter("@SelectedMoisture", check.SelectedMoisture.AsDbNull());
            command.AddParameter("@Distance", check.Distance.AsDbNull());
            command.AddParameter("@FlowRate", check.FlowRate.AsDbNull());
            command.AddParameter("@ImageTagStart", check.ImageTagStart.AsDbNull(true));
            command.AddParameter("@ImageTagEnd", check.ImageTagEnd.AsDbNull(true));
            command.AddParameter("@VideoTagStart", check.VideoTagStart.AsDbNull(true));
            command.AddParameter("@VideoTagEnd", check.VideoTagEnd.AsDbNull(true));
            command.AddParameter("@CameraOn", check.CameraOn.AsDbNull());
            command.AddParameter("@LiveIRInViewfinder", check.LiveIRInViewfinder.AsDbNull());
            command.AddParameter("@NoErrors", check.NoErrors.AsDbNull());
            command.AddParameter("@FocusProperly", check.FocusProperly.AsDbNull());
            command.AddParameter("@HighSensitivityWorks", check.HighSensitivityWorks.AsDbNull());
            command.AddParameter("@EnhancedWorks", check.EnhancedWorks.AsDbNull());
            command.AddParameter("@IRWorks", check.IRWorks.AsDbNull());
            command.AddParameter("@CameraDeltaInSeconds", check.CameraDeltaInSeconds.AsDbNull());
            
            // Executes the single REPLACE; no result is read back.
            await command.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Blocking version of GetLastAsync with the same query text and the same null result when
        /// no row qualifies, so a change to the filter or ordering has to be made in both.
        /// </summary>
        public OgiSensitivityCheck GetLast()
        {
            using var command = _connection.CreateCommand();
            command.CommandText =
                $"select * from OGISensitivityCheck where TechName != 'Battery Change' order by Timestamp desc limit 1;";

            using var reader = command.ExecuteReader();
            // Read returns false when no row qualifies, giving null; otherwise the first row in
            // Timestamp-descending order is mapped.
            return reader.Read() ? ReadFromRow(reader) : null;
        }
    }
}
