/*
 * Builds the app's style dictionary, merging phone or tablet styles by device idiom, and offers
 * one lazily created shared copy.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CyvoTro.Freedom.Views.Styles
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Styles : ResourceDictionary
    {
        static readonly System.Lazy<Styles> InstanceFactory = new System.Lazy<Styles>();

        public Styles()
        {
            InitializeComponent();

            // Every idiom other than Phone, such as desktop or TV, gets the tablet styles.
            if (Device.Idiom == TargetIdiom.Phone)
                Add(new PhoneStyles());
            else
                Add(new TabletStyles());
        }

        public static Styles Instance => InstanceFactory.Value;
    }
}
