// Stands in for Android.Hardware.SensorEvent (Mono.Android): one reading of a sensor.
using System.Collections.Generic;

namespace Android.Hardware
{
    public class SensorEvent : Java.Lang.Object
    {
        internal SensorEvent(Sensor sensor, float[] values)
        {
            Sensor = sensor;
            Values = values;
        }

        public Sensor Sensor { get; }

        public IList<float> Values { get; }
    }
}
