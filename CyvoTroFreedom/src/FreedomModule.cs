/*
 * Wires the app's pages, dialogs, services and controllers into the Prism and DryIoc container at
 * startup. RegisterTypes first goes through Prism's IContainerRegistry for the popup services,
 * navigable pages, sub-modules, event aggregator, title bar and view/view-model dialog pairs. It
 * then drops to the underlying DryIoc container for registrations that need DryIoc's own API. The
 * controllers are singletons that may share service types, so one service type can resolve to
 * several implementations. The last steps resolve IFileManager while registration is still running
 * and pick one of two device manager implementations depending on whether a marker file exists.
 */
using DryIoc;
using CyvoTro.Freedom.Controllers;
using CyvoTro.Freedom.Controllers.BeforeAttempt;
using CyvoTro.Freedom.Controllers.BeforeNavigateToTour;
using CyvoTro.Freedom.Controllers.Interval;
using CyvoTro.Freedom.Controllers.PostInspection;
using CyvoTro.Freedom.Controllers.PreInspection;
using CyvoTro.Freedom.Controllers.Moc;
using CyvoTro.Freedom.Data;
using CyvoTro.Freedom.Services;
using CyvoTro.Freedom.Util;
using CyvoTro.Freedom.ViewModels.Dialog;
using CyvoTro.Freedom.Views;
using CyvoTro.Freedom.Views.Core;
using CyvoTro.Freedom.Views.Dialog;
using Cyvotro.Common.Services;
using Cyvotro.Common.IO;
using Cyvotro.Common.Devices;
using Prism.DryIoc;
using Prism.Events;
using Prism.Ioc;
using Prism.Modularity;
using Prism.Plugin.Popups;
using Xamarin.Forms;
using CyvoTro.Freedom.ViewModels.Core;
using CyvoTro.Freedom.Controllers.FieldEvents;
using CyvoTro.Freedom.Views.SmartFlag;
using CyvoTro.Freedom.Controllers.ConditionalMenuItems;
using CyvoTro.Freedom.Services.Interfaces;

namespace CyvoTro.Freedom
{
    internal class FreedomModule : IModule
    {
        /// <summary>
        /// Prism calls this once per module before OnInitialized. The later steps depend on the
        /// order of the calls here, because IFileManager is resolved partway through registration.
        /// </summary>
        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
            // These Prism.Plugin.Popups calls register the popup-based navigation and dialog
            // services. They come first, ahead of the pages and dialogs registered below.
            containerRegistry.RegisterPopupNavigationService();
            containerRegistry.RegisterPopupDialogService();

            // RegisterForNavigation with no name registers each page under its type name, so a
            // navigation path segment such as "HomePage" resolves to HomePage. The framework types
            // NavigationPage and ContentPage are listed as well so that paths can name them too.
            containerRegistry.RegisterForNavigation<MenuPage>();
            containerRegistry.RegisterForNavigation<NavigationPage>();
            containerRegistry.RegisterForNavigation<ContentPage>();
            containerRegistry.RegisterForNavigation<HomePage>();
            containerRegistry.RegisterForNavigation<SyncPage>();
            containerRegistry.RegisterForNavigation<ConnectionConfigurationPage>();
            containerRegistry.RegisterForNavigation<ConnectionListPage>();
            containerRegistry.RegisterForNavigation<CalibratePhxPage>();
            containerRegistry.RegisterForNavigation<SensitivityCheckPage>();
            containerRegistry.RegisterForNavigation<TourSelectionPage>();
            containerRegistry.RegisterForNavigation<ComponentListPage>();
            containerRegistry.RegisterForNavigation<ComponentDetailsPage>();
            containerRegistry.RegisterForNavigation<SearchPage>();
            containerRegistry.RegisterForNavigation<SettingsPage>();
            containerRegistry.RegisterForNavigation<FlagListPage>();
            containerRegistry.RegisterForNavigation<AddEditFlagPage>();
            containerRegistry.RegisterForNavigation<FlagDetailsPage>();
            containerRegistry.RegisterForNavigation<DocumentTagsPage>();
            containerRegistry.RegisterForNavigation<FixTagPage>();
            containerRegistry.RegisterForNavigation<LandmarksPage>();
            containerRegistry.RegisterForNavigation<PlantsPage>();
            containerRegistry.RegisterForNavigation<BasicComponentPage>();

