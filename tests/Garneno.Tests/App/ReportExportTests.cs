/*
 * Checks that a routing record built for a source with no detected type is encoded into a report's
 * audit entries and comes out of the Markdown export as a playbook row with an empty detector
 * field.
 */
using Garneno.App.ViewModels;
using Garneno.Core.Analysis;
using Garneno.Core.Diagnostics;
using Garneno.Core.Models;
using Garneno.Export;
using Xunit;

namespace Garneno.Tests.App;

public class ReportExportTests
{
    [Fact]
    public async Task TheReportsActivityLogHoldsTheRoutingEntryOfASourceWithNoDetectedType()
    {
        // A source whose type was not detected is routed with a null subtype, as the load does.
        var records = SessionLoadCoordinator.BuildUniformRoutingRecords(
            [("single.log", null, 0, 120)], PlaybookRoutingOutcome.NoSubtype, "no subtype", "load");
        var report = new SessionReport(Guid.NewGuid(), DateTimeOffset.UtcNow, "generic", [], [], [], [])
        {
            AuditEntries = [AuditPayloadCodec.EncodeRouting(records[0], DateTimeOffset.UtcNow)],
        };

        using var stream = new MemoryStream();
        await new MarkdownExporter().ExportAsync(report, stream);

        // Only the row's start is matched: the trigger, then an empty detector value. Whatever the
        // exporter writes after it is not checked.
        Assert.Contains("| playbook | routed | single.log | trigger=load, detector=, ", System.Text.Encoding.UTF8.GetString(stream.ToArray()));
    }
}
