// Stands in for Android.Hardware.SensorManager (Mono.Android): accelerometer and magnetometer, whose readings follow the heading the host gives (Android.Host.AndroidDevice.SetHeading); rotation matrix and orientation computed as Android does.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Host;

namespace Android.Hardware
{
    public class SensorManager : Java.Lang.Object
    {
        internal static readonly SensorManager Instance = new SensorManager();

        private const float StandardGravity = 9.80665f;

        private readonly Sensor _accelerometer = new Sensor(SensorType.Accelerometer);
        private readonly Sensor _magnetometer = new Sensor(SensorType.MagneticField);
        private readonly List<(ISensorEventListener Listener, Sensor Sensor)> _registrations = new List<(ISensorEventListener, Sensor)>();

        private SensorManager()
        {
        }

        public Sensor GetDefaultSensor(SensorType type)
        {
            return type == SensorType.Accelerometer ? _accelerometer : type == SensorType.MagneticField ? _magnetometer : null;
        }

        /// <returns>False for a missing sensor.</returns>
        public bool RegisterListener(ISensorEventListener listener, Sensor sensor, SensorDelay samplingPeriod)
        {
            if (sensor == null)
                return false;
            lock (_registrations)
            {
                if (!_registrations.Contains((listener, sensor)))
                    _registrations.Add((listener, sensor));
            }

            return true;
        }

        /// <summary>Removes every registration of <paramref name="listener"/>.</summary>
        public void UnregisterListener(ISensorEventListener listener)
        {
            lock (_registrations)
            {
                _registrations.RemoveAll(x => x.Listener == listener);
            }
        }

        /// <summary>
        /// Device-to-world rotation matrix <paramref name="r"/> (3x3, row-major) from gravity and the
        /// geomagnetic field in device coordinates. False, leaving <paramref name="r"/> as it was, in free
        /// fall or when the field is too weak or parallel to gravity. <paramref name="i"/> is not filled.
        /// </summary>
        public static bool GetRotationMatrix(float[] r, float[] i, float[] gravity, float[] geomagnetic)
        {
            float ax = gravity[0], ay = gravity[1], az = gravity[2];
            var normSqA = ax * ax + ay * ay + az * az;
            if (normSqA < 0.01f * StandardGravity * StandardGravity)
                return false;
            float ex = geomagnetic[0], ey = geomagnetic[1], ez = geomagnetic[2];
            float hx = ey * az - ez * ay, hy = ez * ax - ex * az, hz = ex * ay - ey * ax;
            var normH = (float)Math.Sqrt(hx * hx + hy * hy + hz * hz);
            if (normH < 0.1f)
                return false;
            hx /= normH;
            hy /= normH;
            hz /= normH;
            var normA = (float)Math.Sqrt(normSqA);
            ax /= normA;
            ay /= normA;
            az /= normA;
            float mx = ay * hz - az * hy, my = az * hx - ax * hz, mz = ax * hy - ay * hx;
            if (r != null)
            {
                r[0] = hx; r[1] = hy; r[2] = hz;
                r[3] = mx; r[4] = my; r[5] = mz;
                r[6] = ax; r[7] = ay; r[8] = az;
            }

            return true;
        }

        /// <summary>Azimuth, pitch and roll in radians from a 3x3 rotation matrix.</summary>
        public static float[] GetOrientation(float[] r, float[] values)
        {
            values[0] = (float)Math.Atan2(r[1], r[4]);
            values[1] = (float)Math.Asin(-r[7]);
            values[2] = (float)Math.Atan2(-r[6], r[8]);
            return values;
        }

        /// <summary>
        /// Readings of a device lying flat with its top towards <paramref name="degrees"/> east of
        /// magnetic north: the magnetometer's, then the accelerometer's.
        /// </summary>
        internal void SetHeading(double degrees)
        {
            var a = degrees * Math.PI / 180;
            var field = new[] { (float)(-20 * Math.Sin(a)), (float)(20 * Math.Cos(a)), -40f };
            Deliver(_magnetometer, field);
            Deliver(_accelerometer, new[] { 0f, 0f, StandardGravity });
        }

        private void Deliver(Sensor sensor, float[] values)
        {
            (ISensorEventListener Listener, Sensor Sensor)[] registrations;
            lock (_registrations)
            {
                registrations = _registrations.Where(x => x.Sensor == sensor).ToArray();
            }

            foreach (var registration in registrations)
                AndroidDevice.RunOnMainThread(() => registration.Listener.OnSensorChanged(new SensorEvent(sensor, (float[])values.Clone())));
        }
    }
}
