// Stands in for Xamarin.Forms.Platform.Android's ResourcesProvider: the Device.Styles text styles, at Android's text sizes.
using Xamarin.Forms.Internals;

namespace Xamarin.Forms.Platform.Android
{
    internal sealed class HeadlessSystemResources : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources()
        {
            // Font sizes are fixed here, whereas the Android resources provider reads them from
            // the device theme's text appearance styles.
            return new ResourceDictionary
            {
                [Device.Styles.TitleStyleKey] = TextStyle(24),
                [Device.Styles.SubtitleStyleKey] = TextStyle(16),
                [Device.Styles.BodyStyleKey] = TextStyle(14),
                [Device.Styles.CaptionStyleKey] = TextStyle(12),
                [Device.Styles.ListItemTextStyleKey] = TextStyle(16),
                [Device.Styles.ListItemDetailTextStyleKey] = TextStyle(14)
            };
        }

        private static Style TextStyle(double fontSize)
        {
            return new Style(typeof(Label)) { Setters = { new Setter { Property = Label.FontSizeProperty, Value = fontSize } } };
        }
    }
}
