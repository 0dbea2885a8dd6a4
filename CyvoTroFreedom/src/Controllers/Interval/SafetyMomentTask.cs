/*
 * Shows a rotating set of safety awareness messages as an interval task and lets a tech report a
 * safety issue, either from that message dialog or from a component menu. Moments and the
 * reporting switch are cached in fields. They load at construction and reload when the selected
 * database changes to one with a path or a sync-down finishes. Each PerformAction call advances a
 * cursor through the cached list and shows one message. ReportSafetyIssue prompts for free text
 * and stores it with the tech and last known location.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyvotro.Common.Services;
using CyvoTro.Freedom.Data;
using CyvoTro.Freedom.Data.Models;
using CyvoTro.Freedom.Data.Models.Safety;
using CyvoTro.Freedom.Extensions;
using CyvoTro.Freedom.NavigationParameters;
using CyvoTro.Freedom.Resources;
using CyvoTro.Freedom.Services.Events;
using CyvoTro.Freedom.Services.Interfaces;
using Prism.Events;
using Prism.Services.Dialogs;

namespace CyvoTro.Freedom.Controllers.Interval
{
    public class SafetyMomentTask : IComponentMenuItemController, IIntervalTask
    {
        private readonly ILoggingService _loggingService;
        private readonly IDialogService _dialogService;
        private readonly FreedomContext _freedomContext;
        private readonly IDatabaseProvider _databaseProvider;
        private readonly ILocationService _locationService;

        /// <summary>
        /// Index of the last moment shown; -1 means none yet, so the next call starts at index 0.
        /// </summary>
        private int _lastMoment = -1;
        private List<SafetyAwarenessMoment> _moments;
        private bool _allowReportingIssues;
        private object _lock = new object();

        private const string SettingPrimary = "Safety - Safety Moment";

        /// <summary>
        /// Returns the DisplayInterval setting as an integer, or -1 when the value is blank or not
        /// a whole number.
        /// </summary>
        public int Interval
        {
            get
            {
                var setting = _databaseProvider.GetMobileDatabase().SimpleSettings.Get(SettingPrimary, "DisplayInterval");
                if (!string.IsNullOrWhiteSpace(setting.Value)
                    && Int32.TryParse(setting.Value, out var value))
                {
                    return value;
                }

                return -1;
            }
        }

        public string MenuLabel => AppResources.ReportSafetyIssue;

        public bool IsEnabled => _databaseProvider.GetMobileDatabase()
            .SimpleSettings.GetSettingValue<bool>(SettingPrimary, "Enabled");

        public int Priority => 1;

        public SafetyMomentTask(ILoggingService loggingService, IDialogService dialogService,
            ILocationService locationService, IEventAggregator eventAggregator, FreedomContext freedomContext,
            IDatabaseProvider databaseProvider)
        {
            _loggingService = loggingService;
            _dialogService = dialogService;
            _locationService = locationService;
            _freedomContext = freedomContext;
            _databaseProvider = databaseProvider;
            eventAggregator.GetEvent<DatabaseContextChangedEvent>().Subscribe(connection =>
            {
                if (!String.IsNullOrWhiteSpace(connection?.SelectedDatabase?.Path))
                {
                    LoadMoments();
                }
            });
            eventAggregator.GetEvent<Events.SyncDownCompleteEvent>().Subscribe(LoadMoments);

            LoadMoments();
        }

        /// <summary>
        /// Menu entry point, and the component argument is not used. Because it is async void,
        /// nothing can await it to observe an exception, so failures are caught and logged here.
        /// </summary>
        public async void PerformAction(IComponent component)
        {
            try
            {
                await ReportSafetyIssue();
            }
            catch (Exception e)
            {
                _loggingService.Error("Problem reporting safety issue " + e.GetBaseException().Message, e);
            }
        }

        public async Task PerformAction()
        {
            try
            {
                var nextMoment = _lastMoment + 1;
                if (_moments == null || !_moments.Any())
                {
                    return;
                }

                // Wraps the cursor. Example with three moments: calls show indexes 0, 1 and 2,
                // then 3 is out of range and resets to 0.
                if (nextMoment >= _moments.Count())
                {
                    nextMoment = 0;
                }

                var moment = _moments[nextMoment];
                // The cursor is stored before the dialog is awaited, so a failing dialog still
                // counts the moment as shown.
                _lastMoment = nextMoment;
                if (_allowReportingIssues)
                {
                    var result = await _dialogService.ShowPositiveNegativeAsync(AppResources.SafetyMoment, moment.Text,
                        AppResources.Ok, AppResources.ReportIssue);
                    // The negative button carries the ReportIssue label, so choosing it opens the
                    // issue prompt after the moment dialog closes.
                    if(result == DialogResult.Negative)
                    {
                        await ReportSafetyIssue();
                    }
                }
                else
                {
                    await _dialogService.ShowOkAsync(AppResources.SafetyMoment, moment.Text);
                }
            }
            catch (Exception e)
            {
                _loggingService.Error(e);
            }
        }

        private void LoadMoments()
        {
            _moments = _databaseProvider.GetMobileDatabase().SafetyAwarenessMoments.GetAll();
            // Reloading restarts the rotation at the first moment of the new list.
            _lastMoment = -1;

            var setting = _databaseProvider.GetMobileDatabase().SimpleSettings.Get(SettingPrimary, "AllowReportingIssues");
            // A blank or unparsable setting leaves _allowReportingIssues at its previous value
            // rather than resetting it.
            if (!string.IsNullOrWhiteSpace(setting.Value)
                && bool.TryParse(setting.Value, out var value))
            {
                _allowReportingIssues = value;
            }
        }

        private async Task ReportSafetyIssue()
        {
            // An issue is stored against the current tech's id, so without a selected tech the
            // user is told to pick one and nothing is saved.
            if (_freedomContext.CurrentTech == null)
            {
                await _dialogService.ShowOkAsync(AppResources.PleaseSelectTechName, AppResources.YouMustSelectATechBeforeReporting);
                return;
            }
            var response = await _dialogService.ShowDialogAsync("TextEntryDialog", new DialogParameters
            {
                {
                    TextEntryDialogPackage.Key, new TextEntryDialogPackage
                    {
                        Title = AppResources.WhatsTheIssue, Placeholder = string.Format(AppResources.WhatSeemsToBeThe_Problem, _freedomContext.CurrentTech.FirstName)
                    }
                }
            });

            var result = response.Parameters?.GetValue<TextEntryDialogPackage>(TextEntryDialogPackage.Key);

            // A cancelled dialog, missing parameters or empty text all end here with nothing
            // stored.
            if (String.IsNullOrEmpty(result?.Text))
            {
                return;
            }

            LocationInfo location = null;
            if (_locationService.HasLocationFix)
            {
                // Uses the last single reading rather than an average; without a fix the issue is
                // saved with null coordinates.
                location = _locationService.LastLocation;
            }

            var issue = new ReportedSafetyIssue
            {
                Id = Guid.NewGuid(),
                ChateauUserId = _freedomContext.CurrentTech.Id,
                Issue = result.Text,
                Date = DateTime.UtcNow,
                Latitude = location?.Latitude,
                Longitude = location?.Longitude
            };

            await _databaseProvider.GetMobileDatabase().ReportedSafetyIssues.InsertOrUpdateAsync(issue);
        }

    }
}
