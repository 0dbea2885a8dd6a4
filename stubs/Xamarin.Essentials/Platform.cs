// Stands in for Xamarin.Essentials' Android start-up calls (Platform.Init, OnRequestPermissionsResult): nothing to set up and no permission asked here.
using System;

namespace Xamarin.Essentials
{
    public static class Platform
    {
        /// <param name="application">The Android application.</param>
        public static void Init(object application)
        {
        }

        /// <param name="grantResults">Android's Permission values, one per permission.</param>
        public static void OnRequestPermissionsResult(int requestCode, string[] permissions, Array grantResults)
        {
        }
    }
}
