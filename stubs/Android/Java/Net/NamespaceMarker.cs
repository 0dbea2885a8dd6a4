// Stands in for Mono.Android's Java.Net namespace, which FreedomDroid only names in a using directive.
namespace Java.Net
{
    /// <summary>Keeps the namespace in the assembly; nothing in it is used.</summary>
    internal static class NamespaceMarker
    {
    }
}
