// Stands in for Android.App.Notification (Mono.Android): what the status bar shows; the host reads it.
namespace Android.App
{
    public class Notification : Java.Lang.Object
    {
        internal Notification(string channelId, string title, string text, bool ongoing)
        {
            ChannelId = channelId;
            Title = title;
            Text = text;
            Ongoing = ongoing;
        }

        public string ChannelId { get; }

        public string Title { get; }

        public string Text { get; }

        public bool Ongoing { get; }
    }
}
