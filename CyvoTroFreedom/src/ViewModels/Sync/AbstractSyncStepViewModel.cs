/*
 * Base for one step of a sync run that a view binds to. It holds the step's display name, status
 * text, run time and state, and raises change notifications for each. A caller invokes Run, which
 * marks the step Running and executes the subclass's DoRun on the thread pool. Once that finishes,
 * Run records the elapsed time and turns a cancelled token into a false result.
 */
#region

using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Prism.Mvvm;
using CyvoTro.Freedom.Resources;

#endregion

namespace CyvoTro.Freedom.ViewModels.Sync
{
    internal abstract class AbstractSyncStepViewModel : BindableBase
    {
        private SyncStepState _state;

        protected AbstractSyncStepViewModel(string name, bool isChild)
        {
            Name = name;
            IsChild = isChild;
            ShowTime = false;
        }

        public string RunTime
        {
            get => _runTime;
            private set => SetProperty(ref _runTime, value);
        }
        public string Name { get; }
        public bool ShowTime { get; }

        public string Status
        {
            get => _status;
            set => SetProperty(ref _status, value);
        }
       
        private string _status = AppResources.NotStarted;
        private string _runTime = "";

        public bool IsStarted => State != SyncStepState.NotStarted;
        public bool IsRunning => State == SyncStepState.Running;
        public bool IsDone => State == SyncStepState.Done;
        public bool IsError => State == SyncStepState.Error;
        public Action<AbstractSyncStepViewModel, AbstractSyncStepViewModel> InsertChildAction { get; set; }

        /// <summary>
        /// Setting State also announces the four derived flags, since they are computed from State
        /// and would otherwise go stale in bindings.
        /// </summary>
        public SyncStepState State
        {
            get => _state;
            set
            {
                SetProperty(ref _state, value);
                RaisePropertyChanged(nameof(IsStarted));
                RaisePropertyChanged(nameof(IsRunning));
                RaisePropertyChanged(nameof(IsDone));
                RaisePropertyChanged(nameof(IsError));
            }
        }

        public bool IsChild { get; }

        /// <summary>
        /// Run sets only Running; moving the step to Done is left to DoRun, as the backup step
        /// does.
        /// </summary>
        public Task<bool> Run(CancellationToken token)
        {
            var stopwatch = Stopwatch.StartNew();
            State = SyncStepState.Running;
            return Task.Run(async () =>
            {
                if (token.IsCancellationRequested)
                {
                    return false;
                }

                return await DoRun(token);
            }, token).ContinueWith((t) =>
            {
                // The continuation runs whether DoRun succeeded, faulted or was cancelled. The
                // token is checked first, so a cancelled run returns false with a cancelled status
                // before t.Result is read.
                stopwatch.Stop();
                RunTime = stopwatch.Elapsed.ToString("g");
                if (token.IsCancellationRequested)
                {
                    Status = "Cancelled by User";
                    return false;
                }

                return t.Result;
            }); 
        }

        protected abstract Task<bool> DoRun(CancellationToken token);
    }
}
