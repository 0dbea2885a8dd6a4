/*
 * Runs a database sync inside a dialog, either downloading (check out) or uploading (check in) for
 * the technician passed on open. OnDialogOpened picks the direction. The chosen main step is
 * resolved from the container, added to Steps, and given InsertStep so it can add child steps just
 * below itself. When the step's task succeeds, the current connection's checkout state is updated
 * and saved, and IsDone is set either way. DoneCommand serves as both cancel and done: before
 * IsDone it asks to cancel, afterwards it closes with a confirmed flag.
 */
using System.Linq;
using Cyvotro.Common;
using CyvoTro.Freedom.Data;
using CyvoTro.Freedom.Data.Models;
using CyvoTro.Freedom.Extensions;
using CyvoTro.Freedom.NavigationParameters;
using CyvoTro.Freedom.Services.Interfaces;
using CyvoTro.Freedom.ViewModels.Core;
using CyvoTro.Freedom.ViewModels.Sync;
using Prism.Commands;
using Prism.Ioc;
using Prism.Services.Dialogs;
using Xamarin.Forms;

namespace CyvoTro.Freedom.ViewModels.Dialog
{
    internal class SyncProgressDialogViewModel : DialogViewModelBase
    {
        private readonly IContainerExtension _container;
        private readonly IConnectionManager _connectionManager;
        private readonly IDialogService _dialogService;
        private readonly IDatabaseProvider _databaseProvider;
        /// <summary>
        /// Only GetData sets this, and it is cleared when the download finishes; whether it is set
        /// decides if DoneCommand can cancel.
        /// </summary>
        private System.Threading.CancellationTokenSource _cancellationTokenSource;

        public System.Collections.ObjectModel.ObservableCollection<AbstractSyncStepViewModel> Steps { get; } = new System.Collections.ObjectModel.ObservableCollection<AbstractSyncStepViewModel>();
        public SyncProgressDialogViewModel(IContainerExtension container, Cyvotro.Common.Services.ILoggingService loggingService, IConnectionManager connectionManager, IDialogService dialogService, IDatabaseProvider databaseProvider) : base(loggingService)
        {
            _container = container;
            _connectionManager = connectionManager;
            _dialogService = dialogService;
            _databaseProvider = databaseProvider;
            // Executable while a download can be cancelled or once the sync is done; the
            // ObservesProperty calls re-raise CanExecuteChanged when either value changes.
            DoneCommand = new DelegateCommand(ExecuteDoneCancelCommand, () => CancellationTokenSource != null || IsDone)
                .ObservesProperty(() => IsDone).ObservesProperty(() => CancellationTokenSource);
        }

        private bool _isDone;

        public bool IsDone
        {
            get => _isDone;
            set => SetProperty(ref _isDone, value);
        }

        public System.Windows.Input.ICommand DoneCommand { get; }

        public override void OnDialogOpened(IDialogParameters parameters)
        {
            var direction = parameters.GetValue<string>("Direction");
            var tech = parameters.GetValue<ChateauUser>("Tech");
            // Only the exact string "Down" downloads; any other value, including a missing one,
            // takes the upload path.
            if (direction == "Down")
            {
                GetData(tech.Id);
            }
            else
            {
                SendData(tech.Id);
            }
        }

        public void SendData(System.Guid techId)
        {
            using (var tracer = new Cyvotro.Common.Util.Tracer(Log, $"{nameof(SyncProgressDialogViewModel)}.{nameof(SendData)} - {techId}"))
            {
                // The token source here is a local and CancellationTokenSource stays unset, so
                // during an upload DoneCommand becomes executable only when IsDone turns true.
                var cancellationTokenSource = new System.Threading.CancellationTokenSource();
                var token = cancellationTokenSource.Token;

                var step = _container.Resolve<SyncUpMainStepViewModel>();
                Steps.Add(step);

                step.InsertChildAction = InsertStep;
                step.Run(token).ContinueWith(t =>
                {
                    // Check-in counts only when the step task ran to completion and returned true;
                    // the database is then marked as no longer checked out and the connection is
                    // saved, with a save failure only logged.
                    if (t.Exception == null && !t.IsFaulted && !t.IsCanceled && t.Result)
                    {
                        _connectionManager.CurrentConnectionSetting.SelectedDatabase.CheckedOut = false;
                        _connectionManager.CurrentConnectionSetting.SelectedDatabase.CheckedOutId = default;
                        try
                        {
                            _databaseProvider.GetConnectionDatabase().Connections.InsertOrUpdate(_connectionManager.CurrentConnectionSetting);
                        }
                        catch (System.Exception ex)
                        {
                            Log.Error("Error saving current connection after check in.", ex);
                        }

                        // Not awaited, so IsDone below may be set before the patch work ends.
                        ApplyMasterDatabasePatch();
                    }

                    IsDone = true;
                });
            }
        }