            // The sub-modules are registered before any of the DryIoc-level registrations and
            // before the IFileManager resolve further down.
            containerRegistry.RegisterModule<ServicesModule>();
            containerRegistry.RegisterModule<DataModule>();
            // As a singleton, one aggregator is shared by every resolver, so events published in
            // one place reach subscribers registered anywhere else in the app.
            containerRegistry.Register<IEventAggregator, EventAggregator>(Reuse.Singleton);

            // The view and its view model are both singletons. Every place that resolves them gets
            // the same instances, so any state they hold carries over between pages.
            containerRegistry.Register<TitleBarView>(Reuse.Singleton);
            containerRegistry.Register<TitleBarViewModel>(Reuse.Singleton);
            // RegisterDialog pairs each dialog view with its view model and, with no name given,
            // registers it under the view's type name. A dialog request for "SimpleDialog"
            // therefore builds SimpleDialog bound to a SimpleDialogViewModel.
            containerRegistry.RegisterDialog<SimpleDialog, SimpleDialogViewModel>();
            containerRegistry.RegisterDialog<AnalyzerListDialog, AnalyzerListDialogViewModel>();
            containerRegistry.RegisterDialog<AnalyzerDetailsDialog, AnalyzerDetailsDialogViewModel>();
            containerRegistry.RegisterDialog<SyncProgressDialog, SyncProgressDialogViewModel>();
            containerRegistry.RegisterDialog<EditPrimitivePropertyDialog, EditPrimitivePropertyDialogViewModel>();
            containerRegistry.RegisterDialog<EditLookupPropertyDialog, EditLookupPropertyDialogViewModel>();
            containerRegistry.RegisterDialog<EditTypePropertiesDialog, EditTypePropertiesDialogViewModel>();
            containerRegistry.RegisterDialog<M21MonitorDialog, M21MonitorDialogViewModel>();
            containerRegistry.RegisterDialog<ChoiceDialog, ChoiceDialogViewModel>();
            containerRegistry.RegisterDialog<AttemptDialog, AttemptDialogViewModel>();
            containerRegistry.RegisterDialog<TextEntryDialog, TextEntryDialogViewModel>();
            containerRegistry.RegisterDialog<AddFromScratchDialog, AddFromScratchDialogViewModel>();
            containerRegistry.RegisterDialog<SignatureDialog, SignatureDialogViewModel>();
            containerRegistry.RegisterDialog<SmartFlagPropertyEditDialog, SmartFlagPropertyEditDialogViewModel>();
            containerRegistry.RegisterDialog<TagSequenceDialog, TagSequenceDialogViewModel>();
            containerRegistry.RegisterDialog<LocationDescriptionEditorDialog, LocationDescriptionEditorDialogViewModel>();
            containerRegistry.RegisterDialog<UpdatableDialog, UpdatableDialogViewModel>();
            containerRegistry.RegisterDialog<ConfinedSpaceDialog, ConfinedSpaceDialogViewModel>();
            containerRegistry.RegisterDialog<EvacuateDialog, EvacuateDialogViewModel>();
            containerRegistry.RegisterDialog<AttemptChecklistDialog, AttemptChecklistDialogViewModel>();
            containerRegistry.RegisterDialog<FixTagReconciliationDialog, FixTagReconciliationDialogViewModel>();
            containerRegistry.RegisterDialog<ComponentDetailsDialog, ComponentDetailsDialogViewModel>();
            containerRegistry.RegisterDialog<EditLandmarkDialog, EditLandmarkDialogViewModel>();
            containerRegistry.RegisterDialog<EditProfileDialog, EditProfileDialogViewModel>();
            containerRegistry.RegisterDialog<FilterComponentStatusDialog, FilterComponentStatusDialogViewModel>();
            containerRegistry.RegisterDialog<ImageDialog, ImageDialogViewModel>();
            containerRegistry.RegisterDialog<EnableLocationDialog, EnableLocationDialogViewModel>();
            containerRegistry.RegisterDialog<ManualPpmDialog, ManualPpmDialogViewModel>();
            containerRegistry.RegisterDialog<LeakImageDialog, LeakImageDialogViewModel>();
            containerRegistry.RegisterDialog<EmissionPointDialog, EmissionPointDialogViewModel>();

