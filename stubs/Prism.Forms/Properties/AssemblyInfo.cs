// Stands in for Prism.Forms' XAML namespace mapping: "http://prismlibrary.com" names the MVVM and dialog-layout types.
using Xamarin.Forms;

[assembly: XmlnsDefinition("http://prismlibrary.com", "Prism.Mvvm")]
[assembly: XmlnsDefinition("http://prismlibrary.com", "Prism.Services.Dialogs.Xaml")]
