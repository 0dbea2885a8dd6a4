// Stands in for Android.App.NotificationChannel (Mono.Android): a channel notifications are posted on (API 26+).
namespace Android.App
{
    public class NotificationChannel : Java.Lang.Object
    {
        public NotificationChannel(string id, string name, NotificationImportance importance)
        {
            Id = id;
            Name = name;
            Importance = importance;
        }

        public string Id { get; }

        public string Name { get; }

        public NotificationImportance Importance { get; }

        public NotificationVisibility LockscreenVisibility { get; set; }
    }
}