            // GetContainer exposes the underlying DryIoc container, which is needed for
            // RegisterMany, IfAlreadyRegistered and the typed RegisterInstance used below.
            var container = containerRegistry.GetContainer();
            // The instance is created here, with its parameterless constructor, before any resolve
            // takes place. Every request for FreedomContext returns this same object. It is
            // registered only under FreedomContext, not under any interfaces it may implement.
            container.RegisterInstance(typeof(FreedomContext), new FreedomContext());

            // RegisterMany registers each controller under its implemented service types using one
            // singleton factory. With AppendNewImplementation, a second controller implementing
            // the same interface is added alongside the first instead of replacing it, so
            // resolving a collection of that interface yields both. Registering the same
            // controller type again under that interface is skipped, so a repeated line does not
            // create a duplicate.
            container.RegisterMany<QuickRepairController>(Reuse.Singleton, ifAlreadyRegistered: IfAlreadyRegistered.AppendNewImplementation);
            container.RegisterMany<AttemptController>(Reuse.Singleton, ifAlreadyRegistered: IfAlreadyRegistered.AppendNewImplementation);
            container.RegisterMany<LeakImageController>(Reuse.Singleton, ifAlreadyRegistered: IfAlreadyRegistered.AppendNewImplementation);
            container.RegisterMany<EmissionPointController>(Reuse.Singleton, ifAlreadyRegistered: IfAlreadyRegistered.AppendNewImplementation);

            // This and each of the following groups use the same singleton and append rules as the
            // block above. Moving a controller between groups changes nothing except the order of
            // registration.
            container.RegisterMany<AvoNotTaggedController>(Reuse.Singleton, ifAlreadyRegistered: IfAlreadyRegistered.AppendNewImplementation);

            container.RegisterMany<BadRouteController>(Reuse.Singleton, ifAlreadyRegistered: IfAlreadyRegistered.AppendNewImplementation);
            container.RegisterMany<DidNotMonitorController>(Reuse.Singleton, ifAlreadyRegistered: IfAlreadyRegistered.AppendNewImplementation);

            container.RegisterMany<FieldEventAvoController>(Reuse.Singleton, ifAlreadyRegistered: IfAlreadyRegistered.AppendNewImplementation);
            container.RegisterMany<MissingTagController>(Reuse.Singleton, ifAlreadyRegistered: IfAlreadyRegistered.AppendNewImplementation);
            container.RegisterMany<OpenEndedLineController>(Reuse.Singleton, ifAlreadyRegistered: IfAlreadyRegistered.AppendNewImplementation);
            container.RegisterMany<OpenEndedLineNotTaggedController>(Reuse.Singleton, ifAlreadyRegistered: IfAlreadyRegistered.AppendNewImplementation);
            container.RegisterMany<SuspectTagController>(Reuse.Singleton, ifAlreadyRegistered: IfAlreadyRegistered.AppendNewImplementation);
            container.RegisterMany<UnknownComponentController>(Reuse.Singleton, ifAlreadyRegistered: IfAlreadyRegistered.AppendNewImplementation);

