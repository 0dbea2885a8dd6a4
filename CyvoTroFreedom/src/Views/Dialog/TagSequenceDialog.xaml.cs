/*
 * Dialog view built on a Frame; its content comes from XAML compiled at build time, loaded by
 * InitializeComponent in the constructor.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CyvoTro.Freedom.Views.Dialog
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class TagSequenceDialog : Frame
	{
		public TagSequenceDialog()
		{
			InitializeComponent();
		}
	}
}
