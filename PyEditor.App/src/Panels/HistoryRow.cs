/*
 * Formats a local-history snapshot's save time as an absolute label and a relative age, both
 * localized through AppText.
 */
using PyEditor.Core.History;
using PyEditor.Core.Localization;

namespace PyEditor.App.Panels;

/// <summary>One local-history snapshot, displayed as a timestamp row.</summary>
public sealed record HistoryRow(LocalHistorySnapshot Snapshot)
{
    public override string ToString() => $"{When}, {Ago}";

    /// <summary>
    /// Only snapshots from the current local date get the short "Today" form with seconds; older
    /// ones show the full date.
    /// </summary>
    public string When => Snapshot.SavedAt.LocalDateTime.Date == DateTime.Today
        ? AppText.F($"Today {Snapshot.SavedAt.LocalDateTime:HH:mm:ss}")
        : Snapshot.SavedAt.LocalDateTime.ToString("d MMM yyyy HH:mm");

    public string Ago
    {
        get
        {
            var age = DateTimeOffset.Now - Snapshot.SavedAt;
            // Ages are truncated to whole units, so 90 minutes shows "1 h ago", and anything under
            // a minute shows "just now".
            return age.TotalMinutes < 1 ? AppText.T("just now")
                : age.TotalHours < 1 ? AppText.F($"{(int)age.TotalMinutes} min ago")
                : age.TotalDays < 1 ? AppText.F($"{(int)age.TotalHours} h ago")
                : AppText.F($"{(int)age.TotalDays} days ago");
        }
    }
}
