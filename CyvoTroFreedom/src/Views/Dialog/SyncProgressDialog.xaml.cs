/*
 * Frame subclass whose content is built entirely from its compiled XAML markup.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CyvoTro.Freedom.Views.Dialog
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class SyncProgressDialog : Frame
	{
		public SyncProgressDialog()
		{
			// Builds the XAML-declared children; named elements are null until this runs.
			InitializeComponent ();
		}
	}
}