            container.RegisterMany<ConfinedSpaceController>(Reuse.Singleton, ifAlreadyRegistered: IfAlreadyRegistered.AppendNewImplementation);
            container.RegisterMany<SetInspectionLocationController>(Reuse.Singleton, ifAlreadyRegistered: IfAlreadyRegistered.AppendNewImplementation);
            container.RegisterMany<TechAndProfileCheckController>(Reuse.Singleton, ifAlreadyRegistered: IfAlreadyRegistered.AppendNewImplementation);
            container.RegisterMany<DtmQuestionController>(Reuse.Singleton, ifAlreadyRegistered: IfAlreadyRegistered.AppendNewImplementation);
            container.RegisterMany<OgiCameraAndSensitivityCheckController>(Reuse.Singleton, ifAlreadyRegistered: IfAlreadyRegistered.AppendNewImplementation);
            container.RegisterMany<NDEandCVSBackgroundController>(Reuse.Singleton, ifAlreadyRegistered: IfAlreadyRegistered.AppendNewImplementation);
            container.RegisterMany<LunitSafetyNoticeController>(Reuse.Singleton, ifAlreadyRegistered: IfAlreadyRegistered.AppendNewImplementation);
            // The types named as tasks go through the same RegisterMany path as the controllers.
            // They become singletons and are appended under whatever service types they implement.
            container.RegisterMany<SafetyMomentTask>(Reuse.Singleton, ifAlreadyRegistered: IfAlreadyRegistered.AppendNewImplementation);
            container.RegisterMany<WeatherStressTask>(Reuse.Singleton, ifAlreadyRegistered: IfAlreadyRegistered.AppendNewImplementation);
            container.RegisterMany<IntervalController>(Reuse.Singleton, ifAlreadyRegistered: IfAlreadyRegistered.AppendNewImplementation);
            container.RegisterMany<BackgroundManagementController>(Reuse.Singleton, ifAlreadyRegistered: IfAlreadyRegistered.AppendNewImplementation);
            container.RegisterMany<TrackingController>(Reuse.Singleton, ifAlreadyRegistered: IfAlreadyRegistered.AppendNewImplementation);

            // These two are registered with the same singleton and append options as the
            // controllers above.
            container.RegisterMany<AlarmCodesAndRallyPoints>(Reuse.Singleton, ifAlreadyRegistered: IfAlreadyRegistered.AppendNewImplementation);
            container.RegisterMany<IncidentResponse>(Reuse.Singleton, ifAlreadyRegistered: IfAlreadyRegistered.AppendNewImplementation);

            container.RegisterMany<AttemptChecklistController>(Reuse.Singleton, ifAlreadyRegistered: IfAlreadyRegistered.AppendNewImplementation);

            // Resolving during registration needs IFileManager to be registered before this line.
            // DryIoc's Resolve throws by default when a service cannot be resolved, which would
            // stop module setup here.
            var fileManager = container.Resolve<IFileManager>();
            // The marker file only has to exist; its contents are never read here. Its path is
            // DataDirectory combined with "CyvoTro" and "simulate.dat".
            var simDebugFile = System.IO.Path.Combine(fileManager.DataDirectory, "CyvoTro", "simulate.dat");
            // The check runs once, when RegisterTypes runs. Creating or deleting the marker file
            // only changes the choice the next time registration happens.
            if (fileManager.FileExists(simDebugFile))
            {
                // When the marker file exists, TcpDeviceManagerService becomes the single
                // IDeviceManagerService. Everything that depends on IDeviceManagerService receives
                // it without knowing which implementation was chosen.
                container.Register<IDeviceManagerService, TcpDeviceManagerService>(Reuse.Singleton);
            }
            else
            {
                // When the file is absent, the default DeviceManagerService is registered instead.
                // Only one of the two branches runs, so exactly one implementation is registered
                // here.
                container.Register<IDeviceManagerService, DeviceManagerService>(Reuse.Singleton);
            }

            // ResourceService is registered as a singleton, so every resolver shares the same
            // instance.
            container.Register<IResourceService, ResourceService>(Reuse.Singleton);
        }

        /// <summary>
        /// Prism calls this after all modules' RegisterTypes have run. This module does all of its
        /// work at registration time, so it adds nothing here.
        /// </summary>
        public void OnInitialized(IContainerProvider containerProvider)
        {
        }
    }
}
