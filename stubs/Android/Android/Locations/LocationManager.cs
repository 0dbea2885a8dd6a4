// Stands in for Android.Locations.LocationManager (Mono.Android): the GPS provider, fed with fixes by the host (Android.Host.AndroidDevice.SetLocation).
using System.Collections.Generic;
using Android.Host;

namespace Android.Locations
{
    public class LocationManager : Java.Lang.Object
    {
        public const string GpsProvider = "gps";

        internal static readonly LocationManager Instance = new LocationManager();

        private readonly List<ILocationListener> _listeners = new List<ILocationListener>();
        private bool _gpsEnabled = true;

        private LocationManager()
        {
        }

        public bool IsProviderEnabled(string provider)
        {
            // Only "gps" can read as enabled here; any other provider name, such as Android's
            // network provider, always reads as disabled.
            return provider == GpsProvider && _gpsEnabled;
        }

        /// <summary>Fixes reach the listener on the main thread, as the host gives them.</summary>
        public void RequestLocationUpdates(string provider, long minTimeMs, float minDistanceM, ILocationListener listener)
        {
            lock (_listeners)
            {
                // minTimeMs and minDistanceM are ignored here, and every fix reaches every
                // listener, unlike Android, which uses those limits to space out updates.
                if (provider == GpsProvider && !_listeners.Contains(listener))
                    _listeners.Add(listener);
            }
        }

        public void RemoveUpdates(ILocationListener listener)
        {
            lock (_listeners)
            {
                _listeners.Remove(listener);
            }
        }

        /// <summary>A GPS fix; nothing is delivered while GPS is off.</summary>
        internal void Deliver(Location location)
        {
            if (!_gpsEnabled)
                return;
            foreach (var listener in Listeners())
                AndroidDevice.RunOnMainThread(() => listener.OnLocationChanged(location));
        }

        internal void SetGpsEnabled(bool enabled)
        {
            if (_gpsEnabled == enabled)
                return;
            _gpsEnabled = enabled;
            foreach (var listener in Listeners())
                AndroidDevice.RunOnMainThread(() =>
                {
                    if (enabled)
                        listener.OnProviderEnabled(GpsProvider);
                    else
                        listener.OnProviderDisabled(GpsProvider);
                });
        }

        private ILocationListener[] Listeners()
        {
            lock (_listeners)
            {
                return _listeners.ToArray();
            }
        }
    }
}
