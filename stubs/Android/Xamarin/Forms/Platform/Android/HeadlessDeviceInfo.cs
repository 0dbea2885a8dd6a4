// Stands in for Xamarin.Forms.Platform.Android's device info: a landscape 1280x800 dp tablet at 2x.
using Xamarin.Forms.Internals;

namespace Xamarin.Forms.Platform.Android
{
    internal sealed class HeadlessDeviceInfo : DeviceInfo
    {
        public HeadlessDeviceInfo()
        {
            CurrentOrientation = DeviceOrientation.Landscape;
        }

        public override Size PixelScreenSize => new Size(2560, 1600);

        public override Size ScaledScreenSize => new Size(1280, 800);

        public override double ScalingFactor => 2;
    }
}
