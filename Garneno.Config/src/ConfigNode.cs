/*
 * Holds an immutable node of a parsed config tree and its location. ConfigNode exposes ordinal,
 * case-sensitive lookups over its attributes and children, plus a document-order walk of its whole
 * subtree. ConfigNodePath is a persistent chain in which each path holds its parent and one
 * segment, so appending shares the existing prefix. Each path computes its hash once, from the
 * parent's hash, when it is constructed, which keeps equality checks cheap. TryParse and ToString
 * use the same "/name[@name='key']" syntax and the same backslash escaping, so a formatted path
 * parses back to an equal path.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text;

namespace Garneno.Config;

public sealed class ConfigNode
{
    /// <summary>
    /// Name, attributes, children and path must be non-null, while entryKey and value may be null;
    /// the lists are kept as the references passed in.
    /// </summary>
    public ConfigNode(string name, string? entryKey, IReadOnlyList<ConfigAttributePair> attributes, string? value, IReadOnlyList<ConfigNode> children, ConfigNodePath path)
    {
        Name = name ?? throw new ArgumentNullException(nameof(name));
        EntryKey = entryKey;
        Attributes = attributes ?? throw new ArgumentNullException(nameof(attributes));
        Value = value;
        Children = children ?? throw new ArgumentNullException(nameof(children));
        Path = path ?? throw new ArgumentNullException(nameof(path));
    }

    public string Name {get;}

    public string? EntryKey {get;}

    public IReadOnlyList<ConfigAttributePair> Attributes {get;}

    public string? Value {get;}

    public IReadOnlyList<ConfigNode> Children {get;}

    public ConfigNodePath Path {get;}

    /// <summary>
    /// Scans the attributes in order with an ordinal comparison and returns the value of the first
    /// pair whose name matches, so a later duplicate name is never reached; it returns null when no
    /// name matches.
    /// </summary>
    public string? Attribute(string name)
    {
        ArgumentNullException.ThrowIfNull(name);

        foreach (var pair in Attributes)
        {
            if (string.Equals(pair.Name, name, StringComparison.Ordinal))
            {
                return pair.Value;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns the first child whose name matches exactly (ordinal), or null, so later same-named
    /// siblings are only reachable through ChildrenNamed.
    /// </summary>
    public ConfigNode? Child(string name)
    {
        ArgumentNullException.ThrowIfNull(name);

        foreach (ConfigNode child in Children)
        {
            if (string.Equals(child.Name, name, StringComparison.Ordinal))
            {
                return child;
            }
        }

        return null;
    }

    /// <summary>
    /// The null check sits outside the iterator so that it throws at the call; inside Enumerate it
    /// would only fire on the first MoveNext.
    /// </summary>
    public IEnumerable<ConfigNode> ChildrenNamed(string name)
    {
        ArgumentNullException.ThrowIfNull(name);

        return Enumerate(name);
    }

    /// <summary>
    /// Yields lazily only children named exactly "entry" that also carry a non-null EntryKey, so
    /// entry elements without a key are skipped.
    /// </summary>
    public IEnumerable<ConfigNode> Entries()
    {
        foreach (ConfigNode child in Children)
        {
            if (child.EntryKey is not null
                && string.Equals(child.Name, "entry", StringComparison.Ordinal))
            {
                yield return child;
            }
        }
    }

    /// <summary>
    /// Looks only at Entries(), so a keyless or differently named child never matches; with
    /// duplicate keys the first one wins.
    /// </summary>
    public ConfigNode? Entry(string key)
    {
        ArgumentNullException.ThrowIfNull(key);

        foreach (ConfigNode entry in Entries())
        {
            if (string.Equals(entry.EntryKey, key, StringComparison.Ordinal))
            {
                return entry;
            }
        }

        return null;
    }

    /// <summary>
    /// Collects the values of "member" children in order and skips members whose value is null, for
    /// example member "a", member without value, entry, member "b" gives ["a","b"]; the list is
    /// created only on the first hit, so a node with no members returns a shared empty array.
    /// </summary>
    public IReadOnlyList<string> Members()
    {
        List<string>? members = null;

        foreach (ConfigNode child in Children)
        {
            if (!string.Equals(child.Name, "member", StringComparison.Ordinal))
            {
                continue;
            }

            string? value = child.Value;

            if (value is null)
            {
                continue;
            }

            (members ??= []).Add(value);
        }

        return (IReadOnlyList<string>?)members ?? Array.Empty<string>();
    }

    /// <summary>
    /// Walks the tree depth-first in pre-order with an explicit stack, so very deep trees do not
    /// grow the call stack.
    /// </summary>
    public IEnumerable<ConfigNode> DescendantsAndSelf()
    {
        Stack<ConfigNode> stack = new();
        stack.Push(this);

        while (stack.Count > 0)
        {
            ConfigNode current = stack.Pop();

            yield return current;

            // Children are pushed in reverse so the first child is popped first, which keeps
            // document order: root with children A(B) and C yields root, A, B, C.
            for (var index = current.Children.Count - 1; index >= 0; index--)
            {
                stack.Push(current.Children[index]);
            }
        }
    }

    public override string ToString()
    {
        return Path.ToString();
    }

    private IEnumerable<ConfigNode> Enumerate(string name)
    {
        foreach (ConfigNode child in Children)
        {
            if (string.Equals(child.Name, name, StringComparison.Ordinal))
            {
                yield return child;
            }
        }
    }
}

public sealed class ConfigNodePath : IEquatable<ConfigNodePath>
{
    private readonly ConfigPathSegment _segment;
    private readonly int _hash;

    /// <summary>
    /// Builds the root: zero segments and a seed hash of 17, used only by the Root singleton.
    /// </summary>
    private ConfigNodePath()
    {
        Parent = null;
        _segment = default;
        _hash = 17;
        Length = 0;
    }

    /// <summary>
    /// The hash folds the parent's cached hash with the new segment, so building a child costs O(1)
    /// and Length grows by exactly one.
    /// </summary>
    private ConfigNodePath(ConfigNodePath parent, ConfigPathSegment segment)
    {
        Parent = parent;
        _segment = segment;
        _hash = HashCode.Combine(parent._hash, segment);
        Length = parent.Length + 1;
    }

    public static ConfigNodePath Root {get;} = new();

    public int Length {get;}

    public bool IsRoot => Length == 0;

    public ConfigPathSegment Last => Length > 0
        ? _segment
        : throw new InvalidOperationException("The root path has no segments.");

    public ConfigNodePath? Parent {get;}

    public static ConfigNodePath Parse(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        return TryParse(text, out ConfigNodePath? path)
            ? path
            : throw new FormatException($"'{text}' is not a valid config node path.");
    }

    public static bool TryParse(string text, [NotNullWhen(true)] out ConfigNodePath? path)
    {
        path = null;

        if (string.IsNullOrEmpty(text) || text[0] != '/')
        {
            return false;
        }

        ConfigNodePath current = Root;
        var index = 1;

        if (index == text.Length)
        {
            path = current;
            return true;
        }

        while (index < text.Length)
        {
            var nameStart = index;

            while (index < text.Length
                && text[index] != '/'
                && text[index] != '[')
            {
                index++;
            }

            var name = text[nameStart..index];

            if (!IsValidSegmentName(name))
            {
                return false;
            }

            string? key = null;

            if (index < text.Length && text[index] == '[')
            {
                const string keyPrefix = "[@name='";

                // The key prefix must match exactly, so double quotes or added spaces inside the
                // brackets are rejected.
                if (string.CompareOrdinal(text, index, keyPrefix, 0, keyPrefix.Length) != 0)
                {
                    return false;
                }

                index += keyPrefix.Length;

                StringBuilder keyBuilder = new();
                var keyClosed = false;

                while (index < text.Length)
                {
                    var character = text[index];

                    if (character == '\'')
                    {
                        keyClosed = true;
                        index++;
                        break;
                    }

                    // A backslash may only escape a backslash or a single quote; any other
                    // sequence, or a backslash at the end of the text, fails the parse.
                    if (character == '\\')
                    {
                        if (index + 1 >= text.Length
                            || (text[index + 1] != '\\' && text[index + 1] != '\''))
                        {
                            return false;
                        }

                        keyBuilder.Append(text[index + 1]);
                        index += 2;
                        continue;
                    }

                    keyBuilder.Append(character);
                    index++;
                }

                // The key must end with a closing quote followed directly by ']'.
                if (!keyClosed || index >= text.Length || text[index] != ']')
                {
                    return false;
                }

                index++;
                key = keyBuilder.ToString();
            }

            current = new ConfigNodePath(current, new ConfigPathSegment(name, key));

            // After a segment only '/' may follow, and it must introduce another segment, so "/a/"
            // is rejected.
            if (index < text.Length)
            {
                if (text[index] != '/')
                {
                    return false;
                }

                index++;

                if (index == text.Length)
                {
                    return false;
                }
            }
        }

        path = current;
        return true;
    }

    /// <summary>
    /// Only the name is validated; the key may hold any characters, because ToString escapes quotes
    /// and backslashes in keys.
    /// </summary>
    public ConfigNodePath Append(string name, string? key = null)
    {
        ArgumentNullException.ThrowIfNull(name);

        if (!IsValidSegmentName(name))
        {
            throw new ArgumentException(
                $"'{name}' is not a valid path segment name: names must be non-empty and must not contain '/', '[', ']', quotes, backslashes, whitespace, or control characters.",
                nameof(name));
        }

        return new ConfigNodePath(this, new ConfigPathSegment(name, key));
    }

    /// <summary>
    /// Walks the parent chain from the leaf and fills the array from its end, so the result runs
    /// root to leaf; each call allocates a new array.
    /// </summary>
    public IReadOnlyList<ConfigPathSegment> ToSegments()
    {
        if (Length == 0)
        {
            return Array.Empty<ConfigPathSegment>();
        }

        ConfigPathSegment[] segments = new ConfigPathSegment[Length];
        ConfigNodePath? current = this;

        for (var index = Length - 1; index >= 0; index--)
        {
            segments[index] = current!._segment;
            current = current.Parent;
        }

        return segments;
    }

    /// <summary>
    /// Length and the cached hash reject most mismatches at once. The walk then compares segments
    /// from leaf toward root and returns true as soon as both sides reach the same ancestor object,
    /// because everything above it is shared.
    /// </summary>
    public bool Equals(ConfigNodePath? other)
    {
        if (other is null || other.Length != Length || other._hash != _hash)
        {
            return false;
        }

        ConfigNodePath? left = this;
        ConfigNodePath? right = other;

        while (left is not null && right is not null)
        {
            if (ReferenceEquals(left, right))
            {
                return true;
            }

            if (left._segment != right._segment)
            {
                return false;
            }

            left = left.Parent;
            right = right.Parent;
        }

        return left is null && right is null;
    }

    public override bool Equals(object? obj)
    {
        return Equals(obj as ConfigNodePath);
    }

    public override int GetHashCode()
    {
        return _hash;
    }

    public override string ToString()
    {
        if (Length == 0)
        {
            return "/";
        }

        StringBuilder builder = new();

        foreach (ConfigPathSegment segment in ToSegments())
        {
            builder.Append('/').Append(segment.Name);

            string? key = segment.Key;

            if (key is not null)
            {
                builder.Append("[@name='");

                foreach (var character in key)
                {
                    if (character == '\'' || character == '\\')
                    {
                        builder.Append('\\');
                    }

                    builder.Append(character);
                }

                builder.Append("']");
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// Rejects empty names and any delimiter, quote, backslash, whitespace or control character, so
    /// a valid name can never be mistaken for path syntax.
    /// </summary>
    private static bool IsValidSegmentName(string name)
    {
        if (name.Length == 0)
        {
            return false;
        }

        foreach (var character in name)
        {
            if (character is '/' or '[' or ']' or '\'' or '"' or '\\'
                || char.IsWhiteSpace(character)
                || char.IsControl(character))
            {
                return false;
            }
        }

        return true;
    }
}

/// <summary>
/// Record equality compares Name and Key, so a null Key differs from an empty key.
/// </summary>
public readonly record struct ConfigPathSegment(string Name, string? Key);
