/*
 * Wraps one SQLite connection and exposes a data accessor for each stored entity type, all built
 * on that same connection. The constructor inspects the schema to choose which Components
 * implementation to use. CleanupDatabaseForSyncUp runs a batch of deletes that clears downloaded
 * reference data while keeping rows marked as new or edited. CreateAllTablesAsync finds every
 * accessor able to create tables and has each one create its tables in turn, starting with the
 * component property definitions.
 */
using System;
using CyvoTro.Freedom.Data.Core;
using CyvoTro.Freedom.Data.DataAccessors;
using Microsoft.Data.Sqlite;
using System.Linq;
using System.Threading.Tasks;

namespace CyvoTro.Freedom.Data
{
    public class MobileDatabase
    {
        /// <summary>
        /// Kept for the cleanup commands; every accessor below gets the same instance.
        /// </summary>
        private readonly MobileDatabaseConnection _connection;

        /// <summary>
        /// Statements run in order as one batch. Tables filtered on IsNew = 0 keep rows whose IsNew
        /// is nonzero, and also rows where it is NULL, because NULL = 0 is not true in SQL. An
        /// Analyzer row is removed only if all of these hold: IsNew is 0, CalibrationLog is null,
        /// and no ComponentInspection row has an Instrument equal to its SerialNumber. The left
        /// join with ci.Id is null finds analyzers with no such inspection.
        /// </summary>
        private const string CleanupSql = @"
delete from LookupItem where IsNew = 0;
delete from CommonInspectionElements;
delete from ComponentQuickRepairThreshold;
delete from ConfinedSpace;
delete from DtmQuestionGroup;
delete from EmissionPoint where IsNew = 0;
delete from Tour;
delete from ComponentTourMap;
delete from Analyzer where IsNew = 0 and CalibrationLog is null and Id in ( select a.Id from Analyzer a left join ComponentInspection ci on ci.Instrument = a.SerialNumber where ci.Id is null);
delete from AttemptMethod where IsNew = 0;
delete from AttemptMethodsComponentTypes;
delete from InspectionWhy;
delete from LUnitSafetyNotice;
delete from SafetyAwarenessMoment;
delete from SampleMonitoringTime;
delete from SimpleMaintenanceChecklist;
delete from SimpleSetting;
delete from Stream;
delete from Document where IsNew = 0;";

        /// <summary>
        /// Runs a schema query against the connection while the constructor runs, so the connection
        /// must already be usable when it is passed in. Every accessor shares that connection.
        /// </summary>
        public MobileDatabase(MobileDatabaseConnection connection)
        {
            _connection = connection;
            Analyzers = new AnalyzerDataAccessor(connection);
            Attempts = new AttemptDataAccessor(connection);
            AttemptMethods = new AttemptMethodsDataAccessor(connection);
            BadRoutes = new BadRouteDataAccessor(connection);
            CommonInspectionElements = new CommonInspectionElementsDataAccessor(connection);
            SampleMonitoringTimes = new SampleMonitoringTimeDataAccessor(connection);
            // For example, if a ComponentProperty table exists, Components is the
            // backwards-compatible accessor; otherwise it is the standard one. Both are exposed
            // through IComponentDataAccessor, so callers do not see which one was chosen.
            Components = !NeedsBackwardsCompatibility(connection) ? (IComponentDataAccessor)new ComponentDataAccessor(connection) : new BackwardsCompatibleComponentDataAccessor(connection);
            ComponentPropertyDefinitions = new ComponentDefinitionPropertyDataAccessor(connection);
            ComponentExternalRegulations = new ComponentExternalRegulationDataAccessor(connection);
            ConfinedSpaces = new ConfinedSpaceDataAccessor(connection);
            DeletedInspections = new DeletedInspectionDataAccessor(connection);
            Documents = new DocumentDataAccessor(connection);
            DorStatus = new DorStatusDataAccessor(connection);
            DtmQuestions = new DtmQuestionGroupDataAccessor(connection);
            EmissionPoints = new EmissionPointDataAccessor(connection);
            ExternalRegulationMaps = new ExternalRegulationMapDataAccessor(connection);
            Flags = new FlagDataAccessor(connection);
            FreedomSettings = new FreedomSettingsDataAccessor(connection);
            Inspections = new InspectionDataAccessor(connection);
            InspectionWhys = new InspectionWhyDataAccessor(connection);
            Landmarks = new LandmarkDataAccessor(connection);
            GpsData = new GpsDataDataAccessor(connection);
            LeakImages = new LeakImageDataAccessor(connection);
            Lookups = new LookupItemDataAccessor(connection);
            LunitSafetyNotices = new LUnitSafetyNoticeDataAccessor(connection);
            MissingTags = new MissingTagDataAccessor(connection);
            MocAvos = new MocAvoDataAccessor(connection);
            MocAvoNotTaggeds = new MocAvoNotTaggedDataAccessor(connection);
            OgiDeviations = new OgiDeviationDataAccessor(connection);
            OgiMeta = new OgiMetaDataAccessor(connection);
            OgiSensitivityChecks = new OgiSensitivityCheckDataAccessor(connection);
            OpenEndedLines = new OpenEndedLineDataAccessor(connection);
            OpenEndedLinesNotTagged = new OpenEndedLineNotTaggedDataAccessor(connection);
            ComponentQuickRepairThresholds = new ComponentQuickRepairThresholdDataAccessor(connection);
            ReportedSafetyIssues = new ReportedSafetyIssueDataAccessor(connection);
            SafetyAwarenessMoments = new SafetyAwarenessMomentDataAccessor(connection);
            SafetyBackgroundEvents = new SafetyBackgroundEventDataAccessor(connection);
            SimpleSettings = new SimpleSettingDataAccessor(connection);
            SimpleMaintenanceChecklists = new SimpleMaintenanceChecklistDataAccessor(connection);
            Streams = new StreamDataAccessor(connection);
            SuspectTags = new SuspectTagDataAccessor(connection);
            Technicians = new ChateauUserDataAccessor(connection);
            TechSignOffs = new TechSignoffDataAccessor(connection);
            Tours = new TourDataAccessor(connection);
            TrackingData = new TrackingDataDataAccessor(connection);
            UnknownComponents = new UnknownComponentDataAccessor(connection);
            UnmonitoredComponents = new UnmonitoredComponentDataAccessor(connection);
            WorkPerformed = new WorkPerformedDataAccessor(connection);
        }

