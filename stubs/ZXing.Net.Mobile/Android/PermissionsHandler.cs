// Stands in for ZXing.Net.Mobile's Android permission hand-off (ZXing.Net.Mobile.Android.PermissionsHandler): no camera permission is ever asked here.
using System;

namespace ZXing.Net.Mobile.Android
{
    public static class PermissionsHandler
    {
        /// <param name="grantResults">Android's Permission values, one per permission.</param>
        public static void OnRequestPermissionsResult(int requestCode, string[] permissions, Array grantResults)
        {
        }
    }
}
