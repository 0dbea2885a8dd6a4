/*
 * Frame view whose content and layout come from XAML compiled at build time.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CyvoTro.Freedom.Views.Dialog
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class SimpleDialog : Frame
	{
		public SimpleDialog()
		{
			// Builds the XAML-defined children, so named elements exist only after this call.
			InitializeComponent();
		}
	}
}
