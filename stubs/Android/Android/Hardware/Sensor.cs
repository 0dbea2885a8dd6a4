// Stands in for Android.Hardware.Sensor (Mono.Android): one of the device's sensors.
namespace Android.Hardware
{
    public class Sensor : Java.Lang.Object
    {
        internal Sensor(SensorType type)
        {
            Type = type;
        }

        public SensorType Type { get; }
    }
}
