/*
 * Code-behind for a signature-capture frame that keeps the bound SignatureDialogViewModel's
 * Signature in step with the pad: each finished stroke stores PNG bytes of the drawing, and
 * clearing the pad sets Signature to null.
 */
using CyvoTro.Freedom.Resources;
using CyvoTro.Freedom.ViewModels.Dialog;
using System.IO;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CyvoTro.Freedom.Views.Dialog
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SignatureDialog : Frame
    {
        public SignatureDialog()
        {
            InitializeComponent();
        }

        private async void SignatureView_StrokeCompleted(object sender, System.EventArgs e)
        {
            // Renders the whole pad, not just the new stroke, with black strokes.
            using (var strm = await SignatureView.GetImageStreamAsync(SignaturePad.Forms.SignatureImageFormat.Png, Color.Black))
            using (var mem = new MemoryStream())
            {
                // Copying into a MemoryStream yields a byte array that replaces the previous
                // value.
                strm.CopyTo(mem);
                (BindingContext as SignatureDialogViewModel).Signature = mem.ToArray();
            }
            
        }

        private void SignatureView_OnCleared(object sender, System.EventArgs e)
        {
            (BindingContext as SignatureDialogViewModel).Signature = null;
        }
    }
}
