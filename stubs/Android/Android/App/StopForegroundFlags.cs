// Stands in for Android.App.StopForegroundFlags (Mono.Android).
using System;

namespace Android.App
{
    [Flags]
    public enum StopForegroundFlags
    {
        Detach = 2,
        Remove = 1
    }
}
