// Stands in for Android.Runtime.ResourceIdManager (Mono.Android): the app's Resource ids are fixed constants here, so there is nothing to update.
namespace Android.Runtime
{
    public static class ResourceIdManager
    {
        public static void UpdateIdValues()
        {
        }
    }
}
