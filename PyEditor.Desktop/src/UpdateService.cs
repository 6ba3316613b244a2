using System.Diagnostics;
using System.IO;
using System.Net.Http;
using PyEditor.Core.Localization;
using PyEditor.Core.Settings;
using PyEditor.Core.Updates;

namespace PyEditor.Desktop;

/// <summary>
/// The Windows end of in-app updates. The portable single file cannot replace
/// itself while it runs, so the update downloads the installer and runs it
/// silently rather than patching binaries in place.
///
/// The installer is checked against its published SHA-256 before it runs.
/// PYEDITOR_UPDATE_FEED overrides the address of the update feed.
/// </summary>
public static partial class UpdateService
{
    private static bool _checking;

    /// <summary>
    /// Thirty minutes covers downloading the whole installer on a slow connection, not just the
    /// feed request.
    /// </summary>
    private static readonly HttpClient Http=new(){Timeout=TimeSpan.FromMinutes(30)};

    private static Uri Feed
    {
        get
        {
            string? over=Environment.GetEnvironmentVariable("PYEDITOR_UPDATE_FEED");
            // A value that is empty or not an absolute URI is ignored and the default feed is
            // used.
            return over is{Length:>0}&&Uri.TryCreate(over,UriKind.Absolute,out Uri? u)?u:UpdateFeed.DefaultFeed;
        }
    }

    /// <summary>
    /// An assembly with no version counts as 0.0, so any published release compares as newer.
    /// </summary>
    private static Version Current=>typeof(UpdateService).Assembly.GetName().Version??new(0,0);

    /// <summary>Once a day at the most, after a short delay.</summary>
    public static async Task CheckInBackgroundAsync(IUpdateUi ui)
    {
        AppSettings settings=AppServices.Settings.Current;
        // Both the opt-out and the 24-hour spacing are checked before the delay, so a skipped
        // check costs nothing.
        if (!settings.CheckForUpdates || (settings.LastUpdateCheck is {} last && DateTimeOffset.Now-last<TimeSpan.FromHours(24)))return;
        // The delay keeps the network check out of application startup.
        await Task.Delay(TimeSpan.FromSeconds(20));
        await CheckAsync(manual:false,ui);
    }

    private static async Task OfferAsync(AvailableUpdate update,IUpdateUi ui)
    {
        // The size is shown in MiB, e.g. 52,428,800 bytes shows as "50 MB".
        if (!await ui.OfferAsync(AppText.F($"Py Editor {update.Version.ToString(3)} is available"),
            AppText.F($"You have version {Current.ToString(3)}.{(string.IsNullOrWhiteSpace(update.Notes)?"":"\n\n"+update.Notes)}\n\nThe installer ({update.Download.Size/1_048_576.0:0} MB) is checked against its published SHA-256 before it runs. Your projects and settings are kept.")))return;

        string installer;
        using (IUpdateProgress progress=ui.ShowProgress(AppText.T("Downloading the update…")))
            try
            {
                installer=await UpdateFeed.DownloadAsync(Http,update,
                    Path.Combine(Path.GetTempPath(),"PyEditorUpdate"),new Progress<double>(progress.Report));
            }
            catch (Exception e) when (e is HttpRequestException or IOException or InvalidDataException or TaskCanceledException)
            {
                // The progress dialog is closed before the message is shown.
                progress.Dispose();
                // Only download, file, verification and timeout failures land here; anything else
                // propagates to the caller.
                await ui.MessageAsync(AppText.T("The update could not be downloaded"),e.Message);
                return;
            }

        // /SILENT shows the installer's progress, not its clickthrough wizard.
        Process.Start(new ProcessStartInfo(installer,"/SP- /SILENT /NOCANCEL"){UseShellExecute=true});
        // The editor quits straight after starting the installer so the installer can replace its
        // files.
        await ui.QuitAsync();
    }
}
