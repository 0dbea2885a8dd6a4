/*
 * Tracks the device's GPS position and compass heading and raises events when either changes. The
 * constructor calls Init, which registers this object for GPS updates and, if a magnetometer
 * exists, for accelerometer and magnetometer events. OnLocationChanged stores each fix through
 * LastLocation, whose setter also keeps a rolling queue of the last 10 fixes that AverageLocation
 * and HasLocationFix read. Heading comes from OnSensorChanged when both sensors were found,
 * otherwise from the GPS course. BearingTo reports a target's direction relative to that heading,
 * and Dispose removes both listeners.
 */
using Android.Content;
using Android.Hardware;
using Android.Locations;
using Android.Runtime;
using CyvoTro.Freedom.Services.Interfaces;
using Cyvotro.Common.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using CyvoTro.Freedom.Resources;
using AppResourcesAccess = CyvoTro.Freedom.Resources.AppResources;

namespace Freedom.Droid.Services
{
    public class AndroidLocationService : Java.Lang.Object, ILocationService, Android.Locations.ILocationListener, Android.Hardware.ISensorEventListener
    {
        /// <summary>
        /// Used only by GetBearingFromNorthText.
        /// </summary>
        private readonly IBearingService _bearingService;
        private readonly ILoggingService _loggingService;
        private LocationInfo _lastLocation;
        public event EventHandler<LocationInfo> LocationChanged;
        public event EventHandler<double> BearingChanged;
        public event EventHandler<bool> IsEnabledChanged;
        public bool IsEnabled => LocationManager.IsProviderEnabled(LocationManager.GpsProvider);

        public LocationInfo LastLocation
        {
            get => _lastLocation;
            // Each non-null fix is queued, and the oldest is dropped once 10 are held, so the
            // queue never grows past 10. Assigning null clears the last fix but leaves the queue
            // as it is.
            private set
            {
                _lastLocation = value;

                if(value != null)
                {
                    if(_averages.Count == NumLocationsForAverage)
                    {
                        _averages.Dequeue();
                    }
                    _averages.Enqueue(value);
                }
            }
        }

        /// <summary>
        /// The constructor argument is only an initial capacity; the setter of LastLocation
        /// enforces the limit of 10.
        /// </summary>
        private readonly Queue<LocationInfo> _averages = new Queue<LocationInfo>(NumLocationsForAverage);

        public LocationInfo AverageLocation
        {
            get
            {
                // All returns true on an empty queue, so this yields null before any fix arrives,
                // and also when every queued fix has accuracy of 30 or more.
                if(_averages.All(a => a.Accuracy >= MinAccuracyForAverage))
                { 
                    return null;
                }

                // Only fixes with accuracy below 30 are averaged: with accuracies 10, 20 and 40
                // queued, the 40 fix is ignored and the averaged accuracy is 15.
                return new LocationInfo
                {
                    Latitude = _averages.Where(a => a.Accuracy < MinAccuracyForAverage).Average(a => a.Latitude),
                    Longitude = _averages.Where(a => a.Accuracy < MinAccuracyForAverage).Average(a => a.Longitude),
                    Accuracy = _averages.Where(a => a.Accuracy < MinAccuracyForAverage).Average(a => a.Accuracy)
                };
            }
        }

        /// <summary>
        /// Passed as the minimum time between GPS updates in RegisterLocationListener.
        /// </summary>
        public int LocationUpdateInterval { get; } = 1000;//In Milliseconds
        private const int NumLocationsForAverage = 10;
        private const int MinAccuracyForAverage = 30;
        public DateTime LastNotifyTime { get; set; } = DateTime.MinValue;
        private LocationManager _locationManager;
        private double? _lastBearing;
        public double? LastBearing
        {
            get => _lastBearing;
            protected set
            {
                if(Equals(value, _lastBearing)) return;
                _lastBearing = value;
            }
        }

