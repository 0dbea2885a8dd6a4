// Stands in for Android.Hardware.SensorType (Mono.Android).
namespace Android.Hardware
{
    public enum SensorType
    {
        Accelerometer = 1,
        MagneticField = 2
    }
}
