// Stands in for Android.Hardware.SensorStatus (Mono.Android).
namespace Android.Hardware
{
    public enum SensorStatus
    {
        Unreliable = 0,
        AccuracyLow = 1,
        AccuracyMedium = 2,
        AccuracyHigh = 3
    }
}
