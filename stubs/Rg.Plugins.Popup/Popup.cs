// Stands in for Rg.Plugins.Popup's Popup: the platform start-up call.
namespace Rg.Plugins.Popup
{
    /// <summary>Platform set-up of the popup plugin.</summary>
    public static class Popup
    {
        /// <summary>Called by the Android activity at start; the popup stack here needs no platform set-up.</summary>
        public static void Init(object context)
        {
        }
    }
}
