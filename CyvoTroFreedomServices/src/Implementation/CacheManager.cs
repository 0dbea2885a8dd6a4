/*
 * Refreshes every injected cached repository on a background task, in ascending RefreshOrder. It
 * shows toasts at the start and end and publishes CacheRefreshedEvent through the event aggregator
 * once the pass finishes. A lock-guarded IsRefreshing flag makes a call that finds a refresh
 * already flagged return at once, without toasts or work. A failure in one repository is logged
 * and the loop moves on, so one bad cache does not stop the rest.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using CyvoTro.Freedom.Data.Repositories;
using CyvoTro.Freedom.Services.Events;
using CyvoTro.Freedom.Services.Interfaces;
using Cyvotro.Common.Services;
using Prism.Events;

namespace CyvoTro.Freedom.Services.Implementation
{
    public class CacheManager : ICacheManager
    {
        private readonly IToastService _toastService;
        private readonly ILoggingService _loggingService;
        private readonly IEventAggregator _eventAggregator;
        private readonly IEnumerable<ICachedRepository> _cachedRepositories;
        private bool _isRefreshing;
        private readonly object _refreshLock = new object();

        public CacheManager(IEnumerable<ICachedRepository> cachedRepositories, IToastService toastService, ILoggingService loggingService, IEventAggregator eventAggregator)
        {
            _toastService = toastService;
            _loggingService = loggingService;
            _eventAggregator = eventAggregator;
            // OrderBy is deferred, so the sort runs again each time RefreshCache enumerates. Lower
            // RefreshOrder values refresh first, and ties keep their injected order because
            // OrderBy is stable. For example, orders 2, 0, 1 refresh as 0, 1, 2.
            _cachedRepositories = cachedRepositories.OrderBy(c => c.RefreshOrder);
        }

        public bool Initialized { get; private set; }

        private void RefreshCache()
        {
            Trace.WriteLine("Starting cache refresh.");
            foreach (var repo in _cachedRepositories)
            {
                Trace.WriteLine($"Refreshing cache: {repo.GetType().Name}");
                try
                {
                    repo.RefreshCache();
                }
                catch (Exception e)
                {
                    _loggingService.Error($"There was a problem refreshing cache {repo.GetType().Name}: {e.GetBaseException().Message}", e);
                }
            }
            // Set after the first full pass even if some repositories threw, so it means "a pass
            // ran", not "every cache loaded".
            Initialized = true;
            Trace.WriteLine("Finished cache refresh.");
        }
        public Task RefreshCacheAsync()
        {
            return Task.Run(() =>
            {
                // A second call while a refresh is flagged returns a completed task immediately;
                // it does not wait for the running refresh.
                if (IsRefreshing)
                {
                    return;
                }
                IsRefreshing = true;
                try
                {
                    _toastService.Toast("Started Cache Refresh");
                    RefreshCache();
                    _toastService.Toast("Cache Refresh Complete");
                    // Cleared before publishing, so handlers of CacheRefreshedEvent already see
                    // IsRefreshing as false and may start another refresh.
                    IsRefreshing = false;
                    _eventAggregator.GetEvent<CacheRefreshedEvent>().Publish();
                }
                catch (Exception e)
                {
                    // Without this reset, a failing toast or publish would leave the flag set, and
                    // every later call would return without refreshing.
                    IsRefreshing = false;
                    _loggingService.Error($"There was a problem refreshing caches {e.GetBaseException().Message}", e);
                    _toastService.Toast("Cache Refresh Error");
                }
            });
        }

        /// <summary>
        /// Every read and write of the flag goes through _refreshLock, so the background task and
        /// callers on other threads see a consistent value.
        /// </summary>
        public bool IsRefreshing
        {
            get
            {
                lock (_refreshLock)
                {
                    return _isRefreshing;
                }
            }
            private set
            {
                lock (_refreshLock)
                {
                    _isRefreshing = value;
                }
            }
        }
    }
}
