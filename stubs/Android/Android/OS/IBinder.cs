// Stands in for Android.OS.IBinder (Mono.Android): a bound service's interface.
namespace Android.OS
{
    public interface IBinder
    {
    }
}