        public DateTime? BearingSetTime { get; set; } = null;
        /// <summary>
        /// A heading counts as current only for 5 seconds after BearingSetTime, which the compass
        /// (OnSensorChanged) or, without one, the GPS course (OnLocationChanged) sets.
        /// </summary>
        public bool HasBearing { 
            get
            {
                if (!BearingSetTime.HasValue) return false;
                return (DateTime.UtcNow - BearingSetTime.Value) < TimeSpan.FromSeconds(5);
            }
        }

        /// <summary>
        /// Sixteen points clockwise from north, each covering 22.5 degrees; GetBearingFromNorthText
        /// indexes them.
        /// </summary>
        public readonly string[] CompassPoints = new string[] { AppResourcesAccess.North, AppResourcesAccess.NorthNortheast,
            AppResourcesAccess.Northeast, AppResourcesAccess.EastNortheast, AppResourcesAccess.East, AppResourcesAccess.EastSoutheast,
            AppResourcesAccess.Southeast, AppResourcesAccess.SouthSoutheast, AppResourcesAccess.South, AppResourcesAccess.SouthSouthwest,
            AppResourcesAccess.Southwest, AppResourcesAccess.WestSouthwest, AppResourcesAccess.West, AppResourcesAccess.WestNorthwest,
            AppResourcesAccess.Northwest, AppResourcesAccess.NorthNorthwest };

        public LocationManager LocationManager
        {
            get
            {
                // Fetched from the application context on first use and cached.
                if (_locationManager == null)
                {
                    _locationManager = global::Android.App.Application.Context.GetSystemService(Context.LocationService) as LocationManager;
                }
                return _locationManager;
            }
        }

        private SensorManager _sensorManager;
        
        public SensorManager SensorManager
        {
            get
            {
                if (_sensorManager == null)
                {
                    _sensorManager = global::Android.App.Application.Context.GetSystemService(Context.SensorService) as SensorManager;
                    var magnetometerSensor = _sensorManager?.GetDefaultSensor(global::Android.Hardware.SensorType.MagneticField);
                    // Without a magnetometer the manager is discarded, so this property returns
                    // null and the compass path is skipped. It is queried again on each access
                    // while null.
                    if (magnetometerSensor == null)
                    {
                        _sensorManager = null;
                    }
                }
                return _sensorManager;
            }
        }
       
        private void RegisterSensorListener()
        {
            // With no usable sensor manager, OnLocationChanged takes the heading from the GPS
            // course instead.
            if (SensorManager == null) return;
            var accelerometerSensor = SensorManager.GetDefaultSensor(global::Android.Hardware.SensorType.Accelerometer);
            var magnetometerSensor = SensorManager.GetDefaultSensor(global::Android.Hardware.SensorType.MagneticField);
            SensorManager.RegisterListener(this, accelerometerSensor, SensorDelay.Normal);
            SensorManager.RegisterListener(this, magnetometerSensor, SensorDelay.Normal);

            // This flag decides whether OnLocationChanged overwrites the heading with the GPS
            // course.
            if (accelerometerSensor != null && magnetometerSensor != null)
            {
                compassSensorRegistered = true;
            }
        }

        /// <summary>
        /// Never assigned, so it stays 0 and GPS updates are limited by LocationUpdateInterval
        /// alone.
        /// </summary>
        public int MinDistance { get; }
        public bool HasLocationFix
        {
            get
            {
                if(LastLocation == null) 
                    return false;
                
                // A fix counts as stale one minute after it was received.
                if((DateTime.UtcNow - LastLocation.LocationRetrievedDateTime).TotalMinutes > 1) 
                    return false;
                
                if(!IsEnabled) 
                    return false;
                
                // Also requires at least one fix with accuracy below 30 in the last 10.
                if(AverageLocation == null) 
                    return false;
                
                return true;
            }
        }

        public AndroidLocationService(IBearingService bearingService, ILoggingService loggingService)
        {
            _bearingService = bearingService;
            _loggingService = loggingService;

            // Listeners are registered during construction, so callbacks can arrive before any
            // caller subscribes to the events.
            Init();
        }

