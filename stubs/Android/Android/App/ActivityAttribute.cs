// Stands in for Android.App.ActivityAttribute (Mono.Android): the manifest entry of an activity; the device stand-in starts the one marked MainLauncher.
using System;
using Android.Content.PM;

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public ConfigChanges ConfigurationChanges { get; set; }

        public string Icon { get; set; }

        public string Label { get; set; }

        public bool MainLauncher { get; set; }

        public bool NoHistory { get; set; }

        public string Theme { get; set; }
    }
}
