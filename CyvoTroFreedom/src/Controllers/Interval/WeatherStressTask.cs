/*
 * Shows configured heat-stress and wind-chill warnings as an interval task. LoadText caches each
 * warning's enabled flag and text from the weather stress settings group. It runs at construction,
 * after a switch to a database with a path, and after each sync-down. PerformAction then shows
 * whichever cached warnings are enabled and non-blank. The display interval is read from the
 * safety moment settings group, so both interval tasks share one DisplayInterval value.
 */
using System;
using System.Threading.Tasks;
using CyvoTro.Freedom.Data;
using CyvoTro.Freedom.Data.Models;
using CyvoTro.Freedom.Extensions;
using CyvoTro.Freedom.Resources;
using CyvoTro.Freedom.Services.Events;
using Prism.Events;
using Prism.Services.Dialogs;

namespace CyvoTro.Freedom.Controllers.Interval
{
    public class WeatherStressTask : IIntervalTask
    {
        private readonly IDialogService _dialogService;
        private readonly IDatabaseProvider _databaseProvider;
        private string _heatText;
        private bool _heatEnabled;
        private string _chillText;
        private bool _chillEnabled;
        /// <summary>
        /// Both the Enabled switch and every per-warning flag and text are read from this group.
        /// </summary>
        private const string SettingPrimary = "Safety - Weather Stress";
        private const string SettingIntervalPrimary = "Safety - Safety Moment";

        public bool IsEnabled => _databaseProvider.GetMobileDatabase()
            .SimpleSettings.GetSettingValue<bool>(SettingPrimary, "Enabled");

        /// <summary>
        /// Returns -1 when DisplayInterval is blank or not a whole number.
        /// </summary>
        public int Interval
        {
            get
            {
                var setting = _databaseProvider.GetMobileDatabase().SimpleSettings.Get(SettingIntervalPrimary, "DisplayInterval");
                if (!string.IsNullOrWhiteSpace(setting.Value)
                    && Int32.TryParse(setting.Value, out var value))
                {
                    return value;
                }

                return -1;
            }
        }

        public int Priority => 2;

        public WeatherStressTask(IDialogService dialogService, IEventAggregator eventAggregator,
            IDatabaseProvider databaseProvider)
        {
            _dialogService = dialogService;
            _databaseProvider = databaseProvider;
            eventAggregator.GetEvent<DatabaseContextChangedEvent>().Subscribe(connection =>
            {
                if (!String.IsNullOrWhiteSpace(connection?.SelectedDatabase?.Path))
                {
                    LoadText();
                }
            });
            eventAggregator.GetEvent<Events.SyncDownCompleteEvent>().Subscribe(LoadText);

            LoadText();
        }

        private void LoadText()
        {
            // Everything is cleared first so a warning from a previous database or sync cannot
            // outlive a setting that is now missing, false or blank.
            _heatEnabled = false;
            _chillEnabled = false;
            _heatText = null;
            _chillText = null;

            var setting = _databaseProvider.GetMobileDatabase().SimpleSettings.Get(SettingPrimary, "HeatStressEnabled");
            if (!string.IsNullOrWhiteSpace(setting.Value)
                && bool.TryParse(setting.Value, out var value))
            {
                _heatEnabled = value;
            }

            // Text is read only when the flag parsed as true, and blank text leaves the field null
            // even when the warning is enabled.
            if (_heatEnabled)
            {
                setting = _databaseProvider.GetMobileDatabase().SimpleSettings.Get(SettingPrimary, "HeatStressText");
                if (!string.IsNullOrWhiteSpace(setting.Value))
                {
                    _heatText = setting.Value;
                }
            }

            setting = _databaseProvider.GetMobileDatabase().SimpleSettings.Get(SettingPrimary, "WindChillEnabled");
            if (!string.IsNullOrWhiteSpace(setting.Value)
                && bool.TryParse(setting.Value, out var value2))
            {
                _chillEnabled = value2;
            }

            if (_chillEnabled)
            {
                setting = _databaseProvider.GetMobileDatabase().SimpleSettings.Get(SettingPrimary, "WindChillText");
                if (!string.IsNullOrWhiteSpace(setting.Value))
                {
                    _chillText = setting.Value;
                }
            }
        }

        public async Task PerformAction()
        {
            // Heat is shown and awaited before wind chill, so with both enabled the user sees two
            // dialogs in turn; with neither, the method completes without any dialog.
            if (!string.IsNullOrWhiteSpace(_heatText) && _heatEnabled)
            {
                await _dialogService.ShowOkAsync(AppResources.HeatStress, _heatText);
            }

            if (!string.IsNullOrWhiteSpace(_chillText) && _chillEnabled)
            {
                await _dialogService.ShowOkAsync(AppResources.WindChill, _chillText);
            }
        }
    }
}