        /// <summary>
        /// Tries to add index constraints to the stored connections; if that fails it removes
        /// duplicates, reloads connections and tries once more, showing a message only when the
        /// second attempt also fails.
        /// </summary>
        private async void ApplyMasterDatabasePatch()
        {
            var success = await _databaseProvider.GetConnectionDatabase().Connections.AddIndexConstraintsAsync();
            if (!success)
            {
                await _databaseProvider.GetConnectionDatabase().Connections.CleanUpDuplicates();
                await _connectionManager.ReloadConnections();
                success = await _databaseProvider.GetConnectionDatabase().Connections.AddIndexConstraintsAsync();
                if (!success)
                {
                    await _dialogService.ShowOkAsync("Error applying patch", "Don't worry. Your data is safe but we ran into issue applying a patch. Please check in so we can attempt to apply the patch again. You can check out immediately after if you want. Thank you for your patience while we work to exterminate a particularly pesky bug.");
                }
            }

        }

        public void GetData(System.Guid techId)
        {
            using (var tracer = new Cyvotro.Common.Util.Tracer(Log, $"{nameof(SyncProgressDialogViewModel)}.{nameof(GetData)} - {techId}"))
            {
                CancellationTokenSource = new System.Threading.CancellationTokenSource();
                var token = CancellationTokenSource.Token;

                var dbSync = _container.Resolve<SyncDownMainStepViewModel>();
                Steps.Add(dbSync);

                dbSync.InsertChildAction = InsertStep;

                // Every result must be true; with the single download task added, that is the main
                // step's own result.
                var tasks = new TaskCollection<bool>();

                tasks.Add(dbSync.Run(token));

                tasks.WhenAll().ContinueWith(t =>
                {
                    if (t.Exception == null && !t.IsFaulted && !t.IsCanceled)
                    {
                        if (t.Result.All(r => r))
                        {
                            // Records the checkout (flag, today's date and the mobile database id
                            // reported by the download step), then saves the connection; a save
                            // failure is only logged.
                            _connectionManager.CurrentConnectionSetting.SelectedDatabase.CheckedOut = true;
                            _connectionManager.CurrentConnectionSetting.SelectedDatabase.CheckOutDate = System.DateTime.Today;
                            _connectionManager.CurrentConnectionSetting.SelectedDatabase.CheckedOutId = dbSync.MobileDatabaseStatus.MobileDatabaseDetailsId;
                            try
                            {
                                _databaseProvider.GetConnectionDatabase().Connections.InsertOrUpdate(_connectionManager.CurrentConnectionSetting);
                            }
                            catch (System.Exception ex)
                            {
                                Log.Error("Error saving current connection after check out.", ex);
                            }
                        }
                    }

                    IsDone = true;
                    // Clearing the source ends the cancel path; DoneCommand stays executable
                    // through IsDone.
                    CancellationTokenSource = null;
                });
            }
        }

        private void InsertStep(AbstractSyncStepViewModel parent, AbstractSyncStepViewModel child)
        {
            // Steps feeds the UI, so the insert is posted to the main thread.
            Device.BeginInvokeOnMainThread(() =>
            {
                var idx = Steps.IndexOf(parent);
                // The child goes right after its parent; if the parent is not in Steps, IndexOf
                // gives -1 and the child lands at index 0.
                Steps.Insert(idx + 1, child);
                RaisePropertyChanged(nameof(Steps));
            });
        }

        private System.Threading.CancellationTokenSource CancellationTokenSource
        {
            get => _cancellationTokenSource;
            set => SetProperty(ref _cancellationTokenSource, value);
        }


        private void ExecuteDoneCancelCommand()
        {
            if (IsDone)
            {
                var parameters = new DialogParameters();
                // "confirmed" is true only if no step reports IsError; for example, three steps
                // with one failed give false.
                parameters.Add("confirmed", Steps.All(s => !s.IsError));
                Close(parameters);
            }
            else 
            {
                _dialogService.ShowYesNo("Confirm Cancel", "Are you sure you want to cancel the sync?",
                    result =>
                    {
                        // Only Yes acts: it cancels a running download and closes with confirmed
                        // false. During an upload there is no source, so the cancel call is
                        // skipped. Any other answer leaves the dialog open.
                        switch (result)
                        {
                            case DialogResult.Yes:
                                CancellationTokenSource?.Cancel();
                                var parameters = new DialogParameters();
                                parameters.Add("confirmed", false);
                                Close(parameters);
                                break;
                        }
                    });
            }
        }
    }
}
