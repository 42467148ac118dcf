namespace Garneno.App.Operations;

/// <summary>
/// Why a text-allowlisted file (<c>*.edl</c> / <c>*.txt</c>) was still
/// admitted even though its XML head lacked <c>&lt;configuration&gt;</c>
/// or <c>&lt;Configuration&gt;</c>.
/// </summary>
public sealed record AdmittedFile(string RelativePath, AdmissionReason Reason, long SizeBytes)
{
    /// <summary>Short prose for logs and the expert detail pane column.</summary>
    public string ReasonText => Reason switch
    {
        AdmissionReason.XmlWithoutConfigRootAsText => "Loaded as text (XML without a config root)",
        AdmissionReason.EdlTextList => "Loaded as text (EDL cache list)",
        AdmissionReason.TextByContent => "Loaded as text (content sniff)",
        _ => "Loaded as text",
    };

    /// <summary>Stable kebab slug for log scrapers.</summary>
    public string ReasonSlug => Reason switch
    {
        AdmissionReason.XmlWithoutConfigRootAsText => "xml-without-config-root-as-text",
        AdmissionReason.EdlTextList => "edl-text-list",
        AdmissionReason.TextByContent => "text-by-content",
        _ => "loaded-as-text",
    };

    /// <summary>
    /// Projects this instance into the expert dialog detail-pane row. Keeps
    /// the mapping (including the reason-text <c>switch</c>) in the App
    /// assembly so <c>Garneno.Core</c> stays free of UI view-model types.
    /// </summary>
    public ViewModels.WarningDetailFileRow ToDetailRow()
    {
        // Only the prose reason crosses into the row. The slug stays in logs.
        return new ViewModels.WarningDetailFileRow(
            RelativePath: RelativePath,
            ReasonText: ReasonText,
            SizeBytes: SizeBytes);
    }
}
