// Stands in for Prism.Forms' Prism.Services namespace, which the app only names in using directives.
namespace Prism.Services
{
    /// <summary>Keeps the namespace in the assembly; nothing in it is used.</summary>
    internal static class NamespaceMarker
    {
    }
}
