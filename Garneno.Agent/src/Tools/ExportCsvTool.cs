using System.Text.Json;
using Garneno.Core.Models;

namespace Garneno.Agent.Tools;

/// <summary>
/// Request a downloadable CSV export — the app builds the file locally from the
/// current findings and shows a Save card. The model only names the artifact and
/// its format; it never produces the file contents.
/// </summary>
public sealed class ExportCsvTool : IAgentTool
{
    /// <inheritdoc />
    public string Name => "export_csv";

    /// <inheritdoc />
    public string Description =>
        "Export the findings as a downloadable CSV file with a Save button. Use " +
        "whenever the user asks for a CSV, spreadsheet, or tabular export of the " +
        "findings. The app builds the file locally from the current findings. " +
        "Returns a short status.";

    /// <inheritdoc />
    public string ArgumentsSchema =>
        """
        {
          "type": "object",
          "properties": {
            "title": {
              "type": "string",
              "description": "Label for the artifact (default 'Findings (CSV)')."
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
        // When the title argument is absent, this default label is used.
        string title = ArtifactToolArgs.GetString(arguments, "title", "Findings (CSV)");

        // Only a spec is queued here; the app builds the file later from the findings. The
        // returned "preparing" status is therefore all the model gets back, with no file content
        // or path.
        context.QueueArtifact(new ArtifactSpec(ArtifactKind.Csv, title, "csv"));
        return Task.FromResult<object>(new { status = "preparing", format = "csv" });
    }
}
