/*
 * Defines a Xamarin.Forms page whose layout comes entirely from compiled XAML.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CyvoTro.Freedom.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class ConnectionConfigurationPage : ContentPage
	{
		public ConnectionConfigurationPage()
		{
			// Builds the XAML-declared controls before anything can use them.
			InitializeComponent();
		}
	}
}
