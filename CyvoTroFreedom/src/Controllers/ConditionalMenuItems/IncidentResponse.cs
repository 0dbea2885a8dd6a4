/*
 * Adds a menu item that shows the incident response text from the mobile settings in an OK dialog
 * titled with the item's name. The item appears only when the 'Safety - Incident Response' setting
 * is enabled and its text is not blank.
 */
using CyvoTro.Freedom.Controllers.ConditionalMenuItems;
using CyvoTro.Freedom.Data;
using Prism.Services.Dialogs;
using Cyvotro.Common.Services;
using CyvoTro.Freedom.Extensions;
using System.Threading.Tasks;

namespace CyvoTro.Freedom.Controllers.ConditionalMenuItems
{
    class IncidentResponse : IConditionalMenuItem
    {
        private readonly IDialogService _dialogService;
        private readonly ILoggingService _loggingService;
        private readonly IDatabaseProvider _databaseProvider;

        public string Name => Resources.AppResources.IncidentResponse;
        public string Icon => "explosion64w.png";
        public int Priority => 20;
        /// <summary>
        /// Both settings are read each time this is checked; text that is only whitespace hides the
        /// item even when Enabled is true.
        /// </summary>
        public bool IsEnabled => _databaseProvider.GetMobileDatabase().SimpleSettings.GetSettingValue<bool>("Safety - Incident Response", "Enabled") &&
                                 !string.IsNullOrWhiteSpace(_databaseProvider.GetMobileDatabase().SimpleSettings.GetSettingValue<string>("Safety - Incident Response", "Text"));

        public IncidentResponse(
                IDialogService dialogService,
                ILoggingService loggingService,
                IDatabaseProvider databaseProvider)
        {
            _dialogService = dialogService;
            _loggingService = loggingService;
            _databaseProvider = databaseProvider;
        }

        public async Task PerformAction()
        {
            // A null setting is replaced with an empty string before it is logged and shown.
            var text = await _databaseProvider.GetMobileDatabase().SimpleSettings.GetSettingValueAsync<string>("Safety - Incident Response", "Text") ?? string.Empty;
            _loggingService.Info("Showing Incident Response text: " + text);
            await _dialogService.ShowOkAsync(Name, text);
        }
    }
}
