/*
 * Makes the user pick an emission point for the component's tag after an M21 inspection that is
 * not a quick repair and not marked as a non-leak, asks for confirmation, and saves the chosen
 * point's Id on the inspection in the mobile database.
 */
using Cyvotro.Common.Services;
using CyvoTro.Freedom.Data;
using CyvoTro.Freedom.Extensions;
using CyvoTro.Freedom.NavigationParameters;
using CyvoTro.Freedom.Resources;
using Prism.Services.Dialogs;
using System.Threading.Tasks;

namespace CyvoTro.Freedom.Controllers.PostInspection
{
    public class EmissionPointController : IPostInspectionController
    {
        private readonly ILoggingService _loggingService;
        private readonly IDialogService _dialogService;
        private readonly IDatabaseProvider _databaseProvider;

        public EmissionPointController(ILoggingService loggingService, IDialogService dialogService, IDatabaseProvider databaseProvider)
        {
            _loggingService = loggingService;
            _dialogService = dialogService;
            _databaseProvider = databaseProvider;
        }

        public string Name => nameof(EmissionPointController);
        public decimal Priority => 30;

        public async Task<PostInspectionState> HandleInspection(PostInspectionState state)
        {
            try
            {
                // Only an explicit IsLeak of false skips the dialog; a null IsLeak still leads to
                // it.
                if (state.M21Inspection == null || (state.M21Inspection.IsLeak != null && !state.M21Inspection.IsLeak.Value) || state.IsQuickRepair)
                {
                    return state;
                }
                var package = new EmissionPointDialogPackage();
                package.Tag = state.Component.Tag;
                var result = DialogResult.No;

                Data.Models.EmissionPoint selectedEmissionPoint;

                // Repeats until the confirmation is answered Yes, so every No shows the emission
                // point dialog again.
                do
                {
                    var dialogResult = await _dialogService.ShowDialogAsync("EmissionPointDialog", package);
                    selectedEmissionPoint = (dialogResult.Parameters as EmissionPointDialogPackage).SelectedEmissionPoint;
                    result = await _dialogService.ShowYesNoAsync(AppResources.Confirm, string.Format(AppResources.YouChoseIsThisCorrect,selectedEmissionPoint.Description));
                }
                while (result != DialogResult.Yes);

             
                // Set on the shared inspection object, so later controllers see it, then saved
                // through InsertOrUpdateAsync.
                state.M21Inspection.EmissionPoint = selectedEmissionPoint.Id;

                await _databaseProvider.GetMobileDatabase().Inspections.InsertOrUpdateAsync(state.M21Inspection);
                return state;
            }
            catch (System.Exception ex)
            {
                // Logged and swallowed; the state goes on to the next controller.
                _loggingService.Error($"Problem running PostInspectionController {nameof(EmissionPointController)}: {ex.Message}", ex);
            }
            return state;
        }
    }
}
