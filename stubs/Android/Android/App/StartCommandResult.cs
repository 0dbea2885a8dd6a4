// Stands in for Android.App.StartCommandResult (Mono.Android).
namespace Android.App
{
    public enum StartCommandResult
    {
        Sticky = 1
    }
}
