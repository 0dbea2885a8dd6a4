// Stands in for Android.Manifest (Mono.Android): the permission names the app asks for.
namespace Android
{
    public static class Manifest
    {
        /// <summary>
        /// Holds only the permissions listed here, unlike Mono.Android's Manifest.Permission, which
        /// declares every platform permission.
        /// </summary>
        public static class Permission
        {
            public const string AccessBackgroundLocation = "android.permission.ACCESS_BACKGROUND_LOCATION";
            public const string AccessCoarseLocation = "android.permission.ACCESS_COARSE_LOCATION";
            public const string AccessFineLocation = "android.permission.ACCESS_FINE_LOCATION";
            public const string BluetoothConnect = "android.permission.BLUETOOTH_CONNECT";
            public const string BluetoothScan = "android.permission.BLUETOOTH_SCAN";
            public const string Camera = "android.permission.CAMERA";
            public const string ReadExternalStorage = "android.permission.READ_EXTERNAL_STORAGE";
            public const string WakeLock = "android.permission.WAKE_LOCK";
            public const string WriteExternalStorage = "android.permission.WRITE_EXTERNAL_STORAGE";
        }
    }
}