        private void RegisterLocationListener()
        {
            LocationManager.RequestLocationUpdates(LocationManager.GpsProvider, LocationUpdateInterval, MinDistance, this);
        }

        public string GetBearingFromNorthText(double latitude, double longitude)
        {
            if (LastLocation != null)
            {
                var bearingToNorth = _bearingService.BearingTo(LastLocation.Latitude, LastLocation.Longitude, 0, latitude, longitude);

                // Bearings within 11.25 degrees of 0, on either side, count as north.
                if (bearingToNorth < OneThirtySecond || bearingToNorth >= 360 - OneThirtySecond)
                {
                    return "North";
                }
                else
                {
                    // Example: 100 degrees gives (100 − 11.25) / 22.5 = 3.94, truncated to 3, plus
                    // 1 gives 4, which is East. The largest bearing that reaches here, just under
                    // 348.75, gives index 15.
                    var index = (int)((bearingToNorth - OneThirtySecond) / OneSixteenth) + 1;
                    return CompassPoints[index];
                }
            }

            // An empty string is returned when there is no fix yet.
            return string.Empty;
        }

        public void OnLocationChanged(Location location)
        {
            // The timestamp is when the update arrived here, in UTC, and HasLocationFix measures
            // staleness from it.
            LastLocation = new LocationInfo
            {
                Accuracy = location.Accuracy,
                Bearing = location.Bearing,
                Latitude = location.Latitude,
                LocationRetrievedDateTime = DateTime.UtcNow,
                Longitude = location.Longitude,
                Altitude = location.Altitude
            };

            // Without both compass sensors, the GPS course becomes the heading.
            if (!compassSensorRegistered)
            {
                LastBearing = location.Bearing;
                BearingSetTime = DateTime.UtcNow;

                try
                {
                    BearingChanged?.Invoke(this, LastBearing.Value);
                }
                catch (Exception ex)
                {
                    // A throwing subscriber is logged; the handlers stay attached for later updates.
                    _loggingService.Info($"BearingChanged handler failed: {ex}");
                }
            }

            // Raised after the heading is updated, so handlers already see the new LastBearing.
            try
            {
                LocationChanged?.Invoke(this, LastLocation);
            }
            catch (Exception ex)
            {
                _loggingService.Info($"LocationChanged handler failed: {ex}");
            }
        }

        public void OnProviderDisabled(string provider)
        {
            // Only the GPS provider's changes raise IsEnabledChanged; other providers are just
            // logged.
            if (provider == "gps")
            {
                IsEnabledChanged?.Invoke(this, false);
            }
            _loggingService.Info($"Provider [{provider}] has been disabled");
        }

        public void OnProviderEnabled(string provider)
        {
            if (provider == "gps")
            {
                IsEnabledChanged?.Invoke(this, true);
            }
            _loggingService.Info($"Provider [{provider}] has been enabled");
        }

