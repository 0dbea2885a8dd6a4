/*
 * Adds a menu item that shows the alarm code and rally point text from the mobile settings in an
 * OK dialog titled with the item's name. The item is offered only when its setting is enabled and
 * the stored text is not blank.
 */
using CyvoTro.Freedom.Controllers.ConditionalMenuItems;
using CyvoTro.Freedom.Data;
using Prism.Services.Dialogs;
using Cyvotro.Common.Services;
using CyvoTro.Freedom.Extensions;
using System.Threading.Tasks;

namespace CyvoTro.Freedom.Controllers.ConditionalMenuItems
{
    class AlarmCodesAndRallyPoints : IConditionalMenuItem
    {
        private readonly IDialogService _dialogService;
        private readonly ILoggingService _loggingService;
        private readonly IDatabaseProvider _databaseProvider;

        public string Name => Resources.AppResources.AlarmCodesRallyPoints;
        public string Icon => "alarm64w.png";
        public int Priority => 10;
        /// <summary>
        /// Both settings are read on each access; text that is empty or only whitespace hides the
        /// item even when Enabled is true.
        /// </summary>
        public bool IsEnabled => _databaseProvider.GetMobileDatabase().SimpleSettings.GetSettingValue<bool>("Safety - AlarmCodes/RallyPoints", "Enabled") &&
                                 !string.IsNullOrWhiteSpace(_databaseProvider.GetMobileDatabase().SimpleSettings.GetSettingValue<string>("Safety - AlarmCodes/RallyPoints", "Text"));

        public AlarmCodesAndRallyPoints(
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
            // A null setting becomes an empty string, which is then logged and shown as it is.
            var text = await _databaseProvider.GetMobileDatabase().SimpleSettings.GetSettingValueAsync<string>("Safety - AlarmCodes/RallyPoints", "Text") ?? string.Empty;
            _loggingService.Info("Showing Alarm Code/Rally Point text: " + text);
            // The action completes when ShowOkAsync completes.
            await _dialogService.ShowOkAsync(Name, text);
        }
    }
}
