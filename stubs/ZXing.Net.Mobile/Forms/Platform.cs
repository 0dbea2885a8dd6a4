// Stands in for ZXing.Net.Mobile.Forms' Android start-up (ZXing.Net.Mobile.Forms.Android.Platform): nothing to set up without a camera.
namespace ZXing.Net.Mobile.Forms.Android
{
    public static class Platform
    {
        public static void Init()
        {
        }
    }
}
