// Stands in for AndroidX.Core's AndroidX.Core.Content namespace, which FreedomDroid only names in a using directive.
namespace AndroidX.Core.Content
{
    /// <summary>Keeps the namespace in the assembly; nothing in it is used.</summary>
    internal static class NamespaceMarker
    {
    }
}
