/*
 * Shared base for pages where the user picks a technician and a local database. Picking a database
 * saves it in the connection settings and announces it. It switches the connection when the new
 * database differs from the open one, then reloads the technician list from it. Picking a
 * technician stores it in the shared context, announces it and lets subclasses react through
 * TechnicianChanged. On navigation the lists are filled and the saved database is shown without
 * repeating those side effects.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CyvoTro.Freedom.Data;
using CyvoTro.Freedom.Data.Models;
using CyvoTro.Freedom.Services.Events;
using CyvoTro.Freedom.Services.Interfaces;
using CyvoTro.Freedom.ViewModels.Core;
using Cyvotro.Common.Services;
using Cyvotro.Common.Util;
using Prism.Events;
using Prism.Navigation;
using Prism.Services.Dialogs;

#endregion


namespace CyvoTro.Freedom.ViewModels
{
    internal abstract class TechDatabaseSelectionViewModel : NavCheckViewModel
    {
        private readonly IDatabaseProvider _databaseProvider;
        private readonly FreedomContext _freedomContext;
        private readonly IEventAggregator _eventAggregator;
        private List<ChateauUser> _technicians;
        private ChateauUser _selectedTech;
        private List<LocalDatabase> _databases;
        private LocalDatabase _selectedDatabase;

        public List<ChateauUser> Technicians
        {
            get => _technicians;
            set => SetProperty(ref _technicians, value);
        }

        public ChateauUser SelectedTech
        {
            get => _selectedTech;
            set
            {
                // Null is ignored, so a lookup that finds no matching technician keeps the current
                // one instead of clearing it.
                if (value == null) return;

                SetProperty(ref _selectedTech, value);
                _freedomContext.CurrentTech = value;
                _eventAggregator.GetEvent<TechnicianSelectedEvent>().Publish(value);
                TechnicianChanged();
            }
        }

        public List<LocalDatabase> Databases
        {
            get => _databases;
            set => SetProperty(ref _databases, value);
        }

        public LocalDatabase SelectedDatabase
        {
            get => _selectedDatabase;
            set
            {
                // Reassigning the same instance, or null, does nothing, so no save, event or
                // reconnect happens.
                if (_selectedDatabase == value || value == null) return;

                var opened = _selectedDatabase;
                SetProperty(ref _selectedDatabase, value);
                ConnectionManager.CurrentConnectionSetting.SelectedDatabase = value;
                ConnectionManager.SaveConnectionSetting(ConnectionManager.CurrentConnectionSetting);
                _eventAggregator.GetEvent<DatabaseSelectedEvent>().Publish(value);
                // Another database than the one open is opened (its missing tables added); the same
                // one written back, as during and after a check-out, is left as it is.
                if (opened?.Id != value.Id)
                {
                    // Wait blocks the setter until the connection switch completes, so the
                    // technician list below is read from the newly opened database.
                    ConnectionManager.SetCurrentConnection(ConnectionManager.CurrentConnectionSetting).Wait();
                }
                Technicians = _databaseProvider.GetMobileDatabase().Technicians.GetAll();
                // Keeps the previously chosen technician if the new database has one with the same
                // Id; otherwise the null guard in SelectedTech leaves it unchanged.
                SelectedTech = Technicians.FirstOrDefault(t => t.Id == _freedomContext.CurrentTech?.Id);
                _freedomContext.Reset();
            }
        }

        protected TechDatabaseSelectionViewModel(INavigationService navigationService, ILoggingService loggingService,
            IDialogService dialogService, IDatabaseProvider databaseProvider, FreedomContext freedomContext,
            IConnectionManager connectionManager, IEventAggregator eventAggregator) : base(navigationService, loggingService,
            dialogService, freedomContext, connectionManager)
        {
            _databaseProvider = databaseProvider;
            this._freedomContext = freedomContext;
            _eventAggregator = eventAggregator;
        }


        protected override Task OnNavigatedToAsync(INavigationParameters parameters)
        {
            return Task.Run(async () =>
            {
                Technicians = await _databaseProvider.GetMobileDatabase().Technicians.GetAllAsync();
                SelectedTech = Technicians.FirstOrDefault(t => t.Id == _freedomContext.CurrentTech?.Id);
                // Null when there is no current connection setting; otherwise the databases
                // ordered by name with NaturalComparer.
                Databases = ConnectionManager.CurrentConnectionSetting?.LocalDatabases.OrderBy(d=>d.Name, new NaturalComparer()).ToList();
                // Writes the backing field rather than the property, so restoring the saved choice
                // does not save settings, publish DatabaseSelectedEvent or reconnect. The raise
                // then updates the binding.
                _selectedDatabase = ConnectionManager.CurrentConnectionSetting?.SelectedDatabase;
                RaisePropertyChanged(nameof(SelectedDatabase));
            });
        }

        protected virtual void TechnicianChanged()
        {
            // Override in inheriting classes to perform actions when the technitian changes
        }
    }
}
