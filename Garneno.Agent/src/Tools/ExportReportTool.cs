/*
 * Lets the model ask for a findings report. It reads a format and a title from the arguments,
 * queues one Report artifact spec on the context and returns a small status object straight away.
 * Nothing is built or written here. The status only tells the model the request was accepted and
 * which format it chose.
 */
using System.Text.Json;
using Garneno.Core.Models;

namespace Garneno.Agent.Tools;

/// <summary>
/// Request a downloadable findings report — the app builds the file locally and
/// shows a Save card. The model only names the artifact and its format; it never
/// produces the report contents.
/// </summary>
public sealed class ExportReportTool : IAgentTool
{
    /// <inheritdoc />
    public string Name => "export_report";

    /// <inheritdoc />
    public string Description =>
        "Generate a downloadable findings REPORT and offer it to the user with a " +
        "Save button. Use whenever the user asks to export, generate, produce, or " +
        "save a report, summary, or write-up of the analysis as a file. Choose the " +
        "format: markdown (default), html, or docx (use docx when the user asks for " +
        "Word or a PDF-like document). The app builds the report locally from the " +
        "current findings — you do not produce its contents. Returns a short status.";

    /// <inheritdoc />
    public string ArgumentsSchema =>
        """
        {
          "type": "object",
          "properties": {
            "format": {
              "type": "string",
              "enum": [
                "markdown",
                "html",
                "docx"
              ],
              "description": "Report format (default markdown). Use docx for Word / a print-ready document."
            },
            "title": {
              "type": "string",
              "description": "Label for the artifact (default 'Findings report')."
            }
          },
          "required": [],
          "additionalProperties": false
        }
        """;

    /// <inheritdoc />
    public Task<object> InvokeAsync(IAgentContext context, JsonElement arguments,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(context);
        // The fallback "markdown" and the three allowed values given here match the enum in
        // ArgumentsSchema, so the two lists must change together.
        string format = ArtifactToolArgs.GetEnum(arguments, "format", "markdown",
            "markdown", "html", "docx");
        string title = ArtifactToolArgs.GetString(arguments, "title", "Findings report");

        // Queueing the artifact is this call's only side effect; unlike export_csv, the format
        // string here comes from the arguments instead of being fixed.
        context.QueueArtifact(new ArtifactSpec(ArtifactKind.Report, title, format));
        // The format is echoed back so the model can name the file type when it replies.
        return Task.FromResult<object>(new { status = "preparing", kind = "report", format });
    }
}
