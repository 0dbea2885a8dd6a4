/*
 * Asks the user to confirm a safety checklist before an attempt starts, and says whether the
 * attempt may go on. It does this only when the "Safety - Simple Maintenance Checklist" setting is
 * enabled. It loads every checklist item from the mobile database and keeps those that match the
 * component's Type, SubType or SubSubType, or that have no component type. It shows the kept items
 * in order in a dialog and returns the dialog's verdict. It returns true without showing anything
 * when the setting is off or no items match.
 */
using CyvoTro.Freedom.Data.Models.Safety;
using CyvoTro.Freedom.Data;
using CyvoTro.Freedom.Data.Models;
using CyvoTro.Freedom.Extensions;
using CyvoTro.Freedom.Resources;
using Cyvotro.Common.Services;
using Prism.Common;
using Prism.Services.Dialogs;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace CyvoTro.Freedom.Controllers.BeforeAttempt
{
    internal class AttemptChecklistController : IBeforeAttemptController
    {
        private readonly IDialogService _dialogService;
        private readonly IDatabaseProvider _databaseProvider;
        private readonly ILoggingService _log;

        public string Name => nameof(AttemptChecklistController);

        /// <summary>
        /// BeforeAttemptHelper sorts controllers by ascending Priority, so 10 runs before any
        /// controller with a larger value.
        /// </summary>
        public decimal Priority => 10m;

        public AttemptChecklistController(IDialogService dialogService,
            IDatabaseProvider databaseProvider,
            ILoggingService log)
        {
            _dialogService = dialogService;
            _databaseProvider = databaseProvider;
            _log = log;
        }

        public async Task<bool> PerformAction(IComponent component, ComponentInspection m21Inspection, AVOInspection avoInspection)
        {
            // A false setting value skips the checklist entirely and lets the attempt proceed.
            var isEnabled = await _databaseProvider.GetMobileDatabase().SimpleSettings.GetSettingValueAsync<bool>("Safety - Simple Maintenance Checklist", "Enabled");
            if (!isEnabled)
            {
                return true;
            }

            var allItems = await _databaseProvider.GetMobileDatabase().SimpleMaintenanceChecklists.GetAllAsync();
            // Filter by component type (items without a component type apply to all)
            var relevantItems = allItems.Where(cli => cli.ComponentTypeId == component.Type
                || cli.ComponentTypeId == component.SubType
                || cli.ComponentTypeId == component.SubSubType
                || cli.ComponentTypeId == null).OrderBy(cli => cli.Order).ToList();

            // An empty filtered list means there is nothing to confirm, so the dialog is skipped
            // and the attempt continues.
            if (relevantItems.Any())
            {
                _log.Info($"Showing attempt checklist for {relevantItems.Count()} items (type = {component.Type}, subtype = {component.SubType}, subsubtype = {component.SubSubType})");
            }
            else
            {
                _log.Info($"No attempt checklist items for type = {component.Type}, subtype = {component.SubType}, subsubtype = {component.SubSubType}, so not showing dialog");
                return true;
            }

            // The dialog reads the items under the key "ChecklistItems" and reports back through a
            // "Result" string parameter.
            var dialogResult = await _dialogService.ShowDialogAsync("AttemptChecklistDialog", new DialogParameters
            {
                { "ChecklistItems", relevantItems.ToList()}
            });

            // Missing parameters, a missing "Result" key or the Cancel text all abort the attempt
            // with no further message.
            if (dialogResult.Parameters == null || !dialogResult.Parameters.TryGetValue("Result", out string processChecklistResult) || string.Equals(processChecklistResult, AppResources.Cancel))
            {
                return false;
            }

            // This is a case-sensitive comparison with "False". Any other result string, including
            // "True", lets the attempt continue.
            if (string.Equals(processChecklistResult, bool.FalseString))
            {
                await _dialogService.ShowOkAsync(AppResources.UnsafeToContinueAAttempt, AppResources.BasedOnTheChecklist);
                return false;
            }

            return true;
        }
    }
}
