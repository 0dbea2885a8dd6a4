/*
 * Runs interval tasks on timers: tasks with the same positive Interval form one group with one
 * System.Threading.Timer, and each tick runs a single task of that group, rotating by Priority.
 * Only one group runs at a time; _callbackInProgress and _canExecute, read under _sync, decide
 * whether a tick runs now or is queued. Queued groups drain one by one when a run ends or an
 * inspection flow completes. Timers are rebuilt on construction, after sync-down and on selecting
 * a database with a path, and disposed when the path is cleared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Cyvotro.Common.Services;
using Prism.Events;
using CyvoTro.Freedom.Data.Models;
using CyvoTro.Freedom.Services.Events;
using CyvoTro.Freedom.Services.Interfaces;
using Xamarin.Forms;

namespace CyvoTro.Freedom.Controllers.Interval
{
    class IntervalController : IInstantiateOnStart
    {
        readonly ILoggingService _loggingService;
        private readonly IEnumerable<IIntervalTask> _intervalTasks;
        private readonly IEventAggregator _eventAggregator;
        private bool _callbackInProgress;
        private List<Timer> _timers = new List<Timer>();

        /// <summary>
        /// Keyed by grouping reference; groupings built by a later SetUpTimers call have no entry,
        /// so their rotation restarts at the lowest Priority.
        /// </summary>
        Dictionary<IGrouping<int, IIntervalTask>, IIntervalTask> _lastIntervalTasks =
            new Dictionary<IGrouping<int, IIntervalTask>, IIntervalTask>();

        /// <summary>
        /// Groups whose tick came while a run was active or an inspection flow was open; each group
        /// is held at most once.
        /// </summary>
        readonly Queue<object> _queuedGroups = new Queue<object>();
        private readonly object _sync = new object();
        /// <summary>
        /// False between InspectionFlowStarted and InspectionFlowComplete, so ticks during an
        /// inspection are queued.
        /// </summary>
        private bool _canExecute = true;

        
        public IntervalController(ILoggingService loggingService, IEnumerable<IIntervalTask> intervalTasks, IEventAggregator eventAggregator)
        {
            _loggingService = loggingService;
            _intervalTasks = intervalTasks;
            _eventAggregator = eventAggregator;

            // The true argument keeps the handler strongly referenced; without a non-blank
            // database path, all timers are disposed so no task runs.
            _eventAggregator.GetEvent<DatabaseContextChangedEvent>().Subscribe(connection =>
            {
                if (!string.IsNullOrWhiteSpace(connection?.SelectedDatabase?.Path))
                {
                    SetUpTimers();
                }
                else
                {
                    if (_timers.Any())
                    {
                        foreach (var timer in _timers)
                        {
                            timer.Dispose();
                        }
                        _timers.Clear();
                    }
                }
            }, true);
            _eventAggregator.GetEvent<Events.SyncDownCompleteEvent>().Subscribe(SetUpTimers);

            _eventAggregator.GetEvent<Events.InspectionFlowStarted>().Subscribe(() =>
            {
                _canExecute = false;
            });
            _eventAggregator.GetEvent<Events.InspectionFlowComplete>().Subscribe(() =>
            {
                object group = null;
                lock (_sync)
                {
                    _canExecute = true;
                    // Starts at most one queued group, and only when no run is active; that run
                    // picks up the rest as it finishes.
                    if (!_callbackInProgress && _queuedGroups.TryDequeue(out group))
                    {
                        _callbackInProgress = true;
                    }
                }
                if (group != null)
                {
                    Device.BeginInvokeOnMainThread(async () => { await RunPluginGroup(group); });
                }
            });


            SetUpTimers();
        }

        public void SetUpTimers()
        {
            lock (_sync)
            {
                // Queued groups belong to the timers being disposed, so they are dropped.
                _queuedGroups.Clear();
            }
            if (_timers.Any())
            {
                foreach (var timer in _timers)
                {
                    timer.Dispose();
                }
                _timers.Clear();
            }
            
            var groupedIntervalTasks =
                _intervalTasks.Where(p => p.Interval > 0).GroupBy(p => p.Interval);
            foreach (var group in groupedIntervalTasks)
            {
                // Due time and period are the key in minutes: a group with key 15 ticks at 15, 30,
                // 45 minutes and so on, on a thread-pool thread.
                var timer = new Timer(TimerCallback, group, TimeSpan.FromMinutes(group.Key),
                    TimeSpan.FromMinutes(group.Key));
                _timers.Add(timer);
            }
        }

        private void TimerCallback(object g)
        {
            lock (_sync)
            {
                if (_canExecute && !_callbackInProgress)
                {
                    // Set inside the lock, so a tick arriving before the main thread runs the
                    // group queues instead of starting a second run.
                    _callbackInProgress = true;
                    Device.BeginInvokeOnMainThread(async () => { await RunPluginGroup(g); });
                }
                else
                {
                    if (!_queuedGroups.Contains(g))
                    {
                        _queuedGroups.Enqueue(g);
                    }
                }
            }
        }

        private async Task RunPluginGroup(object g)
        {
            try
            {
                _callbackInProgress = true;
                if (!(g is IGrouping<int, IIntervalTask> group))
                {
                    return;
                }

                // With A, B, C at priorities 1, 2, 3, successive ticks run A, B, C, then A again
                // because the last run equals the group's last element.
                var orderedGroup = group.OrderBy(p => p.Priority);
                IIntervalTask pluginToRun = null;

                //if the plugin hasn't been run, run the first one in this group.
                if (!_lastIntervalTasks.ContainsKey(group))
                {
                    pluginToRun = orderedGroup.First();
                    _lastIntervalTasks.Add(group, orderedGroup.First());
                }
                //if its been run, but the last one run was the last one in the group, run the first one
                else if (_lastIntervalTasks[group] == orderedGroup.Last())
                {
                    pluginToRun = orderedGroup.First();
                }
                //otherwise, run the one that comes after the last run in the priority list
                else
                {
                    bool returnNext = false;
                    foreach (var p in orderedGroup)
                    {
                        if (p == _lastIntervalTasks[group])
                        {
                            returnNext = true;
                        }
                        else if (returnNext)
                        {
                            pluginToRun = p;
                            break;
                        }
                    }
                }

                _lastIntervalTasks[group] = pluginToRun;
                await pluginToRun.PerformAction();
            }
            catch (Exception ex)
            {
                _loggingService.Error(ex);
            }
            finally
            {
                lock (_sync)
                {
                    _callbackInProgress = false;
                }
            }

//if there is a queued group, run it next
            object next = null;
            lock (_sync)
            {
                // Rechecked under the lock: after the flag was released, a tick may have started
                // another run or an inspection flow may have begun.
                if (_canExecute && !_callbackInProgress && _queuedGroups.Any())
                {
                    next = _queuedGroups.Dequeue();
                    _callbackInProgress = true;
                }
            }
            if (next != null)
            {
                // Awaited recursively, so queued groups run one after another until the queue is
                // empty or execution is blocked.
                await RunPluginGroup(next);
            }

        }
    }
}
