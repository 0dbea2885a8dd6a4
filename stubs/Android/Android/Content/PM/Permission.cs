// Stands in for Android.Content.PM.Permission (Mono.Android): a permission's grant state.
namespace Android.Content.PM
{
    public enum Permission
    {
        Denied = -1,
        Granted = 0
    }
}
