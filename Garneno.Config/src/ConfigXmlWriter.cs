/*
 * Writes a config node subtree as an XML fragment using an explicit stack instead of recursion, so
 * deep trees do not grow the call stack. Each frame holds a node and the index of the next child
 * to emit. The frame at index 0 writes the start tag, attributes and text; each later frame either
 * descends into the next child or writes the end tag. Text and attribute values are escaped by
 * separate routines, while element and attribute names are written as given.
 */
using System.Text;

namespace Garneno.Config;

/// <summary>
/// Deterministic, canonical XML serializer for filtered subtree render and egress snapshots.
/// Preserves config discovery order; omits XML declaration.
/// </summary>
public static class ConfigXmlWriter
{
    /// <summary>Serializes a node subtree to a compact XML string fragment.</summary>
    public static string ToXmlString(ConfigNode node)
    {
        ArgumentNullException.ThrowIfNull(node);

        var builder = new StringBuilder();
        // Example for <a><b/></a>: popping (a,0) writes "<a>" and pushes (a,1) then (b,0). Popping
        // (b,0) writes "<b />". Popping (a,1) finds no more children and writes "</a>".
        var stack = new Stack<(ConfigNode Node, int NextChild)>();
        stack.Push((node, 0));
        while (stack.Count > 0)
        {
            (ConfigNode current, int nextChild) = stack.Pop();
            if (nextChild == 0)
            {
                builder.Append('<').Append(current.Name);
                foreach (ConfigAttributePair attribute in current.Attributes)
                {
                    builder.Append(' ').Append(attribute.Name).Append("=\"");
                    AppendAttributeEscaped(builder, attribute.Value);
                    builder.Append('"');
                }

                // Only a null value with no children self-closes; an empty-string value yields an
                // open and close tag pair.
                if (current.Value is null && current.Children.Count == 0)
                {
                    builder.Append(" />");
                    continue;
                }

                builder.Append('>');
                // Text is always written before any child element, because it is emitted before
                // the first child frame is pushed.
                if (current.Value is { } value)
                    AppendTextEscaped(builder, value);
            }

            if (nextChild < current.Children.Count)
            {
                // The continuation is pushed first so the child is popped next, which keeps
                // children in their original order.
                stack.Push((current, nextChild + 1));
                stack.Push((current.Children[nextChild], 0));
            }
            else
            {
                builder.Append("</").Append(current.Name).Append('>');
            }
        }

        return builder.ToString();
    }

    private static void AppendTextEscaped(StringBuilder builder, string value)
    {
        foreach (char c in value)
        {
            switch (c)
            {
                case '&':
                    builder.Append("&amp;");
                    break;
                case '<':
                    builder.Append("&lt;");
                    break;
                case '>':
                    builder.Append("&gt;");
                    break;
                // A carriage return is written as a character reference because XML parsers turn a
                // literal one into a line feed when reading.
                case '\r':
                    builder.Append("&#xD;");
                    break;
                default:
                    builder.Append(c);
                    break;
            }
        }
    }

    private static void AppendAttributeEscaped(StringBuilder builder, string value)
    {
        foreach (char c in value)
        {
            switch (c)
            {
                case '&':
                    builder.Append("&amp;");
                    break;
                case '<':
                    builder.Append("&lt;");
                    break;
                // Double quotes are escaped because attribute values are delimited with them;
                // single quotes need no escaping here.
                case '"':
                    builder.Append("&quot;");
                    break;
                // Tab, line feed and carriage return are written as references because
                // attribute-value normalization would otherwise turn them into spaces on read.
                case '\t':
                    builder.Append("&#x9;");
                    break;
                case '\n':
                    builder.Append("&#xA;");
                    break;
                case '\r':
                    builder.Append("&#xD;");
                    break;
                default:
                    builder.Append(c);
                    break;
            }
        }
    }
}
