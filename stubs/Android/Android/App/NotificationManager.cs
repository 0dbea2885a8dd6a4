// Stands in for Android.App.NotificationManager (Mono.Android): keeps the channels the app creates.
using System.Collections.Generic;

namespace Android.App
{
    public class NotificationManager : Java.Lang.Object
    {
        internal static readonly NotificationManager Instance = new NotificationManager();

        private readonly Dictionary<string, NotificationChannel> _channels = new Dictionary<string, NotificationChannel>();

        private NotificationManager()
        {
        }

        /// <summary>Creating a channel whose id exists already changes nothing.</summary>
        public void CreateNotificationChannel(NotificationChannel channel)
        {
            lock (_channels)
            {
                _channels.TryAdd(channel.Id, channel);
            }
        }

        internal bool HasChannel(string id)
        {
            lock (_channels)
            {
                return id != null && _channels.ContainsKey(id);
            }
        }
    }
}
