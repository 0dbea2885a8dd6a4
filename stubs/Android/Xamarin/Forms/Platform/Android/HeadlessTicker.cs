// Stands in for Xamarin.Forms.Platform.Android's animation ticker: with no display, the system reports animations off, so they jump to their end.
using System.Threading;
using global::Android.Host;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms.Platform.Android
{
    internal sealed class HeadlessTicker : Ticker
    {
        private Timer _timer;

        public override bool SystemEnabled => false;

        protected override void EnableTimer()
        {
            _timer = new Timer(_ => MainLoop.Post(() => SendSignals(-1)), null, 16, 16);
        }

        protected override void DisableTimer()
        {
            _timer?.Dispose();
            _timer = null;
        }
    }
}
