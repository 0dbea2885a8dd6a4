// Stands in for Android.OS.WakeLockFlags (Mono.Android).
namespace Android.OS
{
    public enum WakeLockFlags
    {
        Partial = 1
    }
}
