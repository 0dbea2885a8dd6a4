// Stands in for Xamarin.Forms.GoogleMaps' Map: a view holding pins, settings and a camera position; moves change the state, nothing is drawn.
using System;
using System.Collections.ObjectModel;

namespace Xamarin.Forms.GoogleMaps
{
    /// <summary>A map: its pins, its type and where its camera looks.</summary>
    public class Map : View
    {
        public static readonly BindableProperty MapTypeProperty =
            BindableProperty.Create(nameof(MapType), typeof(MapType), typeof(Map), MapType.Street);

        public static readonly BindableProperty MyLocationEnabledProperty =
            BindableProperty.Create(nameof(MyLocationEnabled), typeof(bool), typeof(Map), false);

        private CameraPosition _cameraPosition = new CameraPosition(new Position(0, 0), 0);

        public MapType MapType
        {
            get { return (MapType)GetValue(MapTypeProperty); }
            set { SetValue(MapTypeProperty, value); }
        }

        public bool MyLocationEnabled
        {
            get { return (bool)GetValue(MyLocationEnabledProperty); }
            set { SetValue(MyLocationEnabledProperty, value); }
        }

        public UiSettings UiSettings { get; } = new UiSettings();

        public ObservableCollection<Pin> Pins { get; } = new ObservableCollection<Pin>();

        /// <summary>Where the camera looks and how far it is zoomed.</summary>
        public CameraPosition CameraPosition
        {
            get { return _cameraPosition; }
            private set
            {
                _cameraPosition = value;
                OnPropertyChanged();
            }
        }

        /// <summary>Centres the camera on the region, zoomed so that its radius fits a 256-point tile.</summary>
        public void MoveToRegion(MapSpan mapSpan, bool animate = true)
        {
            var metersPerPointAtZoom0 = 156543.03392 * Math.Cos(mapSpan.Center.Latitude * Math.PI / 180);
            var zoom = Math.Log(metersPerPointAtZoom0 * 256 / Math.Max(1, 2 * mapSpan.Radius.Meters), 2);
            CameraPosition = new CameraPosition(mapSpan.Center, Math.Max(0, Math.Min(21, zoom)));
        }

        public void MoveCamera(CameraUpdate cameraUpdate)
        {
            CameraPosition = cameraUpdate.CameraPosition;
        }
    }
}
