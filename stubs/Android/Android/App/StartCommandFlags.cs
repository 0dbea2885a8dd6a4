// Stands in for Android.App.StartCommandFlags (Mono.Android).
using System;

namespace Android.App
{
    [Flags]
    public enum StartCommandFlags
    {
        Redelivery = 1,
        Retry = 2
    }
}
