using Garneno.Agent.Analysis;
using Xunit;

namespace Garneno.Tests.Agent;

public class PlaybookRegistryTests
{
    [Fact]
    public void ShippedPlaybooksResolveByLabelAndKeyAndPlanACorrelation()
    {
        var registry = new EmbeddedAnalysisPlaybookRegistry();

        var wlc = registry.Resolve("Cisco WLC-9800", 0.99, 0.8);
        Assert.Equal("cisco-wlc-9800", wlc.Playbook?.Key);
        // At confidence 0.5, below the 0.8 passed with it, no playbook resolves.
        Assert.Null(registry.Resolve("cisco wlc 9800", 0.5, 0.8).Playbook);
        Assert.Null(registry.Resolve("no such family", 0.99, 0.8).Playbook);

        // The Veeam and crash-dump playbooks yield one link, in that direction, and share only the
        // "host" pivot.
        var plan = CorrelationPlanner.Plan([registry.GetByKey("veeam-backup")!, registry.GetByKey("windows-crash-dump")!]);
        var link = Assert.Single(plan!.Links);
        Assert.Equal(("veeam-backup", "windows-crash-dump"), (link.FromKey, link.ToKey));
        Assert.Equal(["host"], plan.SharedPivots);
    }

    [Fact]
    public void MalformedAssetIsRefused()
    {
        // An asset missing its version comment throws. So does one that has a version but no
        // display name.
        Assert.Throws<InvalidOperationException>(() => AnalysisPlaybookLoader.Parse("---\nkey: x\n---\n", "no-version"));
        Assert.Throws<InvalidOperationException>(() =>
            AnalysisPlaybookLoader.Parse("<!-- version: 1 -->\n---\nkey: x\n---\n", "no-display-name"));
    }
}