        public AnalyzerDataAccessor Analyzers { get; }
        public AttemptDataAccessor Attempts { get; }
        public AttemptMethodsDataAccessor AttemptMethods { get; }
        public BadRouteDataAccessor BadRoutes { get; }
        public CommonInspectionElementsDataAccessor CommonInspectionElements { get; }
        public SampleMonitoringTimeDataAccessor SampleMonitoringTimes { get; }
        /// <summary>
        /// The private setter is only used from the constructor. The implementation is fixed once
        /// the database object is built.
        /// </summary>
        public IComponentDataAccessor Components { get; private set; }
        public ComponentDefinitionPropertyDataAccessor ComponentPropertyDefinitions { get; }
        public ComponentExternalRegulationDataAccessor ComponentExternalRegulations { get; }
        public ConfinedSpaceDataAccessor ConfinedSpaces { get; }
        public DeletedInspectionDataAccessor DeletedInspections { get; }
        public DocumentDataAccessor Documents { get; }
        public DorStatusDataAccessor DorStatus { get; }
        public DtmQuestionGroupDataAccessor DtmQuestions { get; }
        public EmissionPointDataAccessor EmissionPoints { get; }
        public ExternalRegulationMapDataAccessor ExternalRegulationMaps { get; }
        public FlagDataAccessor Flags { get; }
        public FreedomSettingsDataAccessor FreedomSettings { get; }
        public InspectionDataAccessor Inspections { get; }
        public InspectionWhyDataAccessor InspectionWhys { get; }
        public LandmarkDataAccessor Landmarks { get; }
        public GpsDataDataAccessor GpsData { get; }
        public LeakImageDataAccessor LeakImages { get; }
        public LookupItemDataAccessor Lookups { get; }
        public LUnitSafetyNoticeDataAccessor LunitSafetyNotices { get; }
        public MissingTagDataAccessor MissingTags { get; }
        public MocAvoDataAccessor MocAvos { get; }
        public MocAvoNotTaggedDataAccessor MocAvoNotTaggeds { get; }
        public OgiDeviationDataAccessor OgiDeviations { get; }
        public OgiMetaDataAccessor OgiMeta { get; }
        public OgiSensitivityCheckDataAccessor OgiSensitivityChecks { get; }
        public OpenEndedLineDataAccessor OpenEndedLines { get; }
        public OpenEndedLineNotTaggedDataAccessor OpenEndedLinesNotTagged { get; }
        public ComponentQuickRepairThresholdDataAccessor ComponentQuickRepairThresholds { get; }
        public ReportedSafetyIssueDataAccessor ReportedSafetyIssues { get; }
        public SafetyAwarenessMomentDataAccessor SafetyAwarenessMoments { get; }
        public SafetyBackgroundEventDataAccessor SafetyBackgroundEvents { get; }
        public SimpleSettingDataAccessor SimpleSettings { get; }
        public SimpleMaintenanceChecklistDataAccessor SimpleMaintenanceChecklists { get; }
        public StreamDataAccessor Streams { get; }
        public SuspectTagDataAccessor SuspectTags { get; }
        public ChateauUserDataAccessor Technicians { get; }
        public TechSignoffDataAccessor TechSignOffs { get; }
        public TourDataAccessor Tours { get; }
        public TrackingDataDataAccessor TrackingData { get; }
        public UnknownComponentDataAccessor UnknownComponents { get; }
        public UnmonitoredComponentDataAccessor UnmonitoredComponents { get; }
        public WorkPerformedDataAccessor WorkPerformed { get; }

