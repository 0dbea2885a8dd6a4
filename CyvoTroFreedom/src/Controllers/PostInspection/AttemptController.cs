/*
 * Offers a repair attempt after an inspection that calls for one: a quick repair, a failed AVO
 * inspection, or an M21 reading flagged as a leak. Nothing happens unless the CMM
 * SimpleMaintenanceEnabled setting is true. When the user agrees, the before-attempt controllers
 * run first, then an attempt dialog collects the outcome; the returned pair sets StopProcessing
 * and PerformRetest on the shared state, which PostInspectionHelper uses to halt the chain or
 * request a retest.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Cyvotro.Common.Services;
using Prism.Services.Dialogs;
using CyvoTro.Freedom.Controllers.BeforeAttempt;
using CyvoTro.Freedom.Data;
using CyvoTro.Freedom.Data.Models;
using CyvoTro.Freedom.Extensions;
using CyvoTro.Freedom.NavigationParameters;
using CyvoTro.Freedom.Resources;

namespace CyvoTro.Freedom.Controllers.PostInspection
{
    public class AttemptController : IPostInspectionController
    {
        private readonly IDatabaseProvider _databaseProvider;
        private readonly IDialogService _dialogService;
        private readonly ILoggingService _loggingService;
        private readonly IEnumerable<IBeforeAttemptController> _beforeAttemptControllers;

        public AttemptController(IDatabaseProvider databaseProvider, IDialogService dialogService, ILoggingService loggingService, IEnumerable<IBeforeAttemptController> beforeAttemptControllers)
        {
            _databaseProvider = databaseProvider;
            _dialogService = dialogService;
            _loggingService = loggingService;
            _beforeAttemptControllers = beforeAttemptControllers;
        }

        public string Name => nameof(AttemptController);
        /// <summary>
        /// PostInspectionHelper orders by ascending Priority, so this runs after
        /// QuickRepairController, LeakImageController and EmissionPointController, and
        /// IsQuickRepair is already set when read here.
        /// </summary>
        public decimal Priority => 40;

        public async Task<PostInspectionState> HandleInspection(PostInspectionState state)
        {
            try
            {
                var shouldPopAttempt = state.IsQuickRepair;
                if (!shouldPopAttempt && state.AvoInspection != null && !state.AvoInspection.Pass)
                {
                    shouldPopAttempt = true;
                }
                if (!shouldPopAttempt && state.M21Inspection != null)
                {
                    if (state.M21Inspection.IsLeak != null)
                    {
                        if(state.M21Inspection.IsLeak.Value)
                        {
                            shouldPopAttempt = true;
                        }
                    }
                }
                // Read after the trigger checks but before any dialog, so with the setting off the
                // state passes through unchanged even when an attempt would be offered.
                var simpleMaintenanceEnabled = await _databaseProvider.GetMobileDatabase().SimpleSettings.GetSettingValueAsync<bool>("CMM", "SimpleMaintenanceEnabled");
                if (!simpleMaintenanceEnabled)
                {
                    return state;
                }
                if (shouldPopAttempt)
                {
                    var (shouldStopProcessing, performRetest) = await PerformAttempt(state.Component, state.M21Inspection, state.AvoInspection);
                    // Declining or cancelling gives Fail true, which stops the later controllers;
                    // PostInspectionHelper then reports (false, false).
                    state.StopProcessing = shouldStopProcessing;
                    state.PerformRetest = performRetest;

                }
            }
            catch (System.Exception ex)
            {
                // Logged, and the state is returned as it stands so the remaining controllers
                // still run.
                _loggingService.Error($"Problem running PostInspectionController {nameof(AttemptController)}: {ex.Message}", ex);
            }
            return state;   
        }

        /// <summary>
        /// Fail is true whenever no attempt completes: the user declines, the before-attempt flow
        /// returns false, or the attempt dialog is cancelled. Only a completed dialog gives Fail
        /// false, with Retest taken from the package.
        /// </summary>
        public async Task<(bool Fail, bool Retest)> PerformAttempt(Data.Models.IComponent component, ComponentInspection m21Inspection = null, AVOInspection avoInspection = null)
        {
            var result = await _dialogService.ShowYesNoAsync(AppResources.AttemptRepair,AppResources.WouldYouLikeToAttemptRepair);
            if (result == DialogResult.Yes)
            {
                var eepStep = await BeforeAttemptHelper.StartBeforeAttemptFlow(_loggingService, _beforeAttemptControllers, component,m21Inspection, avoInspection);
                if (!eepStep)
                {
                    return (true, false);
                }

                var package = new AttemptDialogPackage();
                package.IsAvo = avoInspection != null;
                package.ComponentId = component.ComponentId;

                // The package goes out and comes back under AttemptDialogPackage.Key; the returned
                // one carries Cancel and PerformRetest.
                var dialogResult = await _dialogService.ShowDialogAsync("AttemptDialog", new DialogParameters
                { { AttemptDialogPackage.Key, package } });

                package = dialogResult.Parameters.GetValue<AttemptDialogPackage>(AttemptDialogPackage.Key);
                if (package.Cancel)
                {
                    return (true, false);
                }
                return (false, package.PerformRetest);
            }
            return (true, false);
        }
    }
}
