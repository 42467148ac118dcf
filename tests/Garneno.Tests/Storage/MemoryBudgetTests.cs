using Garneno.Storage.Memory;
using Garneno.Storage.Settings;
using Xunit;

namespace Garneno.Tests.Storage;

public class MemoryBudgetTests
{
    private const long GiB = 1L << 30;

    private sealed class FixedProbe(long total) : IPhysicalMemoryProbe
    {
        public long GetTotalPhysicalBytes() => total;

        public long GetAvailablePhysicalBytes() => total / 2;
    }

    [Fact]
    public void BudgetResolvesFromPercentAndFromAbsoluteSettings()
    {
        var provider = new MemoryBudgetProvider(new FixedProbe(16 * GiB));
        // Default settings take 70% of the total: 16 GiB × 0.7 is 12,025,908,428.8 bytes, which
        // the cast truncates to 12,025,908,428.
        Assert.Equal((long)(16 * GiB * 0.7), provider.Current.BudgetBytes);

        provider.Refresh(AppSettings.CreateDefault() with { MemoryBudgetMode = "percent", MemoryBudgetPercent = 50 });
        Assert.Equal(MemoryBudgetMode.Percent, provider.Current.Mode);
        // 50% of 16 GiB is 8 GiB.
        Assert.Equal(8 * GiB, provider.Current.BudgetBytes);

        provider.Refresh(AppSettings.CreateDefault() with { MemoryBudgetMode = "absolute", MemoryBudgetAbsoluteGb = 6 });
        Assert.Equal(6 * GiB, provider.Current.BudgetBytes);
        Assert.Equal("6 GB budget", provider.Current.Basis);
    }

    [Fact]
    public void ReserveFloorAndClampsBoundTheBudget()
    {
        // 95% of 16 GiB leaves less than the 4 GiB floor free, so the floor wins.
        Assert.Equal(12 * GiB, MemoryBudgetResolver.Resolve(16 * GiB, MemoryBudgetMode.Percent, 150, 0, 4).BudgetBytes);
        // An absolute figure above RAM is held to all of RAM when the floor is zero.
        Assert.Equal(16 * GiB, MemoryBudgetResolver.Resolve(16 * GiB, MemoryBudgetMode.Absolute, 0, 64, 0).BudgetBytes);
        // A total of zero counts as undetected RAM, and the budget falls back to a fixed 2 GiB.
        var undetected = MemoryBudgetResolver.Resolve(0, MemoryBudgetMode.Auto, 70, 0, 4);
        Assert.False(undetected.RamDetected);
        Assert.Equal(2 * GiB, undetected.BudgetBytes);
        // The real probe must read a nonzero total on the test host.
        Assert.True(new PhysicalMemoryProbe().GetTotalPhysicalBytes() > 0);
    }
}