        public void OnStatusChanged(string provider, [GeneratedEnum] Availability status, Android.OS.Bundle extras)
        {
            // When the extras carry a satellites entry, its value is appended to the log line.
            _loggingService.Info($"Provider [{provider}] has new status: [{status}]{(extras != null && extras.ContainsKey("satellites") ? $", # satellites = {extras.Get("satellites")}" : string.Empty)}");
        }

        public double DistanceTo(double latitude, double longitude)
        {
            if (LastLocation != null)
            {
                // Location objects are built only so Android's distance computation can be used;
                // the result is in metres.
                var startLocation = new global::Android.Locations.Location(string.Empty)
                {
                    Latitude = LastLocation.Latitude,
                    Longitude = LastLocation.Longitude
                };

                var endLocation = new global::Android.Locations.Location(string.Empty)
                { 
                    Latitude = latitude, 
                    Longitude = longitude 
                };

                return startLocation.DistanceTo(endLocation);
            }

            // With no fix, 1 is returned instead of a distance.
            return 1;
        }

        public double BearingTo(double latitude, double longitude)
        {
            if (LastLocation != null)
            {
                var startLocation = new global::Android.Locations.Location(string.Empty)
                {
                    Latitude = LastLocation.Latitude,
                    Longitude = LastLocation.Longitude
                };

                var endLocation = new global::Android.Locations.Location(string.Empty)
                {
                    Latitude = latitude,
                    Longitude = longitude
                };

                // Android gives bearings from −180 to 180 degrees; this folds them into 0 to 360.
                var bearingTo = startLocation.BearingTo(endLocation);

                if (bearingTo < 0)
                {
                    bearingTo = 360 + bearingTo;
                }

                // Subtracting the current heading makes the result relative to the device.
                // Example: target 30, heading 90 gives −60, folded to 300. A compass heading of
                // −20 with target 350 gives 370, reduced to 10.
                bearingTo -= (float)(LastBearing ?? 0);
                
                if (bearingTo < 0)
                {
                    bearingTo = 360 + bearingTo;
                }
                else if (bearingTo >= 360)
                {
                    bearingTo -= 360;
                }
                
                return bearingTo;
            }

            // With no fix, 0 is returned.
            return 0;
        }

        public void OnAccuracyChanged(Sensor sensor, [GeneratedEnum] SensorStatus accuracy)
        {
        }

        public void OnSensorChanged(SensorEvent e)
        {
            if (e.Values == null)
            {
                return;
            }

            // Each sensor overwrites only its own reading; the other keeps its latest value.
            if (e.Sensor.Type == SensorType.Accelerometer)
            {
                accelerometerReading = e.Values.ToArray();
            }
            else if (e.Sensor.Type == SensorType.MagneticField)
            {
                magnetometerReading = e.Values.ToArray();
            }

            // Combines the latest accelerometer and magnetometer readings into rotationMatrix in
            // place. Until a sensor has reported, its array holds zeros.
            SensorManager.GetRotationMatrix(rotationMatrix, null, accelerometerReading, magnetometerReading);

            SensorManager.GetOrientation(rotationMatrix, orientationAngles);
            // Index 0 is the azimuth in radians, from −π to π, so the heading ranges from −180 to
            // 180 degrees. BearingTo folds it back into 0 to 360.
            LastBearing = orientationAngles[0] * (180.0 / Math.PI);
            BearingSetTime = DateTime.UtcNow;
            try
            {
                BearingChanged?.Invoke(this, LastBearing.Value);
            }
            catch (Exception ex)
            {
                _loggingService.Info($"BearingChanged handler failed: {ex}");
            }
        }

        public void Init()
        {
            // GPS updates are requested first, then the sensors if a magnetometer exists.
            RegisterLocationListener();
            RegisterSensorListener();
        }

        public void Dispose()
        {
            if (_locationManager != null)
            {
                LocationManager.RemoveUpdates(this);
                _locationManager.Dispose();
            }

            if (_sensorManager != null)
            {
                // Removes this listener from every sensor it was registered for.
                _sensorManager.UnregisterListener(this);
            }
        }

        /// <summary>
        /// Half of one 22.5-degree compass sector, so each point is centred on its direction.
        /// </summary>
        public const double OneThirtySecond = 11.25;
        public const double OneSixteenth = 22.5;
        /// <summary>
        /// Set only when both the accelerometer and the magnetometer were found.
        /// </summary>
        private bool compassSensorRegistered;

        /// <summary>
        /// The latest three-axis readings, replaced by a copy on each sensor event.
        /// </summary>
        private float[] accelerometerReading = new float[3];
        private float[] magnetometerReading = new float[3];

        /// <summary>
        /// Reused buffers: a 3×3 rotation matrix as 9 floats, then azimuth, pitch and roll.
        /// </summary>
        private float[] rotationMatrix = new float[9];
        private float[] orientationAngles = new float[3];
    }
}
