// Stands in for Android.Hardware.SensorDelay (Mono.Android).
namespace Android.Hardware
{
    public enum SensorDelay
    {
        Normal = 3
    }
}
