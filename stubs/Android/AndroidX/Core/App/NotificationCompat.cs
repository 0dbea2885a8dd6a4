// Stands in for AndroidX.Core.App.NotificationCompat (AndroidX.Core): builds a notification.
using Android.App;
using Android.Content;

namespace AndroidX.Core.App
{
    public class NotificationCompat : Java.Lang.Object
    {
        public class Builder : Java.Lang.Object
        {
            private readonly string _channelId;
            private string _title;
            private string _text;
            private bool _ongoing;

            public Builder(Context context, string channelId)
            {
                _channelId = channelId;
            }

            public Builder SetContentTitle(string title)
            {
                _title = title;
                return this;
            }

            public Builder SetContentText(string text)
            {
                _text = text;
                return this;
            }

            public Builder SetOngoing(bool ongoing)
            {
                _ongoing = ongoing;
                return this;
            }

            public Notification Build()
            {
                return new Notification(_channelId, _title, _text, _ongoing);
            }
        }
    }
}
