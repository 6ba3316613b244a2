namespace PyEditor.Core.Text;

public static class ExternalChangePolicy
{
    /// <summary>
    /// Order matters: unchanged content and an active save are checked before timestamps, so a save
    /// in progress always asks even when the disk time is not newer.
    /// </summary>
    public static ExternalChangeAction Decide(bool isDirty, DateTime diskTime, DateTime knownTime,
        DateTime? lastNoticeTime, bool contentChanged = true, bool saving = false)
    {
        // Compare content, not only timestamps; a touch with the same bytes is not harmful.
        if (!contentChanged) return ExternalChangeAction.None;
        // While a save is in progress the file must not be reloaded silently.
        if (saving) return ExternalChangeAction.Ask;
        if (diskTime <= knownTime) return ExternalChangeAction.None;
        // A clean buffer has nothing to lose, so a newer disk version is taken without asking.
        if (!isDirty) return ExternalChangeAction.Reload;
        // A change already notified for this exact timestamp is not asked about again.
        return diskTime == lastNoticeTime ? ExternalChangeAction.None : ExternalChangeAction.Ask;
    }
}
