/*
 * Reads a PAN-OS configuration from a stream in one forward pass and builds an immutable node
 * tree. Input first passes through an optional byte budget and then a control-byte scrubber. Each
 * open element waits as a mutable pending node on a stack, where its text and finished children
 * collect. Closing an element freezes it into a ConfigNode attached to its parent. Root name,
 * element count and depth are checked as each element starts, and XML errors become parse
 * exceptions with line and position.
 */
using System.Text;
using System.Xml;

namespace Garneno.Config;

/// <summary>
/// Streaming <see cref="XmlReader"/> parser that builds the immutable <see cref="ConfigNode"/>
/// tree of a PAN-OS configuration (<c>&lt;config&gt;</c>) or Panorama pushed shared policy
/// (<c>&lt;policy&gt;</c>), the same roots <see cref="ConfigRootSniffer"/> recognises. Every XML
/// attribute is kept; a <c>name</c> attribute is also the node's entry key. Control bytes XML
/// forbids are dropped before reading and counted in
/// <see cref="PanConfigDocument.ScrubbedControlBytes"/>.
/// </summary>
public sealed class PanConfigParser : IPanConfigParser
{
    /// <summary>Deepest element nesting accepted; real configs stay far below it.</summary>
    internal const int MaxDepth = 256;

    /// <summary>Most elements accepted in one document.</summary>
    internal const int MaxNodes = 4_000_000;

    public async Task<PanConfigDocument> ParseAsync(
        Stream stream,
        PanConfigParserOptions? options = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(stream);

        // The budget wraps the caller's stream, so it counts raw bytes before the scrubber drops
        // any. Without MaxInputBytes there is no limit.
        Stream source = options?.MaxInputBytes is { } maxBytes ? new BoundedReadStream(stream, maxBytes) : stream;
        var scrub = new XmlControlByteScrubStream(source);
        using var reader = XmlReader.Create(scrub, ConfigRootSniffer.SniffSettings);
        var lineInfo = (IXmlLineInfo)reader;

        // Only XmlException is converted here; the parse exceptions thrown inside the loop pass
        // through unchanged.
        try
        {
            // Elements started but not yet closed: the top is the current parent, and the count is
            // how deep the next element sits.
            var open = new Stack<PendingNode>();
            ConfigNode? root = null;
            var nodeCount = 0;

            while (await reader.ReadAsync().ConfigureAwait(false))
            {
                // Cancellation is checked between nodes, once per node the reader returns.
                ct.ThrowIfCancellationRequested();

                switch (reader.NodeType)
                {
                    case XmlNodeType.Element:
                        var parentPath = open.Count == 0 ? ConfigNodePath.Root : open.Peek().Path;
                        // An empty stack means this is the document element, so only it is checked
                        // against the two accepted root names.
                        if (open.Count == 0 && reader.Name is not ("config" or "policy"))
                        {
                            throw new PanConfigParseException(
                                PanConfigParseErrorKind.NotPanConfig,
                                $"The root element <{reader.Name}> is neither <config> nor <policy>.",
                                lineInfo.LineNumber,
                                lineInfo.LinePosition);
                        }

                        // Counted before the depth check: with MaxNodes at 4,000,000, the
                        // 4,000,001st element throws whatever its depth.
                        if (++nodeCount > MaxNodes)
                        {
                            throw new PanConfigParseException(
                                PanConfigParseErrorKind.TooManyNodes,
                                $"The configuration holds more than {MaxNodes} elements.",
                                lineInfo.LineNumber,
                                lineInfo.LinePosition);
                        }

                        // With 256 elements already open, a 257th would sit at depth 257 and is
                        // refused, so at most 256 levels are built.
                        if (open.Count >= MaxDepth)
                        {
                            throw new PanConfigParseException(
                                PanConfigParseErrorKind.NestingTooDeep,
                                $"Elements nest deeper than {MaxDepth} levels.",
                                lineInfo.LineNumber,
                                lineInfo.LinePosition);
                        }

                        var pending = ReadElement(reader, parentPath);
                        // A self-closing element gets no EndElement, so it is closed here instead
                        // of pushed. Close returns null for any node but the root, which keeps the
                        // earlier value.
                        if (reader.IsEmptyElement)
                        {
                            root = Close(pending, open) ?? root;
                        }
                        else
                        {
                            open.Push(pending);
                        }

                        break;

                    // All text pieces of one element are joined in reading order, including runs
                    // that lie between its child elements.
                    case XmlNodeType.Text:
                    case XmlNodeType.CDATA:
                    case XmlNodeType.SignificantWhitespace:
                        (open.Peek().Text ??= new StringBuilder()).Append(reader.Value);
                        break;

                    case XmlNodeType.EndElement:
                        root = Close(open.Pop(), open) ?? root;
                        break;
                }
            }

            if (root is null)
            {
                throw new PanConfigParseException(PanConfigParseErrorKind.MalformedXml, "The input holds no XML element.");
            }

            // The root check admits only config or policy, so a root that is not policy is config.
            var kind = root.Name == "policy" ? PanConfigKind.PushedSharedPolicy : PanConfigKind.Configuration;
            return new PanConfigDocument(kind, ReadVersion(root), root, scrub.ScrubbedBytes);
        }
        catch (XmlException exception)
        {
            throw new PanConfigParseException(
                PanConfigParseErrorKind.MalformedXml,
                $"The configuration is not well-formed XML: {exception.Message}",
                exception.LineNumber,
                exception.LinePosition,
                exception);
        }
    }

