/*
 * Wires the data layer into a DryIoc container by registering each repository, the settings and
 * factory types, and one shared FreedomContext, so that consumers can resolve them with
 * constructor dependencies filled in by the container. Every registration is a singleton, so all
 * consumers of a type share one instance for the container's lifetime. Types added with Register
 * can be resolved only by their concrete class. Types added with RegisterMany can also be resolved
 * by the service types DryIoc derives from the class, such as its interfaces.
 */
using DryIoc;
using DryIoc.Modules;
using CyvoTro.Freedom.Data.Repositories;
using CyvoTro.Freedom.Data.Repositories.Moc;
using CyvoTro.Freedom.Data.Repositories.Safety;

namespace CyvoTro.Freedom.Data
{
    /// <summary>
    /// Nothing is registered until something calls RegisterTypes on a registrator.
    /// </summary>
    public class DataModule : IModule
    {
        /// <summary>
        /// Each Register call only describes how to build a type, and the instance is created on
        /// the first resolve.
        /// </summary>
        public void RegisterTypes(IRegistrator container)
        {
            // On the first resolve the container builds the object, taking its constructor
            // parameters from the same container, and later resolves return that same object.
            // These types can only be requested by their exact class, not by an interface.
            container.Register<ComponentFactory>(Reuse.Singleton);
            container.Register<DatabaseSettings>(Reuse.Singleton);
            container.Register<CommonInspectionElementsRepository>(Reuse.Singleton);
            container.Register<SampleMonitoringTimesRepository>(Reuse.Singleton);
            container.Register<TrackingDataRepository>(Reuse.Singleton);
            container.Register<OGISensitivityCheckRepository>(Reuse.Singleton);
            container.Register<OGIDeviationRepository>(Reuse.Singleton);
            container.Register<LandmarksRepository>(Reuse.Singleton);
            container.Register<GpsDataRepository>(Reuse.Singleton);
            container.Register<ConnectionRepository>(Reuse.Singleton);
            container.Register<StreamRepository>(Reuse.Singleton);
            container.Register<SafetyAwarenessMomentsRepository>(Reuse.Singleton);
            container.Register<ConfinedSpaceRepository>(Reuse.Singleton);
            container.Register<ConfinedSpaceRecordRepository>(Reuse.Singleton);
            container.Register<DtmChecklistRepository>(Reuse.Singleton);
            container.Register<DtmQuestionResultRepository>(Reuse.Singleton);
            container.Register<ReportedSafetyIssueRepository>(Reuse.Singleton);
            container.Register<AnalyzerRepository>(Reuse.Singleton);
            container.Register<AttemptMethodsRepository>(Reuse.Singleton);
            container.Register<AttemptsRepository>(Reuse.Singleton);
            container.Register<EmissionPointsRepository>(Reuse.Singleton);
            container.Register<InspectionWhyRepository>(Reuse.Singleton);
            container.Register<OGIMetaRepository>(Reuse.Singleton);
            container.Register<MapFileRepository>(Reuse.Singleton);
            container.Register<SafetyBackgroundEventRepository>(Reuse.Singleton);
            container.Register<SimpleMaintenanceChecklistRepository>(Reuse.Singleton);
            container.Register<OpenEndedLineRepository>(Reuse.Singleton);
            container.Register<OpenEndedLineNotTaggedRepository>(Reuse.Singleton);
            container.Register<MocAvoRepository>(Reuse.Singleton);
            container.Register<MocAvoNotTaggedRepository>(Reuse.Singleton);
            container.Register<BadRouteRepository>(Reuse.Singleton);
            container.Register<SuspectTagRepository>(Reuse.Singleton);
            container.Register<UnmonitoredComponentRepository>(Reuse.Singleton);
            container.Register<UnknownComponentRepository>(Reuse.Singleton);
            container.Register<MissingTagRepository>(Reuse.Singleton);
            container.Register<TechSignoffRepository>(Reuse.Singleton);
            container.Register<DeletedInspectionRepository>(Reuse.Singleton);
            container.Register<FlagRepository>(Reuse.Singleton);
            container.Register<LeakImageRepository>(Reuse.Singleton);
            container.Register<ComponentQuickRepairThresholdRepository>(Reuse.Singleton);
            container.Register<BareRepository>(Reuse.Singleton);
            // RegisterMany registers the class under its implemented service types as well as
            // itself, with one singleton shared across all of them. AppendNewImplementation adds
            // this class next to any implementation already registered for the same service type,
            // instead of replacing it.
            container.RegisterMany<AVOInspectionRepository>(Reuse.Singleton, ifAlreadyRegistered: IfAlreadyRegistered.AppendNewImplementation);
            container.RegisterMany<ComponentInspectionRepository>(Reuse.Singleton, ifAlreadyRegistered: IfAlreadyRegistered.AppendNewImplementation);
            container.RegisterMany<DocumentRepository>(Reuse.Singleton, ifAlreadyRegistered: IfAlreadyRegistered.AppendNewImplementation);
            container.RegisterMany<ChateauUserRepository>(Reuse.Singleton, ifAlreadyRegistered: IfAlreadyRegistered.AppendNewImplementation);
            container.RegisterMany<FreedomSettingsRepository>(Reuse.Singleton, ifAlreadyRegistered: IfAlreadyRegistered.AppendNewImplementation);
            container.RegisterMany<LookupTimesRepository>(Reuse.Singleton, ifAlreadyRegistered: IfAlreadyRegistered.AppendNewImplementation);
            container.RegisterMany<ExternalRegulationMapRepository>(Reuse.Singleton, ifAlreadyRegistered: IfAlreadyRegistered.AppendNewImplementation);
            container.RegisterMany<ComponentExternalRegulationRepository>(Reuse.Singleton, ifAlreadyRegistered: IfAlreadyRegistered.AppendNewImplementation);
            container.RegisterMany<ComponentRepository2>(Reuse.Singleton, ifAlreadyRegistered: IfAlreadyRegistered.AppendNewImplementation);
            container.RegisterMany<ComponentDefinitionRepository>(Reuse.Singleton, ifAlreadyRegistered: IfAlreadyRegistered.AppendNewImplementation);
            container.RegisterMany<LookupRepository>(Reuse.Singleton, ifAlreadyRegistered: IfAlreadyRegistered.AppendNewImplementation);
            container.RegisterMany<SimpleSettingsRepository>(Reuse.Singleton, ifAlreadyRegistered: IfAlreadyRegistered.AppendNewImplementation);
            container.RegisterMany<LUnitSafetyNoticeRepository>(Reuse.Singleton, ifAlreadyRegistered: IfAlreadyRegistered.AppendNewImplementation);

            // Unlike the other registrations, this object is built right away with its
            // parameterless constructor, and every consumer of FreedomContext receives this same
            // instance.
            container.RegisterInstance(typeof(FreedomContext), new FreedomContext());
        }
    }
}
