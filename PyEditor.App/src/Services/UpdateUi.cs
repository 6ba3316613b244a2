using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PyEditor.Core.Localization;
using PyEditor.Desktop;

namespace PyEditor.App.Services;

/// <summary>
/// The updater's dialogs, shown on the active project window or else on the start screen, the
/// same rule as WindowManager.ShowErrorOnActiveWindow.
/// </summary>
public sealed class UpdateUi : IUpdateUi
{
    public static UpdateUi Instance { get; } = new();

    private UpdateUi() { }

    private static XamlRoot? Root => (WindowManager.ActiveProject as Window ?? WindowManager.Launcher)?.Content?.XamlRoot;

    public Task MessageAsync(string title, string message) => Dialogs.ShowMessageAsync(Root, title, message);

    public Task<bool> OfferAsync(string title, string message) => Dialogs.ConfirmAsync(Root, title, message, AppText.T("Update"));

    /// <summary>A dialog without buttons that follows the download; disposing the handle closes it.</summary>
    public IUpdateProgress ShowProgress(string title)
    {
        var bar = new ProgressBar { Minimum = 0, Maximum = 1, MinWidth = 320 };
        var dialog = new ContentDialog { Title = title, Content = bar };
        _ = Dialogs.ShowAsync(dialog, Root);
        return new Progress(dialog, bar);
    }

    public Task QuitAsync() => WindowManager.QuitAsync();

    /// <summary>Reports arrive from the download's thread, so they are queued onto the dialog's own.</summary>
    private sealed class Progress(ContentDialog dialog, ProgressBar bar) : IUpdateProgress
    {
        public void Report(double fraction) => bar.DispatcherQueue.TryEnqueue(() => bar.Value = fraction);

        public void Dispose() => dialog.DispatcherQueue.TryEnqueue(dialog.Hide);
    }
}
