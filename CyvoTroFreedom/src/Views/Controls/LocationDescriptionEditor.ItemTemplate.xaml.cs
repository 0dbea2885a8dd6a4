/*
 * Builds the item template for a Telerik list view, where each cell wraps a white ContentView
 * whose control template comes from the bound item.
 */
using CyvoTro.Freedom.Models;
using Telerik.XamarinForms.Common.Data;
using Telerik.XamarinForms.DataControls.ListView;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CyvoTro.Freedom.Views.Controls
{
	public partial class LocationDescriptionEditor : ContentView
	{
		private DataTemplate CreateItemTemplate()
		{
			return new DataTemplate(() =>
			{
				var content = new ContentView
				{
					BackgroundColor = Color.White,
					Padding = new Thickness(2, 0)
				};
				// The "." path binds the whole item, so each item's value serves as the control
				// template.
				content.SetBinding(TemplatedView.ControlTemplateProperty, ".");

				return new ListViewTemplateCell { View = content };
			});
		}
	}
}
