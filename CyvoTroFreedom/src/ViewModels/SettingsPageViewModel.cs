/*
 * Edits one stored setting, "ResponseFactor". The constructor reads it from the mobile database's
 * settings table into a bindable double, which stays at 1 when no row is found. The save command
 * writes it back as text and then navigates back. A separate method clears popups and returns to
 * the home page on the main thread.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using CyvoTro.Freedom.Data;
using CyvoTro.Freedom.Data.Models;
using Cyvotro.Common.Services;
using Prism.Commands;
using Prism.Navigation;
using Xamarin.Essentials;

namespace CyvoTro.Freedom.ViewModels
{
    public class SettingsPageViewModel : Core.ViewModelBase
    {
        private readonly IDatabaseProvider _databaseProvider;

        public ICommand SaveCommand { get; protected set; }

        public double ResponseFactor { get; set; } = 1;

        public SettingsPageViewModel(INavigationService navigationService,
            ILoggingService loggingService,
            IDatabaseProvider databaseProvider) : base(navigationService, loggingService)
        {
            _databaseProvider = databaseProvider;

            SaveCommand = new DelegateCommand(async () =>
            {
                await SaveSettings();
                // Runs only after the write has finished, so the value is stored before the page
                // is left.
                await NavigateBack(null);
            });

            var responseFactor = _databaseProvider.GetMobileDatabase().FreedomSettings.Get("ResponseFactor");

            if (responseFactor != null)
            {
                // The value was saved as text by SaveSettings, so it is parsed back into a double
                // here.
                ResponseFactor = Convert.ToDouble(responseFactor.Value);
            }
        }

        private Task SaveSettings()
        {
            return _databaseProvider.GetMobileDatabase().FreedomSettings.SetAsync("ResponseFactor", ResponseFactor.ToString());
        }

        public void MainPageNavigate()
        {
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                await NavigationService.ClearPopupStackAsync();
                await Navigate("HomePage");
            });
        }
    }
}
