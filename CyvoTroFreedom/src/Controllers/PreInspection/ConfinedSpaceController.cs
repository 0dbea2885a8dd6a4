/*
 * Runs before an inspection when the Confined Space setting is enabled and the component has a
 * ConfinedSpace property, and makes sure a confined-space permit record exists for the current
 * tech. A static record remembers the last confined space entered. Returning to that same space
 * within 120 minutes of its EndTime just moves EndTime to now and saves the record. Any other case
 * builds a new record, shows ConfinedSpaceDialog to collect permit, fire-watch and time-keeper
 * details, and saves the result. Cancelling the dialog returns false, which stops the
 * pre-inspection flow; every other path returns true, including a logged exception.
 */
using System;
using System.Threading.Tasks;
using Cyvotro.Common.Services;
using CyvoTro.Freedom.Data;
using CyvoTro.Freedom.Data.Models;
using CyvoTro.Freedom.NavigationParameters;
using Prism.Services.Dialogs;

namespace CyvoTro.Freedom.Controllers.PreInspection
{
    internal class ConfinedSpaceController : IPreInspectionController
    {
        private readonly ILoggingService _loggingService;
        private readonly IDialogService _dialogService;
        private readonly FreedomContext _freedomContext;
        private readonly IDatabaseProvider _databaseProvider;
        /// <summary>
        /// Static, so the session is shared by every instance of this controller and lasts from one
        /// inspection to the next; it is cleared when a component outside any confined space is
        /// inspected.
        /// </summary>
        private static ConfinedSpaceRecord _currentRecord;

        public string Name => "ConfinedSpaceController";
        public decimal Priority => 10;

        public bool IsEnabled =>
            _databaseProvider.GetMobileDatabase().SimpleSettings
                .GetSettingValue<bool>("Safety - Confined Space", "Enabled");

        public ConfinedSpaceController(ILoggingService loggingService, IDialogService dialogService, FreedomContext freedomContext, IDatabaseProvider databaseProvider)
        {
            _loggingService = loggingService;
            _dialogService = dialogService;
            _freedomContext = freedomContext;
            _databaseProvider = databaseProvider;
        }

        /// <summary>
        /// Controller runs before inspection page is loaded, but during the flow you can display modals, select permits, etc.
        /// </summary>
        public async Task<bool> PerformAction(IComponent component, ComponentInspection m21Inspection, AVOInspection avoInspection)
        {
            try
            {
                if (!IsEnabled)
                    return true;
                
                if (!component.ComponentProperties.ContainsKey("ConfinedSpace"))
                {
                    _loggingService.Info($"Component {component.ComponentId} is not in a confined space");
                    // Clearing here means the next confined-space component always prompts, even
                    // if it is in the same space as before.
                    _currentRecord = null;
                    return true;
                }
                var prop = component.ComponentProperties["ConfinedSpace"];
                // A value that is not a GUID throws here; the catch below logs it and the method
                // returns true, so the inspection goes ahead without a record.
                var confinedSpaceId = Guid.Parse(prop.Value);

                if (_currentRecord != null && _currentRecord.ConfinedSpaceId == confinedSpaceId)
                {
                    // Example: an EndTime 90 minutes ago gives 90 < 120, so the session is
                    // extended; at 130 minutes a new record and the dialog follow.
                    if ((DateTime.UtcNow - _currentRecord.EndTime).TotalMinutes < 120)
                    {
                        //Update the end time to extend the session!
                        _currentRecord.EndTime = DateTime.UtcNow;
                        await _databaseProvider.GetMobileDatabase().ConfinedSpaces.InsertOrUpdateAsync(_currentRecord);
                        return true;
                    }
                }
                
                var lookup = await _databaseProvider.GetMobileDatabase().ConfinedSpaces.GetAsync(confinedSpaceId);
                _loggingService.Info($"Component {component.ComponentId} is in confined space {lookup.Code}");
                
                //Define a new instance
                _currentRecord = new ConfinedSpaceRecord()
                {
                    Id = Guid.NewGuid(),
                    ConfinedSpaceId = confinedSpaceId,
                    ChateauUserId = _freedomContext.CurrentTech.Id
                };

                var message = new ConfinedSpaceDialogPackage()
                {
                    ConfinedSpace = lookup
                };

                //This modal will edit the values of a _currentRecord
                var result = await _dialogService.ShowDialogAsync("ConfinedSpaceDialog", new DialogParameters()
                {
                    { ConfinedSpaceDialogPackage.Key, message}
                });
                // A dialog closed without handing back the package returns false, so later
                // controllers and the inspection itself do not run.
                if (result.Parameters == null || !result.Parameters.ContainsKey(ConfinedSpaceDialogPackage.Key))
                {
                    return false;
                }

                message = result.Parameters.GetValue<ConfinedSpaceDialogPackage>(ConfinedSpaceDialogPackage.Key);

                _currentRecord.PermitNumber = message.PermitNumber;
                _currentRecord.PermitSignature = message.PermitSignature;
                _currentRecord.FireWatch = message.FireWatch;
                _currentRecord.FireWatchSignature = message.FireWatchSignature;
                _currentRecord.TimeKeeper = message.TimeKeeper;
                _currentRecord.TimeKeeperSignature = message.TimeKeeperSignature;
                // Start and end both begin at now; later inspections in the same space move only
                // EndTime forward.
                _currentRecord.StartTime = DateTime.UtcNow;
                _currentRecord.EndTime = DateTime.UtcNow;

                await _databaseProvider.GetMobileDatabase().ConfinedSpaces.InsertOrUpdateAsync(_currentRecord);
            }
            catch(Exception ex)
            {
                _loggingService.Error(ex);
            }
            // Reached after a save, when the setting is off, or after a logged exception.
            return true;
        }
    }
}
