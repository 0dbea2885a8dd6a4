// Stands in for Android.Widget.Toast (Mono.Android): a short message the host prints when shown (Android.Host.AndroidDevice.ToastShown).
using Android.Content;
using Android.Host;

namespace Android.Widget
{
    public class Toast : Java.Lang.Object
    {
        private Toast(string text)
        {
            Text = text;
        }

        public string Text { get; }

        public static Toast MakeText(Context context, string text, ToastLength duration)
        {
            return new Toast(text);
        }

        public void Show()
        {
            AndroidDevice.ShowToast(this);
        }

        /// <summary>The host has printed the toast already; nothing stays on screen to take away.</summary>
        public void Cancel()
        {
        }
    }
}
