// Stands in for the Bluetooth analyzer manager: there is no Bluetooth here, so a search finds none.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Cyvotro.Common.Services;

namespace Cyvotro.Common.Devices
{
    /// <summary>
    /// Searches for analyzers and keeps the connected ones.
    /// </summary>
    public class DeviceManagerService : IDeviceManagerService
    {
        private readonly object _lock = new object();
        private readonly Dictionary<string, PhxDeviceService> _known = new Dictionary<string, PhxDeviceService>();
        private readonly List<IDeviceService> _connected = new List<IDeviceService>();
        /// <summary>
        /// How long a search lasts, as a radio scan does: callers set their busy state only after
        /// FindDevices returns, so the search must not complete before that.
        /// </summary>
        private static readonly TimeSpan ScanTime = TimeSpan.FromSeconds(1);
        private int _search;
        private bool _isSearching;

        public event Action<IDeviceService> DeviceConnected;
        public event Action<IDeviceService> DeviceDisconnected;
        public event Action<DevicesFoundEventArgs> DevicesFound;
        public event EventHandler DevicesFoundComplete;

        /// <summary>
        /// A copy, so callers may disconnect devices while they go through it.
        /// </summary>
        public IList<IDeviceService> ConnectedDevices
        {
            get
            {
                lock (_lock)
                {
                    return _connected.ToList();
                }
            }
        }

        public bool IsSearching => _isSearching;

        public void FindDevices()
        {
            int search;
            lock (_lock)
            {
                search = ++_search;
                _isSearching = true;
            }
            // A scan's results and its end reach the thread that started it (the app's main
            // thread), as Android delivers Bluetooth discovery broadcasts on the main thread.
            var caller = SynchronizationContext.Current;
            void Report(Action report)
            {
                if (caller == null)
                {
                    report();
                }
                else
                {
                    caller.Post(_ => report(), null);
                }
            }
            Task.Run(async () =>
            {
                var found = Search().Select(Track).ToList();
                Report(() =>
                {
                    lock (_lock)
                    {
                        if (search != _search)
                        {
                            return;
                        }
                    }
                    if (found.Count > 0)
                    {
                        DevicesFound?.Invoke(new DevicesFoundEventArgs(found));
                    }
                });
                await Task.Delay(ScanTime).ConfigureAwait(false);
                Report(() => EndSearch(search));
            });
        }

        /// <summary>
        /// Ends a running search; its DevicesFoundComplete is raised now.
        /// </summary>
        public void StopFindingDevices()
        {
            int search;
            lock (_lock)
            {
                search = _search;
            }
            EndSearch(search);
        }

        /// <summary>
        /// The analyzers in reach. No Bluetooth here: none.
        /// </summary>
        protected virtual IEnumerable<PhxDeviceService> Search()
        {
            return Enumerable.Empty<PhxDeviceService>();
        }

        private void EndSearch(int search)
        {
            lock (_lock)
            {
                if (!_isSearching || search != _search)
                {
                    return;
                }
                _isSearching = false;
                _search++;
            }
            DevicesFoundComplete?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Keeps one service per serial number and follows its connection.
        /// </summary>
        private IDeviceService Track(PhxDeviceService device)
        {
            lock (_lock)
            {
                if (_known.TryGetValue(device.SerialNumber, out var known))
                {
                    return known;
                }
                _known[device.SerialNumber] = device;
            }
            device.Connected += args =>
            {
                lock (_lock)
                {
                    _connected.Add(device);
                }
                DeviceConnected?.Invoke(device);
            };
            device.Disconnected += args =>
            {
                lock (_lock)
                {
                    _connected.Remove(device);
                }
                DeviceDisconnected?.Invoke(device);
            };
            return device;
        }
    }
}