    /// <summary>
    /// The device's <c>deviceconfig/system/sw-version</c> when present, else the root's
    /// <c>detail-version</c> attribute.
    /// </summary>
    private static string? ReadVersion(ConfigNode root)
    {
        // The first device entry with a non-empty sw-version wins. With no such entry the root
        // attribute is used, and if it is also missing the result is null.
        foreach (var device in root.Child("devices")?.Entries() ?? [])
        {
            if (device.Child("deviceconfig")?.Child("system")?.Child("sw-version")?.Value is { Length: > 0 } version)
            {
                return version;
            }
        }

        return root.Attribute("detail-version");
    }

    private static PendingNode ReadElement(XmlReader reader, ConfigNodePath parentPath)
    {
        var name = reader.Name;
        ConfigAttributePair[] attributes = [];
        string? entryKey = null;

        if (reader.HasAttributes)
        {
            attributes = new ConfigAttributePair[reader.AttributeCount];
            for (var index = 0; index < attributes.Length; index++)
            {
                reader.MoveToAttribute(index);
                attributes[index] = new ConfigAttributePair(reader.Name, reader.Value);
                // A name attribute stays in the attribute list and also becomes the key that
                // Append puts into the node's path.
                if (reader.Name == "name")
                {
                    entryKey = reader.Value;
                }
            }

            // This moves the reader from its last attribute back to the element. Without it, the
            // caller's IsEmptyElement check would read false on the attribute, and the element
            // would be pushed and never popped.
            reader.MoveToElement();
        }

        return new PendingNode(name, entryKey, attributes, parentPath.Append(name, entryKey));
    }

    /// <summary>Builds the closed node into its parent; returns it when it was the root.</summary>
    private static ConfigNode? Close(PendingNode pending, Stack<PendingNode> open)
    {
        // Text that was never set stays null, and a childless node gets an empty array.
        var node = new ConfigNode(
            pending.Name,
            pending.EntryKey,
            pending.Attributes,
            pending.Text?.ToString(),
            pending.Children is null ? [] : pending.Children.ToArray(),
            pending.Path);

        if (open.Count == 0)
        {
            return node;
        }

        (open.Peek().Children ??= []).Add(node);
        return null;
    }

    /// <summary>
    /// Holds an element while it is open. Text and Children are created only on first use, so leaf
    /// nodes allocate neither.
    /// </summary>
    private sealed class PendingNode(string name, string? entryKey, ConfigAttributePair[] attributes, ConfigNodePath path)
    {
        public string Name { get; } = name;
        public string? EntryKey { get; } = entryKey;
        public ConfigAttributePair[] Attributes { get; } = attributes;
        public ConfigNodePath Path { get; } = path;
        public StringBuilder? Text { get; set; }
        public List<ConfigNode>? Children { get; set; }
    }
}
