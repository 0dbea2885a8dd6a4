// Stands in for Android.App.NotificationVisibility (Mono.Android).
namespace Android.App
{
    public enum NotificationVisibility
    {
        Private = 0
    }
}
