using Garneno.App.SelfTesting;
using Garneno.Privacy;
using Xunit;

namespace Garneno.Tests.App;

/// <summary>The rules the <c>--selftest</c> artefacts rest on: the unit-test phase's TRX counts and the scrubbed env capture.</summary>
public sealed class HeadlessSelfTestTests
{
    [Fact]
    public void TrxCountersFoldInconclusiveIntoSkippedAndAMissingFileCountsZero()
    {
        var trx = Path.Combine(Path.GetTempPath(), $"garneno-{Guid.NewGuid():N}.trx");
        File.WriteAllText(trx, """
            <TestRun xmlns="http://microsoft.com/schemas/VisualStudio/TeamTest/2010">
              <ResultSummary outcome="Failed"><Counters total="10" executed="8" passed="6" failed="2" notExecuted="1" inconclusive="1" /></ResultSummary>
            </TestRun>
            """);
        try
        {
            // Skipped is notExecuted 1 plus inconclusive 1, which gives 2.
            Assert.Equal(new TrxCounts(10, 6, 2, 2), UnitTestRunner.ParseTrxCounts(trx));
        }
        finally
        {
            File.Delete(trx);
        }
        // The file is gone by now, and parsing returns all zeros instead of throwing.
        Assert.Equal(new TrxCounts(0, 0, 0, 0), UnitTestRunner.ParseTrxCounts(trx));
    }

    [Fact]
    public void ScrubbedEnvNeverCarriesTheRealMachineOrUserName()
    {
        var env = SelfTestSummaryWriter.CaptureEnv("Garneno for Veeam", "1.0.0", new TokenizationService(), TokenizationPolicy.CreateDefault(), new TokenMap());

        Assert.NotEqual(Environment.MachineName, env.MachineName);
        Assert.NotEqual(Environment.UserName, env.UserName);
        // Without the tokenization service, policy and map, the real machine name is kept, so the
        // scrub depends on them.
        Assert.Equal(Environment.MachineName, SelfTestSummaryWriter.CaptureEnv("e", "v", null, null, null).MachineName);
    }
}
