// Stands in for Android.Gms.Common.ConnectionResult (Play services): result codes.
namespace Android.Gms.Common
{
    public class ConnectionResult : Java.Lang.Object
    {
        public const int Success = 0;
        public const int ServiceMissing = 1;
    }
}
