/*
 * Shows a component's location on a Google map: when the view model reports coordinates and a
 * component, the page replaces the map's single pin on the UI thread and moves the camera to it.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Forms.GoogleMaps;
using CyvoTro.Freedom.ViewModels;

namespace CyvoTro.Freedom.Views {

	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class BasicComponentPage : Xamarin.Forms.ContentPage {
		public BasicComponentPage() {
			InitializeComponent();
			map.UiSettings.CompassEnabled = true;
			map.UiSettings.MyLocationButtonEnabled = true;
			map.MyLocationEnabled = true;
			// Captured by the handler, so it persists across change notifications and records
			// whether the first zoom has happened.
			bool mapMoved = false;
			// Relies on InitializeComponent having set this view model as BindingContext.
			BasicComponentPageViewModel viewModel = BindingContext as BasicComponentPageViewModel;
			viewModel.PropertyChanged += (sender, args) => {
				if((args.PropertyName == "HasCoordinates" || args.PropertyName == "Component") && viewModel.HasCoordinates) {
					if(viewModel.Component != null) {
						Dispatcher.BeginInvokeOnMainThread(() => {
							var pin = new Pin {
								Type = PinType.Place,
								Label = viewModel.Tag,
								Position = new Position((double)viewModel.Latitude, (double)viewModel.Longitude),
								Tag = viewModel.Component.ComponentId.ToString(),
								IsVisible = true
							};
							// Clearing before adding keeps at most one pin.
							map.Pins.Clear();
							map.Pins.Add(pin);
							// First placement zooms to a 100 m radius with animation; later
							// updates only recenter, keeping the current zoom.
							if(!mapMoved) {
								mapMoved = true;
								map.MoveToRegion(MapSpan.FromCenterAndRadius(pin.Position, Distance.FromMeters(100)), true);
							} else {
								map.MoveCamera(CameraUpdateFactory.NewCameraPosition(new CameraPosition(pin.Position, map.CameraPosition.Zoom)));
							}
						});
					}
				}
			};
		}
	}
}
