/*
 * Holds one node of a decoded tree; callers fill the attribute and child lists and set text or
 * time directly. Each lookup scans its list in order and returns the first exact, case-sensitive
 * match, or null.
 */
namespace Garneno.Core.Parsing.Evtx;

using System.Collections.Generic;
using NodaTime;

// Minimal XML stand-in: an element with its attributes, child elements, text and an
// optional timestamp, with ordinal lookups by name.
internal sealed class BinXmlElement(string name)
{
    public string Name { get; } = name;
    public List<BinXmlAttribute> Attributes { get; } = [];
    public List<BinXmlElement> Children { get; } = [];

    /// <summary>
    /// Starts empty rather than null, so readers never need a null check.
    /// </summary>
    public string Text { get; set; } = string.Empty;

    public Instant? Time { get; set; }

    /// <summary>
    /// With duplicate child names, only the first is ever returned.
    /// </summary>
    public BinXmlElement? Child(string name)
    {
        foreach (var c in Children)
        {
            if (string.Equals(c.Name, name, System.StringComparison.Ordinal))
            {
                return c;
            }
        }

        return null;
    }

    public string? Attribute(string name)
    {
        foreach (var a in Attributes)
        {
            if (string.Equals(a.Name, name, System.StringComparison.Ordinal))
            {
                return a.Text;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns null both when the attribute is missing and when it has no time.
    /// </summary>
    public Instant? AttributeTime(string name)
    {
        foreach (var a in Attributes)
        {
            if (string.Equals(a.Name, name, System.StringComparison.Ordinal))
            {
                return a.Time;
            }
        }

        return null;
    }
}
