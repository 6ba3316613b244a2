using System.Net.Http;
using System.Text.Json;
using PyEditor.Core.Localization;
using PyEditor.Core.Updates;

namespace PyEditor.Desktop;

public static partial class UpdateService
{
    /// <summary>
    /// Asks the feed for a newer release and offers it. A manual check (Check Now, Help > Updates)
    /// also says when there is nothing newer or the feed can't be read; the background check stays quiet.
    /// </summary>
    public static async Task CheckAsync(bool manual, IUpdateUi ui)
    {
        // A check started while another runs is dropped, so the user never gets two offers.
        if (_checking) return;
        _checking = true;
        try
        {
            AvailableUpdate? update;
            try
            {
                update = await UpdateFeed.CheckAsync(Http, Feed, Current);
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException or FormatException or JsonException)
            {
                Log.Error("Update check failed", e);
                if (manual) await ui.MessageAsync(AppText.T("Couldn't check for updates"), e.Message);
                return;
            }
            // Only a check that reached the feed counts, so a failed one is retried at the next launch.
            AppServices.Settings.Update(settings => settings.LastUpdateCheck = DateTimeOffset.Now);
            if (update is not null) await OfferAsync(update, ui);
            else if (manual) await ui.MessageAsync(AppText.T("Py Editor is up to date"), AppText.F($"You have the latest version, {Current.ToString(3)}."));
        }
        finally
        {
            _checking = false;
        }
    }
}
