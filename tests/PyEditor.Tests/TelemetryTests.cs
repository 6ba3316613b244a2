/*
 * Checks that the usage-data choice is still in force after a fresh Configure call, and that a
 * damaged state file turns telemetry off. Configure is called again after each change so that it
 * rereads the state file under the test data root.
 */
using PyEditor.Desktop;

namespace PyEditor.Tests;

/// <summary>Usage-data sharing through Telemetry and the PulseLite stand-in compiled into Desktop.</summary>
public sealed class TelemetryTests
{
    static string StatePath => Path.Combine(AppServices.Paths.DataRoot, "Telemetry", "pulse.json");

    [Fact]
    public async Task UsageDataSharingIsTurnedOnAndOffAndKeptAcrossLaunches()
    {
        Telemetry.Configure();
        Assert.True(Telemetry.IsAvailable);
        Telemetry.EnableUsageDataSharing();
        Telemetry.Configure();
        Assert.True(Telemetry.SharesUsageData);
        await Telemetry.DisableUsageDataSharingAsync(CancellationToken.None);
        Telemetry.Configure();
        Assert.False(Telemetry.SharesUsageData);
    }

    [Fact]
    public void DamagedStateMakesUsageDataUnavailable()
    {
        Telemetry.Configure();
        // An unclosed brace is invalid JSON; deleting the file afterwards makes telemetry
        // available again.
        File.WriteAllText(StatePath, "{");
        Telemetry.Configure();
        Assert.False(Telemetry.IsAvailable);
        Assert.False(Telemetry.SharesUsageData);
        File.Delete(StatePath);
        Telemetry.Configure();
        Assert.True(Telemetry.IsAvailable);
    }
}
