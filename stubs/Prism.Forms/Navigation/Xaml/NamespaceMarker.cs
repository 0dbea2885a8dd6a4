// Stands in for Prism.Forms' Prism.Navigation.Xaml namespace, which the app only names in a using directive.
namespace Prism.Navigation.Xaml
{
    /// <summary>Keeps the namespace in the assembly; nothing in it is used.</summary>
    internal static class NamespaceMarker
    {
    }
}