        /// <summary>
        /// Returns true when sqlite_master lists a table named exactly ComponentProperty.
        /// ExecuteScalar yields null when the query returns no row, and ?.ToString() turns that
        /// into null, so "no such table" gives false.
        /// </summary>
        private static bool NeedsBackwardsCompatibility(MobileDatabaseConnection connection)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name='ComponentProperty';";
                return !string.IsNullOrWhiteSpace(command.ExecuteScalar()?.ToString());
            }
        }

        /// <summary>
        /// Deletes the rows listed in CleanupSql and, if a Component table exists, also removes
        /// unedited component data. Nothing here checks whether the accessors' tables exist beyond
        /// Component, so every table named in CleanupSql must already be present for the batch to
        /// succeed.
        /// </summary>
        public async Task CleanupDatabaseForSyncUp()
        {
            var sql = CleanupSql;
            var command = _connection.CreateCommand();
            try
            {
                // The Component-specific deletes are only appended when this table exists. On a
                // database without it, the extra statements would refer to a missing table.
                command.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name='Component';";
                if (!string.IsNullOrWhiteSpace(command.ExecuteScalar()?.ToString()))
                {
                    // The suggestion delete must come before the component delete, because its
                    // subquery reads Component. If it ran second, the components it selects would
                    // already be gone. The suggestion delete matches only IsEdited = 0, while the
                    // component delete uses ifnull and so also removes rows whose IsEdited is
                    // NULL.
                    sql += Environment.NewLine + @"delete from ComponentPropertySuggestion where ComponentId in (select Id from Component where IsEdited = 0);
delete from Component where IsNew = 0 and ifnull(IsEdited, 0) = 0;";
                }

                // A second command carries the batch, and the first command stays alive until the
                // outer finally disposes it. The nested try/finally blocks dispose both commands
                // even if the query or the batch throws.
                var cleanupCommand = _connection.CreateCommand();
                try
                {
                    cleanupCommand.CommandText = sql;
                    // The whole multi-statement text goes through one ExecuteNonQueryAsync call
                    // with no explicit transaction around it. If a later statement fails, deletes
                    // that already ran are not rolled back here.
                    await cleanupCommand.ExecuteNonQueryAsync();
                }
                finally
                {
                    await cleanupCommand.DisposeAsync();
                }
            }
            finally
            {
                await command.DisposeAsync();
            }

        }

        /// <summary>
        /// Tables are created one accessor at a time, each awaited before the next starts, all on
        /// the shared connection.
        /// </summary>
        public async Task CreateAllTablesAsync()
        {
            // Properties are filtered by their declared type. Components is declared as
            // IComponentDataAccessor, so it is included only if that interface type is assignable
            // to ICreateTables, whichever implementation the constructor chose.
            var creationTasks = GetType().GetProperties()
                .Where(p => typeof(ICreateTables).IsAssignableFrom(p.PropertyType))
                .OrderBy(p => p.PropertyType != typeof(ComponentDefinitionPropertyDataAccessor))
                .Select(p => p.GetValue(this))
                .Cast<ICreateTables>();
            // The query is lazy: reflection and GetValue run while this loop enumerates it, not
            // when creationTasks is assigned.
            foreach (var creationTask in creationTasks)
            {
                await creationTask.CreateTablesAsync();
            }
        }
    }
}
