/*
 * Runs UpdateService.CheckAsync against a local feed server started for each test and reached
 * through the PYEDITOR_UPDATE_FEED variable, recording what the check would show through a UI that
 * only collects text. Feed starts the server with the version to publish, an installer file and
 * release notes. Versions are set relative to the assembly's own version, so the tests hold for
 * whatever version is built. A manual check reports up-to-date and failure messages; an automatic
 * one stays silent on failure.
 */
using PyEditor.Desktop;

namespace PyEditor.Tests;

/// <summary>The update check against the update feed stand-in, reached through PYEDITOR_UPDATE_FEED.</summary>
public sealed class UpdateServiceTests
{
    /// <summary>
    /// Read from UpdateService's own assembly, the version the check compares the feed against.
    /// </summary>
    static readonly Version Current = typeof(UpdateService).Assembly.GetName().Version!;

    static StubServer Feed(TempFolder folder, string version) =>
        new("update_feed_server.py", "--version", version, "--installer", folder.Write("PyEditorSetup.exe", "installer"), "--notes", "Faster start.");

    [Fact]
    public async Task NewerReleaseIsOffered()
    {
        using var folder = new TempFolder();
        // One major version ahead is newer whatever the current minor and build are.
        using var feed = Feed(folder, $"{Current.Major + 1}.0.0");
        Environment.SetEnvironmentVariable("PYEDITOR_UPDATE_FEED", feed.Address + "latest.json");
        var ui = new UpdateUi();
        await UpdateService.CheckAsync(manual: false, ui);
        var offer = Assert.Single(ui.Offers);
        Assert.Contains($"Py Editor {Current.Major + 1}.0.0 is available", offer);
        Assert.Contains("Faster start.", offer);
        // The check also stores its time in the settings; a time within a minute of now shows this
        // run stored it.
        Assert.True(DateTimeOffset.Now - AppServices.Settings.Current.LastUpdateCheck < TimeSpan.FromMinutes(1));
    }

    [Fact]
    public async Task SameVersionIsUpToDate()
    {
        using var folder = new TempFolder();
        // ToString(3) gives major.minor.build, so the feed publishes the current version exactly.
        using var feed = Feed(folder, Current.ToString(3));
        Environment.SetEnvironmentVariable("PYEDITOR_UPDATE_FEED", feed.Address + "latest.json");
        var ui = new UpdateUi();
        await UpdateService.CheckAsync(manual: true, ui);
        Assert.Empty(ui.Offers);
        Assert.StartsWith("Py Editor is up to date", Assert.Single(ui.Messages));
    }

    [Fact]
    public async Task UnreadableFeedIsReportedOnlyWhenManual()
    {
        using var folder = new TempFolder();
        using var feed = Feed(folder, "1.0.0");
        // A path other than latest.json makes the feed unreadable for both checks.
        Environment.SetEnvironmentVariable("PYEDITOR_UPDATE_FEED", feed.Address + "missing");
        var ui = new UpdateUi();
        await UpdateService.CheckAsync(manual: false, ui);
        Assert.Empty(ui.Messages);
        await UpdateService.CheckAsync(manual: true, ui);
        Assert.StartsWith("Couldn't check for updates", Assert.Single(ui.Messages));
    }

    /// <summary>Stands in for the app's update dialogs (WinUI); it declines every offer.</summary>
    sealed class UpdateUi : IUpdateUi
    {
        public List<string> Offers { get; } = [];
        public List<string> Messages { get; } = [];

        public Task MessageAsync(string title, string message) { Messages.Add($"{title}\n{message}"); return Task.CompletedTask; }
        public Task<bool> OfferAsync(string title, string message) { Offers.Add($"{title}\n{message}"); return Task.FromResult(false); }
        /// <summary>
        /// ShowProgress and QuitAsync throw, so a download or quit after a declined offer fails the
        /// test.
        /// </summary>
        public IUpdateProgress ShowProgress(string title) => throw new InvalidOperationException("A declined offer downloads nothing.");
        public Task QuitAsync() => throw new InvalidOperationException("A declined offer does not quit.");
    }
}
