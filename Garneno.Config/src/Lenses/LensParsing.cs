/*
 * Shared helpers that lenses use to read optional children of a config node. When the child is
 * missing, each returns null or an empty list instead of throwing.
 */
namespace Garneno.Config.Lenses;

internal static class LensParsing
{
    /// <summary>
    /// Only the exact strings yes and no map to a value. A missing node, a missing value or any
    /// other text, such as Yes, gives null.
    /// </summary>
    public static bool? YesNo(ConfigNode? node) => node?.Value switch
    {
        "yes" => true,
        "no" => false,
        _ => null,
    };

    public static IReadOnlyList<string> MembersOf(ConfigNode node, string childName)
        => node.Child(childName)?.Members() ?? Array.Empty<string>();

    public static string? ValueOf(ConfigNode node, string childName) => node.Child(childName)?.Value;

    /// <summary>Maps each <c>entry</c> child of <paramref name="containerName"/> through <paramref name="factory"/>. Returns an empty list when the container is absent.</summary>
    public static IReadOnlyList<T> EntriesOf<T>(ConfigNode node, string containerName, Func<ConfigNode, T> factory)
    {
        var container = node.Child(containerName);
        if (container is null)
        {
            return Array.Empty<T>();
        }

        // The list is allocated only once an entry is seen, so an empty container returns the
        // shared empty array.
        List<T>? results = null;
        foreach (var entry in container.Entries())
        {
            (results ??= new List<T>()).Add(factory(entry));
        }
        return (IReadOnlyList<T>?)results ?? Array.Empty<T>();
    }
}
