using Garneno.Privacy;

namespace Garneno.App.ViewModels;

/// <summary>The choices the user confirmed in the export dialog (format and template by their
/// display names, the per-type masking decisions, the included section titles, the AI opt-in).</summary>
public sealed class ExportConfirmedEventArgs : System.EventArgs
{
    public ExportConfirmedEventArgs(
        string format,
        string template,
        IReadOnlyDictionary<TokenType, bool> maskingOverrides,
        IReadOnlyList<string> includedSections,
        bool synthesizeWithAi)
    {
        Format = format;
        Template = template;
        MaskingOverrides = maskingOverrides;
        IncludedSections = includedSections;
        SynthesizeWithAi = synthesizeWithAi;
    }

    public string Format { get; }
    public string Template { get; }
    public IReadOnlyDictionary<TokenType, bool> MaskingOverrides { get; }
    public IReadOnlyList<string> IncludedSections { get; }
    public bool SynthesizeWithAi { get; }
}
