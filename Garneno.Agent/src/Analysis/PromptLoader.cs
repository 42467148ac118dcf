/*
 * Reads a named prompt from the assembly's embedded resources as UTF-8 text; Load also removes one
 * leading HTML comment. LoadRaw builds the resource name by adding a fixed namespace prefix, and
 * throws when no such resource exists.
 */
using System.Reflection;

namespace Garneno.Agent.Analysis;

/// <summary>
/// Loads prompt template definitions for CWD-tier validation prompts.
/// Prompt markdown files are bundled as embedded resources under
/// <c>Prompts/</c>.
/// </summary>
internal static class PromptLoader
{
    internal static string Load(string name)
        => StripVersionComment(LoadRaw(name));

    internal static string LoadRaw(string name)
    {
        var resourceName = $"Garneno.Agent.Analysis.Prompts.{name}";
        using var stream = Assembly.GetManifestResourceStream(resourceName)
            ?? throw new InvalidOperationException(
                $"Embedded prompt resource '{resourceName}' not found. " +
                $"Verify '{name}' exists under Analysis/Prompts/ and is " +
                "marked EmbeddedResource in Garneno.Agent.csproj.");
        using var reader = new StreamReader(stream, System.Text.Encoding.UTF8);
        return reader.ReadToEnd();
    }

    internal static string StripVersionComment(string text)
    {
        if (!text.StartsWith("<!--", StringComparison.Ordinal)) return text;
        var idx = text.IndexOf("-->", StringComparison.Ordinal);
        // If the opening comment never closes, the text is returned unchanged.
        if (idx < 0) return text;

        // Line breaks right after the marker are dropped too, so "<!-- v -->\r\nBody" becomes
        // "Body".
        return text[(idx + "-->".Length)..].TrimStart('\r', '\n');
    }

    private static readonly Assembly Assembly = typeof(PromptLoader).Assembly;
}
