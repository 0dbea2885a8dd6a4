/*
 * A Xamarin.Forms frame holding a text Entry, whose layout-change handler moves keyboard focus to
 * that Entry.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Prism;
using Prism.DryIoc;
using Prism.Ioc;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CyvoTro.Freedom.Views.Dialog
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TextEntryDialog : Frame
    {
        public TextEntryDialog()
        {
            InitializeComponent();
        }

        private void TextEntryDialog_OnLayoutChanged(object sender, EventArgs e)
        {
            // Focus is requested again each time this handler runs, not only on first display.
            Entry.Focus();
        }
    }
}
