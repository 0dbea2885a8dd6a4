/*
 * Stores and reads two kinds of inspection record in a local SQLite database through the
 * connection wrapper passed to the constructor, and creates their tables plus an InspectionHistory
 * table. CreateTablesAsync must run before the other methods, since every query and write assumes
 * the AVOInspection and ComponentInspection tables exist. Reads run a SELECT * and hand the reader
 * to static row mappers, which pick columns by ordinal, so the mappers depend on the column order
 * fixed in the DDL constants. Single writes use REPLACE to insert or overwrite by Id, while the
 * bulk methods reuse one command inside a transaction with plain INSERT.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Threading.Tasks;
using CyvoTro.Freedom.Data.Extensions;
using CyvoTro.Freedom.Data.Models;
using Cyvotro.Common.Extensions.Data;
using Cyvotro.Common.Extensions.Object;
using Microsoft.Data.Sqlite;

namespace CyvoTro.Freedom.Data.DataAccessors
{
    /// <summary>
    /// Implements ICreateTables through CreateTablesAsync; every instance method works on the one
    /// connection held in _connection and creates and disposes its own command.
    /// </summary>
    public class InspectionDataAccessor : ICreateTables
    {
        /// <summary>
        /// DDL for the AVO table. Its column order fixes the ordinals ReadAvoRow uses, since SELECT
        /// * returns columns in declaration order, so a new column belongs at the end or later
        /// ordinals in ReadAvoRow shift. Id columns are varchar(36), the length of a hyphenated
        /// GUID string. COLLATE NOCASE makes the primary key and Id lookups compare text
        /// case-insensitively, so upper- and lower-case spellings of one GUID count as the same
        /// key.
        /// </summary>
        public const string AvoInspectionDdl = "CREATE TABLE IF NOT EXISTS 'AVOInspection' (\r\n'Id' varchar(36) primary key not null COLLATE NOCASE ,\r\n'ComponentId' varchar(36) COLLATE NOCASE ,\r\n'TechId' varchar(36) COLLATE NOCASE ,\r\n'WhyId' varchar(36) COLLATE NOCASE ,\r\n'TypeId' varchar(36) COLLATE NOCASE ,\r\n'TimeStamp' datetime ,\r\n'Pass' integer ,\r\n'Accuracy' float ,\r\n'Longitude' float ,\r\n'Latitude' float ,\r\n'Altitude' float ,\r\n'DetectorTypeId' varchar(36) COLLATE NOCASE ,\r\n'ManualEntryGps' integer ,\r\n'BarcodeScanned' integer );";

        /// <summary>
        /// DDL for the table that ComponentInspection objects map to. Its 31 columns, ordinals 0 to
        /// 30, line up one to one with ReadM21Row and with the column lists in both
        /// ComponentInspection writers, so a change here has to be made in all four places. Because
        /// of IF NOT EXISTS, editing this text never alters a table that already exists in a
        /// database.
        /// </summary>
        public const string M21InspectionDdl = "CREATE TABLE IF NOT EXISTS 'ComponentInspection' (\r\n'Id' varchar(36) primary key not null COLLATE NOCASE ,\r\n'ComponentId' varchar(36) COLLATE NOCASE ,\r\n'Latitude' float ,\r\n'Longitude' float ,\r\n'Accuracy' float ,\r\n'Altitude' float ,\r\n'IsRemonitor' integer ,\r\n'AvoInspection' integer ,\r\n'AvoPass' integer ,\r\n'Instrument' varchar ,\r\n'LeakPoint' varchar ,\r\n'BackgroundReading' float ,\r\n'MaxReading' float ,\r\n'InspectionRepair' varchar ,\r\n'InspectionNotes' varchar ,\r\n'InspectorId' varchar(36) COLLATE NOCASE ,\r\n'IsLeak' integer ,\r\n'NetReading' float ,\r\n'SampleStartTime' datetime ,\r\n'SampleEndTime' datetime ,\r\n'DwellStartTime' datetime ,\r\n'DwellEndTime' datetime ,\r\n'UtcDateTime' datetime ,\r\n'EmissionPoint' varchar(36) COLLATE NOCASE ,\r\n'M21Why' varchar(36) COLLATE NOCASE ,\r\n'M21Variance' varchar(36) COLLATE NOCASE ,\r\n'TargetSampleTime' integer ,\r\n'TargetDwellTime' integer ,\r\n'BarcodeScanned' integer ,\r\n'ManualEntryGps' integer ,\r\n'ExtensionProbeUsed' integer);";

        /// <summary>
        /// Created alongside the two inspection tables by CreateTablesAsync, with Id and
        /// foreign-key columns following the same varchar(36) NOCASE convention.
        /// </summary>
        public const string InspectionHistoryDdl = "CREATE TABLE IF NOT EXISTS 'InspectionHistory' (\r\n'Id' varchar(36) primary key not null COLLATE NOCASE ,\r\n'Number' integer ,\r\n'ComponentId' varchar(36) COLLATE NOCASE ,\r\n'InspectionTypeId' varchar(36) COLLATE NOCASE ,\r\n'InspectionReasonId' varchar(36) COLLATE NOCASE ,\r\n'DetectorTypeId' varchar(36) COLLATE NOCASE ,\r\n'TechnicianId' varchar(36) COLLATE NOCASE ,\r\n'DatePerformed' datetime ,\r\n'Passed' integer ,\r\n'Comments' varchar ,\r\n'ManuallyEntered' integer ,\r\n'GpsLongitude' float ,\r\n'GpsLatitude' float ,\r\n'GpsAccuracy' float ,\r\n'GpsAltitude' float ,\r\n'BarcodeScanned' integer ,\r\n'DateCreated' datetime );";

        #region Begin Boilerplate

        /// <summary>
        /// Shared by every method; each call builds its own command from it, and those commands are
        /// disposed before the method returns.
        /// </summary>
        private readonly Core.MobileDatabaseConnection _connection;

        /// <summary>
        /// Internal, so instances are only created inside this assembly, with the connection
        /// supplied by the caller.
        /// </summary>
        internal InspectionDataAccessor(Core.MobileDatabaseConnection connection)
        {
            _connection = connection;
        }

        /// <summary>
        /// Runs the three DDL statements one after another, each awaited before the next starts and
        /// each on its own command disposed when the method ends. Every statement uses IF NOT
        /// EXISTS, so calling this again on a database that already has the tables changes nothing
        /// and does not fail.
        /// </summary>
        public async Task CreateTablesAsync()
        {
            await using var avoCommand = _connection.CreateCommand();
            avoCommand.CommandText = AvoInspectionDdl;
            await avoCommand.ExecuteNonQueryAsync();
            await using var m21Command = _connection.CreateCommand();
            m21Command.CommandText = M21InspectionDdl;
            await m21Command.ExecuteNonQueryAsync();
            await using var inspectionHistoryCommand = _connection.CreateCommand();
            inspectionHistoryCommand.CommandText = InspectionHistoryDdl;
            await inspectionHistoryCommand.ExecuteNonQueryAsync();
        }

        #endregion Boilerplate

        /// <summary>
        /// Loads every ComponentInspection row; an empty table yields an empty list, not null. The
        /// reader stays open until M21FromDataReaderAsync has consumed it and is disposed when this
        /// method returns.
        /// </summary>
        public async Task<List<ComponentInspection>> GetAllM21InspectionsAsync()
        {
            await using var command = _connection.CreateCommand();
            command.CommandText = "select * from ComponentInspection;";
            await using var reader = await command.ExecuteReaderAsync();
            return await M21FromDataReaderAsync(reader);
        }

        /// <summary>
        /// Same pattern as GetAllM21InspectionsAsync for the AVO table. The query has no ORDER BY,
        /// so the result order is whatever SQLite returns.
        /// </summary>
        public async Task<List<AVOInspection>> GetAllAvoInspectionsAsync()
        {
            await using var command = _connection.CreateCommand();
            command.CommandText = "select * from AVOInspection;";
            await using var reader = await command.ExecuteReaderAsync();
            return await AvoFromDataReaderAsync(reader);
        }

        /// <summary>
        /// Drains the reader into a list, one ComponentInspection per row, and leaves disposing the
        /// reader to the caller. It is internal and static so any query whose columns come back in
        /// ComponentInspection table order can reuse it, for example a filtered SELECT *. A
        /// projection with fewer or reordered columns would put values into the wrong properties.
        /// </summary>
        internal static async Task<List<ComponentInspection>> M21FromDataReaderAsync(DbDataReader reader)
        {
            var returnList = new List<ComponentInspection>();
            while (await reader.ReadAsync())
            {
                var newInspection = ReadM21Row(reader);
                returnList.Add(newInspection);
            }

            return returnList;
        }

        /// <summary>
        /// Maps the current row by fixed ordinal, 0 for Id through 30 for ExtensionProbeUsed,
        /// matching M21InspectionDdl. Nullable getters read the columns that may hold NULL. Id,
        /// ComponentId, M21Why, M21Variance, the two target times and the last three flags use
        /// plain getters, so those columns are expected to hold a value in every row. For example,
        /// ordinal 16 is IsLeak, stored as an integer and read back as a nullable bool.
        /// </summary>
        static ComponentInspection ReadM21Row(DbDataReader reader)
        {
            return new ComponentInspection
            {
                Id = reader.GetGuid(0),
                ComponentId = reader.GetGuid(1),
                Latitude = reader.GetNullableDouble(2),
                Longitude = reader.GetNullableDouble(3),
                Accuracy = reader.GetNullableDouble(4),
                Altitude = reader.GetNullableDouble(5),
                IsRemonitor = reader.GetNullableBoolean(6),
                AvoInspection = reader.GetNullableBoolean(7),
                AvoPass = reader.GetNullableBoolean(8),
                Instrument = reader.GetStringOrDefault(9),
                LeakPoint = reader.GetStringOrDefault(10),
                BackgroundReading = reader.GetNullableFloat(11),
                MaxReading = reader.GetNullableFloat(12),
                InspectionRepair = reader.GetStringOrDefault(13),
                InspectionNotes = reader.GetStringOrDefault(14),
                InspectorId = reader.GetNullableGuid(15),
                IsLeak = reader.GetNullableBoolean(16),
                NetReading = reader.GetNullableFloat(17),
                SampleStartTime = reader.GetNullableDateTime(18),
                SampleEndTime = reader.GetNullableDateTime(19),
                DwellStartTime = reader.GetNullableDateTime(20),
                DwellEndTime = reader.GetNullableDateTime(21),
                UtcDateTime = reader.GetNullableDateTime(22),
                EmissionPoint = reader.GetNullableGuid(23),
                M21Why = reader.GetGuid(24),
                M21Variance = reader.GetGuid(25),
                TargetSampleTime = reader.GetInt32(26),
                TargetDwellTime = reader.GetInt32(27),
                BarcodeScanned = reader.GetBoolean(28),
                ManualEntryGps = reader.GetBoolean(29),
                ExtensionProbeUsed = reader.GetBoolean(30)
            };
        }

        /// <summary>
        /// Same loop as M21FromDataReaderAsync, building AVOInspection objects with ReadAvoRow. It
        /// reads every remaining row and does not dispose the reader.
        /// </summary>
        internal static async Task<List<AVOInspection>> AvoFromDataReaderAsync(DbDataReader reader)
        {
            var returnList = new List<AVOInspection>();

            while (await reader.ReadAsync())
            {
                var newInspection = ReadAvoRow(reader);
                returnList.Add(newInspection);
            }

            return returnList;
        }

        /// <summary>
        /// Maps ordinals 0 to 13 in AvoInspectionDdl order. Only the four GPS columns, ordinals 7
        /// to 10, go through nullable getters. The rest, including TimeStamp and DetectorTypeId,
        /// are read as required values. The GPS order here is Accuracy, Longitude, Latitude,
        /// Altitude, which differs from the ComponentInspection table, so ordinals cannot be copied
        /// between the two mappers.
        /// </summary>
        static AVOInspection ReadAvoRow(DbDataReader reader)
        {
            return new AVOInspection
            {
                Id = reader.GetGuid(0),
                ComponentId = reader.GetGuid(1),
                TechId = reader.GetGuid(2),
                WhyId = reader.GetGuid(3),
                TypeId = reader.GetGuid(4),
                TimeStamp = reader.GetDateTime(5),
                Pass = reader.GetBoolean(6),
                Accuracy = reader.GetNullableDouble(7),
                Longitude = reader.GetNullableDouble(8),
                Latitude = reader.GetNullableDouble(9),
                Altitude = reader.GetNullableDouble(10),
                DetectorTypeId = reader.GetGuid(11),
                ManualEntryGps = reader.GetBoolean(12),
                BarcodeScanned = reader.GetBoolean(13)
            };
        }

        /// <summary>
        /// Writes one AVO inspection in a single statement. SQLite's REPLACE resolves a clash on
        /// the primary key by deleting the existing row with that Id and inserting the new one. A
        /// fresh Id therefore adds a row, and a known Id overwrites all of its columns. Parameter
        /// names match the placeholders one to one.
        /// </summary>
        public async Task InsertOrUpdateAsync(AVOInspection inspection)
        {
            await using var command = _connection.CreateCommand();
            command.CommandText =
                "REPLACE INTO AVOInspection (Id, ComponentId, TechId, WhyId, TypeId, TimeStamp, Pass, Accuracy, Longitude, Latitude, Altitude, DetectorTypeId, ManualEntryGps, BarcodeScanned) VALUES (@Id, @ComponentId, @TechId, @WhyId, @TypeId, @TimeStamp, @Pass, @Accuracy, @Longitude, @Latitude, @Altitude, @DetectorTypeId, @ManualEntryGps, @BarcodeScanned);";
            
            command.AddParameter("@Id", inspection.Id);
            command.AddParameter("@ComponentId", inspection.ComponentId);
            command.AddParameter("@TechId", inspection.TechId);
            command.AddParameter("@WhyId", inspection.WhyId);
            command.AddParameter("@TypeId", inspection.TypeId);
            command.AddParameter("@TimeStamp", inspection.TimeStamp);
            command.AddParameter("@Pass", inspection.Pass);
            command.AddParameter("@Accuracy", inspection.Accuracy);
            command.AddParameter("@Longitude", inspection.Longitude);
            command.AddParameter("@Latitude", inspection.Latitude);
            command.AddParameter("@Altitude", inspection.Altitude);
            command.AddParameter("@DetectorTypeId", inspection.DetectorTypeId);
            command.AddParameter("@ManualEntryGps", inspection.ManualEntryGps);
            command.AddParameter("@BarcodeScanned", inspection.BarcodeScanned);
            await command.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// ComponentInspection counterpart of the AVO overload, covering all 31 columns. REPLACE
        /// deletes and reinserts, so a column left out of the list would be reset to NULL on update
        /// rather than kept. The column and parameter lists must therefore stay complete.
        /// </summary>
        public async Task InsertOrUpdateAsync(ComponentInspection inspection)
        {
            await using var command = _connection.CreateCommand();
            command.CommandText =
                "REPLACE INTO ComponentInspection (Id, ComponentId, Latitude, Longitude, Accuracy, Altitude, IsRemonitor, AvoInspection, AvoPass, Instrument, LeakPoint, BackgroundReading, MaxReading, InspectionRepair, InspectionNotes, InspectorId, IsLeak, NetReading, SampleStartTime, SampleEndTime, DwellStartTime, DwellEndTime, UtcDateTime, EmissionPoint, M21Why, M21Variance, TargetSampleTime, TargetDwellTime, BarcodeScanned, ManualEntryGps, ExtensionProbeUsed) VALUES (@Id, @ComponentId, @Latitude, @Longitude, @Accuracy, @Altitude, @IsRemonitor, @AvoInspection, @AvoPass, @Instrument, @LeakPoint, @BackgroundReading, @MaxReading, @InspectionRepair, @InspectionNotes, @InspectorId, @IsLeak, @NetReading, @SampleStartTime, @SampleEndTime, @DwellStartTime, @DwellEndTime, @UtcDateTime, @EmissionPoint, @M21Why, @M21Variance, @TargetSampleTime, @TargetDwellTime, @BarcodeScanned, @ManualEntryGps, @ExtensionProbeUsed);";
            
            command.AddParameter("@Id", inspection.Id);
            command.AddParameter("@ComponentId", inspection.ComponentId);
            command.AddParameter("@Latitude", inspection.Latitude);
            command.AddParameter("@Longitude", inspection.Longitude);
            command.AddParameter("@Accuracy", inspection.Accuracy);
            command.AddParameter("@Altitude", inspection.Altitude);
            command.AddParameter("@IsRemonitor", inspection.IsRemonitor);
            command.AddParameter("@AvoInspection", inspection.AvoInspection);
            command.AddParameter("@AvoPass", inspection.AvoPass);
            command.AddParameter("@Instrument", inspection.Instrument);
            command.AddParameter("@LeakPoint", inspection.LeakPoint);
            command.AddParameter("@BackgroundReading", inspection.BackgroundReading);
            command.AddParameter("@MaxReading", inspection.MaxReading);
            command.AddParameter("@InspectionRepair", inspection.InspectionRepair);
            command.AddParameter("@InspectionNotes", inspection.InspectionNotes);
            command.AddParameter("@InspectorId", inspection.InspectorId);
            command.AddParameter("@IsLeak", inspection.IsLeak);
            command.AddParameter("@NetReading", inspection.NetReading);
            command.AddParameter("@SampleStartTime", inspection.SampleStartTime);
            command.AddParameter("@SampleEndTime", inspection.SampleEndTime);
            command.AddParameter("@DwellStartTime", inspection.DwellStartTime);
            command.AddParameter("@DwellEndTime", inspection.DwellEndTime);
            command.AddParameter("@UtcDateTime", inspection.UtcDateTime);
            command.AddParameter("@EmissionPoint", inspection.EmissionPoint);
            command.AddParameter("@M21Why", inspection.M21Why);
            command.AddParameter("@M21Variance", inspection.M21Variance);
            command.AddParameter("@TargetSampleTime", inspection.TargetSampleTime);
            command.AddParameter("@TargetDwellTime", inspection.TargetDwellTime);
            command.AddParameter("@BarcodeScanned", inspection.BarcodeScanned);
            command.AddParameter("@ManualEntryGps", inspection.ManualEntryGps);
            command.AddParameter("@ExtensionProbeUsed", inspection.ExtensionProbeUsed);
            await command.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Inserts many ComponentInspection rows inside one transaction on one command, so the SQL
        /// is set up once and only parameter values change per row. Plain INSERT is used, so an Id
        /// already in the table raises a primary-key error. That exception leaves the method before
        /// CommitAsync, and disposing the uncommitted transaction rolls back every row inserted in
        /// this call. An empty sequence still opens and commits an empty transaction.
        /// </summary>
        public async Task InsertAllAsync(IEnumerable<ComponentInspection> inspectionsToSave)
        {
            // BeginTransaction is called on the underlying connection, which has to be open first.
            await _connection.OpenAsync();
            await using var transaction = _connection.Connection.BeginTransaction();
            await using var command = _connection.CreateCommand();
            // Needed because Microsoft.Data.Sqlite refuses to execute a command lacking the
            // transaction while the connection has a pending one.
            command.Transaction = transaction;
            command.CommandText =
                "INSERT INTO ComponentInspection (Id, ComponentId, Latitude, Longitude, Accuracy, Altitude, IsRemonitor, AvoInspection, AvoPass, Instrument, LeakPoint, BackgroundReading, MaxReading, InspectionRepair, InspectionNotes, InspectorId, IsLeak, NetReading, SampleStartTime, SampleEndTime, DwellStartTime, DwellEndTime, UtcDateTime, EmissionPoint, M21Why, M21Variance, TargetSampleTime, TargetDwellTime, BarcodeScanned, ManualEntryGps, ExtensionProbeUsed) VALUES (@Id, @ComponentId, @Latitude, @Longitude, @Accuracy, @Altitude, @IsRemonitor, @AvoInspection, @AvoPass, @Instrument, @LeakPoint, @BackgroundReading, @MaxReading, @InspectionRepair, @InspectionNotes, @InspectorId, @IsLeak, @NetReading, @SampleStartTime, @SampleEndTime, @DwellStartTime, @DwellEndTime, @UtcDateTime, @EmissionPoint, @M21Why, @M21Variance, @TargetSampleTime, @TargetDwellTime, @BarcodeScanned, @ManualEntryGps, @ExtensionProbeUsed);";
            // Each parameter is created once, with a name only, and kept in a local. The loop
            // below can then reassign its Value for every row without rebuilding the parameter
            // collection.
            var id = command.AddParameter("@Id");
            var componentId = command.AddParameter("@ComponentId");
            var latitude = command.AddParameter("@Latitude");
            var longitude = command.AddParameter("@Longitude");
            var accuracy = command.AddParameter("@Accuracy");
            var altitude = command.AddParameter("@Altitude");
            var isRemonitor = command.AddParameter("@IsRemonitor");
            var avoInspection = command.AddParameter("@AvoInspection");
            var avoPass = command.AddParameter("@AvoPass");
            var instrument = command.AddParameter("@Instrument");
            var leakPoint = command.AddParameter("@LeakPoint");
            var backgroundReading = command.AddParameter("@BackgroundReading");
            var maxReading = command.AddParameter("@MaxReading");
            var inspectionRepair = command.AddParameter("@InspectionRepair");
            var inspectionNotes = command.AddParameter("@InspectionNotes");
            var inspectorId = command.AddParameter("@InspectorId");
            var isLeak = command.AddParameter("@IsLeak");
            var netReading = command.AddParameter("@NetReading");
            var sampleStartTime = command.AddParameter("@SampleStartTime");
            var sampleEndTime = command.AddParameter("@SampleEndTime");
            var dwellStartTime = command.AddParameter("@DwellStartTime");
            var dwellEndTime = command.AddParameter("@DwellEndTime");
            var utcDateTime = command.AddParameter("@UtcDateTime");
            var emissionPoint = command.AddParameter("@EmissionPoint");
            var m21Why = command.AddParameter("@M21Why");
            var m21Variance = command.AddParameter("@M21Variance");
            var targetSampleTime = command.AddParameter("@TargetSampleTime");
            var targetDwellTime = command.AddParameter("@TargetDwellTime");
            var barcodeScanned = command.AddParameter("@BarcodeScanned");
            var manualEntryGps = command.AddParameter("@ManualEntryGps");
            var extensionProbeUsed = command.AddParameter("@ExtensionProbeUsed");
            
            // Values are overwritten in place for each row, so every parameter must be set on
            // every pass. One skipped assignment would carry the previous row's value into this
            // insert.
            foreach (var inspection in inspectionsToSave)
            {
                id.Value = inspection.Id;
                componentId.Value = inspection.ComponentId;
                latitude.Value = inspection.Latitude.AsDbNull();
                longitude.Value = inspection.Longitude.AsDbNull();
                accuracy.Value = inspection.Accuracy.AsDbNull();
                altitude.Value = inspection.Altitude.AsDbNull();
                isRemonitor.Value = inspection.IsRemonitor.AsDbNull();
                avoInspection.Value = inspection.AvoInspection.AsDbNull();
                avoPass.Value = inspection.AvoPass.AsDbNull();
                instrument.Value = inspection.Instrument;
                leakPoint.Value = inspection.LeakPoint;
                backgroundReading.Value = inspection.BackgroundReading.AsDbNull();
                maxReading.Value = inspection.MaxReading.AsDbNull();
                inspectionRepair.Value = inspection.InspectionRepair;
                inspectionNotes.Value = inspection.InspectionNotes;
                inspectorId.Value = inspection.InspectorId.AsDbNull(true);
                isLeak.Value = inspection.IsLeak.AsDbNull();
                netReading.Value = inspection.NetReading.AsDbNull();
                sampleStartTime.Value = inspection.SampleStartTime.AsDbNull(true);
                sampleEndTime.Value = inspection.SampleEndTime.AsDbNull(true);
                dwellStartTime.Value = inspection.DwellStartTime.AsDbNull(true);
                dwellEndTime.Value = inspection.DwellEndTime.AsDbNull(true);
                utcDateTime.Value = inspection.UtcDateTime.AsDbNull(true);
                emissionPoint.Value = inspection.EmissionPoint.AsDbNull(true);
                m21Why.Value = inspection.M21Why;
                m21Variance.Value = inspection.M21Variance;
                targetSampleTime.Value = inspection.TargetSampleTime;
                targetDwellTime.Value = inspection.TargetDwellTime;
                barcodeScanned.Value = inspection.BarcodeScanned;
                manualEntryGps.Value = inspection.ManualEntryGps;
                extensionProbeUsed.Value = inspection.ExtensionProbeUsed;
                // Each row executes as soon as its values are set, but nothing becomes durable
                // until the commit below.
                await command.ExecuteNonQueryAsync();
            }
            // Reached only when every row inserted without error, so the whole batch becomes
            // visible at once.
            await transaction.CommitAsync();
        }

        /// <summary>
        /// AVO counterpart of the bulk insert, with the same single-transaction, single-command
        /// pattern. Its parameters are built through CreateParameter and added by hand instead of
        /// with the AddParameter helper. A duplicate Id fails the plain INSERT and, as in the other
        /// overload, the transaction is rolled back on disposal.
        /// </summary>
        public async Task InsertAllAsync(IEnumerable<AVOInspection> inspections)
        {
            await _connection.OpenAsync();
            await using var transaction = _connection.Connection.BeginTransaction();
            await using var command = _connection.CreateCommand();
            command.CommandText =
                "INSERT INTO AVOInspection (Id, ComponentId, TechId, WhyId, TypeId, TimeStamp, Pass, Accuracy, Longitude, Latitude, Altitude, DetectorTypeId, ManualEntryGps, BarcodeScanned) VALUES (@Id, @ComponentId, @TechId, @WhyId, @TypeId, @TimeStamp, @Pass, @Accuracy, @Longitude, @Latitude, @Altitude, @DetectorTypeId, @ManualEntryGps, @BarcodeScanned);";
            // Ordering only requires that the transaction is attached before the first
            // ExecuteNonQueryAsync; setting it after the command text is fine.
            command.Transaction = transaction;
            var id = command.CreateParameter();
            id.ParameterName = "@Id";
            command.Parameters.Add(id);
            var componentId = command.CreateParameter();
            componentId.ParameterName = "@ComponentId";
            command.Parameters.Add(componentId);
            var techId = command.CreateParameter();
            techId.ParameterName = "@TechId";
            command.Parameters.Add(techId);
            var whyId = command.CreateParameter();
            whyId.ParameterName = "@WhyId";
            command.Parameters.Add(whyId);
            var typeId = command.CreateParameter();
            typeId.ParameterName = "@TypeId";
            command.Parameters.Add(typeId);
            var timeStamp = command.CreateParameter();
            timeStamp.ParameterName = "@TimeStamp";
            command.Parameters.Add(timeStamp);
            var pass = command.CreateParameter();
            pass.ParameterName = "@Pass";
            command.Parameters.Add(pass);
            var accuracy = command.CreateParameter();
            accuracy.ParameterName = "@Accuracy";
            command.Parameters.Add(accuracy);
            var longitude = command.CreateParameter();
            longitude.ParameterName = "@Longitude";
            command.Parameters.Add(longitude);
            var latitude = command.CreateParameter();
            latitude.ParameterName = "@Latitude";
            command.Parameters.Add(latitude);
            var altitude = command.CreateParameter();
            altitude.ParameterName = "@Altitude";
            command.Parameters.Add(altitude);
            var detectorTypeId = command.CreateParameter();
            detectorTypeId.ParameterName = "@DetectorTypeId";
            command.Parameters.Add(detectorTypeId);
            var manualEntryGps = command.CreateParameter();
            manualEntryGps.ParameterName = "@ManualEntryGps";
            command.Parameters.Add(manualEntryGps);
            var barcodeScanned = command.CreateParameter();
            barcodeScanned.ParameterName = "@BarcodeScanned";
            command.Parameters.Add(barcodeScanned);
            foreach (var inspection in inspections)
            {
                id.Value = inspection.Id;
                componentId.Value = inspection.ComponentId;
                techId.Value = inspection.TechId;
                whyId.Value = inspection.WhyId;
                typeId.Value = inspection.TypeId;
                timeStamp.Value = inspection.TimeStamp;
                pass.Value = inspection.Pass;
                // A null nullable double boxes to null, so ?? substitutes DBNull.Value, the
                // ADO.NET marker for SQL NULL. For example, a reading with no Accuracy stores NULL
                // in that column rather than 0.
                accuracy.Value = (object)inspection.Accuracy ?? System.DBNull.Value;
                longitude.Value = (object)inspection.Longitude ?? System.DBNull.Value;
                latitude.Value = (object)inspection.Latitude ?? System.DBNull.Value;
                altitude.Value = (object)inspection.Altitude ?? System.DBNull.Value;
                detectorTypeId.Value = inspection.DetectorTypeId;
                manualEntryGps.Value = inspection.ManualEntryGps;
                barcodeScanned.Value = inspection.BarcodeScanned;
                await command.ExecuteNonQueryAsync();
            }
            // Commits only after every row succeeded. An exception in the loop skips this line,
            // and disposing the transaction then undoes the batch.
            transaction.Commit();
        }

        public async Task DeleteAsync(System.Guid id)
        {
            await using var command = _connection.CreateCommand();
            command.CommandText = "DELETE FROM AVOInspection WHERE Id = @id; DELETE FROM ComponentInspection WHERE Id = @id;";
            command.AddParameter("@id", id);
            await command.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Returns the AVO inspection with this Id, or null when no row matches. Only the first row
        /// is read; Id is the primary key, so at most one row can match.
        /// </summary>
        public async Task<AVOInspection?> GetAvoAsync(System.Guid id)
        {
            await using var command = _connection.CreateCommand();
            command.CommandText = "SELECT * FROM AVOInspection WHERE Id = @id;";
            command.AddParameter("@id", id);
            // Typed as SqliteDataReader here, which still passes to ReadAvoRow because it derives
            // from DbDataReader.
            await using SqliteDataReader reader = await command.ExecuteReaderAsync();
            if (!await reader.ReadAsync())
            {
                return null;
            }

            var inspection = ReadAvoRow(reader);
            return inspection;
        }

        /// <summary>
        /// Same lookup as GetAvoAsync against the ComponentInspection table, returning null for an
        /// unknown Id.
        /// </summary>
        public async Task<ComponentInspection?> GetM21Async(System.Guid id)
        {
            await using var command = _connection.CreateCommand();
            command.CommandText = "SELECT * FROM ComponentInspection WHERE Id = @id;";
            command.AddParameter("@id", id);
            await using var reader = await command.ExecuteReaderAsync();
            if (!await reader.ReadAsync())
            {
                return null;
            }

            var inspection = ReadM21Row(reader);
            return inspection;
        }
    }
}
