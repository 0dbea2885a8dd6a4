using CyvoTro.Freedom.ViewModels.Controls;
using Telerik.XamarinForms.Common.DataAnnotations;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CyvoTro.Freedom.Views.Controls
{
  [XamlCompilation(XamlCompilationOptions.Compile)]
  public partial class LocationDescriptionEditor : ContentView
  {
    /// <summary>
    /// Markup is compiled at build time, so XAML errors surface during compilation, not at runtime.
    /// </summary>
    public LocationDescriptionEditor()
    {
      // Must run first; the XAML-defined child controls are null until it returns.
      InitializeComponent();
    }
  }
}
