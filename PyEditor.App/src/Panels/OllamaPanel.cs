/*
 * Builds a sidebar panel that talks to the Ollama server at the URL in the current settings.
 * RefreshAsync reloads the installed models on every call, but fetches the ollama.com catalog only
 * while its cache is empty; FilterCatalog then rebuilds the visible catalog rows from that cache
 * and the search text. PullAsync keeps one CancellationTokenSource in _pull, which blocks a second
 * download, is the target of the Cancel button, and is cleared before the lists refresh. Clicking
 * an installed row opens a menu that either writes the model into settings for the assistant or
 * deletes it and refreshes.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PyEditor.App.Controls;
using PyEditor.App.Services;
using PyEditor.App.Views;
using PyEditor.Core.Assistant;
using PyEditor.Core.Localization;
using PyEditor.Core.Settings;
using PyEditor.Desktop;
using Windows.System;
using static PyEditor.App.Controls.Ui;

namespace PyEditor.App.Panels;

/// <summary>
/// Sidebar for the local Ollama runtime: setup guidance, installed models,
/// ollama.com catalog search and model downloads with progress. Downloaded
/// models are usable immediately from the AI Assistant.
/// </summary>
public sealed class OllamaPanel : UserControl, IFocusablePanel
{
    private readonly ProjectWindow _window;
    private readonly ObservableCollection<OllamaModelRow> _installed = [];
    private readonly ObservableCollection<OllamaModelRow> _catalog = [];
    /// <summary>
    /// Full catalog cache, kept across refreshes; _catalog holds only the filtered rows built from
    /// it.
    /// </summary>
    private List<OllamaModel> _catalogModels = [];
    private readonly TextBlock _status = new() { FontSize = 12, TextWrapping = TextWrapping.Wrap };
    private readonly TextBox _search = new LiteralTextBox
    {
        PlaceholderText = AppText.T("Search the Ollama catalog or type a model name"),
        FontSize = 12,
    };
    private readonly ProgressBar _progress = new() { Visibility = Visibility.Collapsed, Maximum = 1 };
    private readonly TextBlock _progressText = Caption("");
    private readonly Button _cancel;
    private readonly StackPanel _setup;
    /// <summary>
    /// Non-null only while a download runs; PullAsync uses it as a one-at-a-time guard and the
    /// Cancel button cancels it.
    /// </summary>
    private CancellationTokenSource? _pull;

    public OllamaPanel(ProjectWindow window)
    {
        _window = window;
        var installedList = new ListView
        {
            ItemsSource = _installed,
            ItemTemplate = Templates.Get("OllamaModelRowTemplate"),
            SelectionMode = ListViewSelectionMode.Single,
            IsItemClickEnabled = true,
            MaxHeight = 260,
        };
        installedList.ItemClick += (_, e) =>
        {
            if (e.ClickedItem is OllamaModelRow row) ShowInstalledMenu(installedList, row);
        };
        var catalogList = new ListView
        {
            ItemsSource = _catalog,
            ItemTemplate = Templates.Get("OllamaModelRowTemplate"),
            SelectionMode = ListViewSelectionMode.None,
            IsItemClickEnabled = true,
        };
        catalogList.ItemClick += (_, e) =>
        {
            // Copying the name into the search box also fires TextChanged, so the catalog narrows
            // to matching names; Enter or Download then pulls that exact name.
            if (e.ClickedItem is OllamaModelRow row) _search.Text = row.Name;
        };
        _search.TextChanged += (_, _) => FilterCatalog();
        // The returned task is discarded; PullAsync reports the failures it expects in the
        // progress text itself.
        _search.KeyDown += (_, e) => { if (e.Key == VirtualKey.Enter) _ = PullAsync(_search.Text.Trim()); };
        _cancel = TextButton(AppText.T("Cancel"), (_, _) => _pull?.Cancel());
        _cancel.Visibility = Visibility.Collapsed;

        _setup = new StackPanel { Spacing = 8, Visibility = Visibility.Collapsed };
        _setup.Children.Add(new TextBlock { Text = AppText.T("Set up local AI with Ollama"), FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
        _setup.Children.Add(Caption(AppText.T("Ollama is optional. Install and start it to download local models and use them in the AI Assistant; prompts then stay on this PC."), wrap: true));
        _setup.Children.Add(new HyperlinkButton { Content = AppText.T("Download Ollama for Windows"), NavigateUri = new Uri("https://ollama.com/download/windows") });

        var stack = new StackPanel { Spacing = 8, Padding = new Thickness(12, 0, 12, 12) };
        stack.Children.Add(_status);
        stack.Children.Add(_setup);
        stack.Children.Add(Section(AppText.T("Installed models")));
        stack.Children.Add(installedList);
        stack.Children.Add(Section(AppText.T("Download a model")));
        stack.Children.Add(Columns((_search, Star), (TextButton(AppText.T("Download"), (_, _) => PullAsync(_search.Text.Trim()), "\uE896", true), Auto)));
        stack.Children.Add(_progress);
        stack.Children.Add(Columns((_progressText, Star), (_cancel, Auto)));
        stack.Children.Add(Section(AppText.T("Available from ollama.com")));
        stack.Children.Add(catalogList);
        stack.Children.Add(new HyperlinkButton { Content = AppText.T("Browse the Ollama model library"), NavigateUri = new Uri("https://ollama.com/library") });

        Content = Panel(
            Header("Ollama", IconButton("\uE72C", AppText.T("Refresh"), (_, _) => RefreshAsync())),
            new ScrollViewer { Content = stack });
        // When the server is unreachable the installed list stays empty, so each later load
        // retries the refresh; once models are listed, loading again does not refetch.
        Loaded += (_, _) => { if (_installed.Count == 0) _ = RefreshAsync(); };
    }

    public void FocusPrimary() => _search.Focus(FocusState.Programmatic);

    /// <summary>
    /// A new client is built on each access from the current OllamaUrl, so a changed setting
    /// applies on the next call; RefreshAsync takes one copy so all of its calls use the same
    /// instance.
    /// </summary>
    private OllamaClient Client => new(new Uri(AppServices.Settings.Current.OllamaUrl), null);

    /// <summary>
    /// Plain-text snapshot of the panel: status line, one "installed" line per model, the catalog
    /// row count (at most 100) and the current progress message.
    /// </summary>
    public string SummaryText => _status.Text + "\n" + string.Join("\n", _installed.Select(m => "installed " + m.Name))
        + "\n" + _catalog.Count + AppText.T(" catalog models\n") + _progressText.Text;

    public async Task RefreshAsync()
    {
        var client = Client;
        // Local models first: this is what the assistant and the empty state rely on.
        try
        {
            var version = await client.VersionAsync();
            var models = await client.ModelsAsync();
            _installed.Clear();
            foreach (var m in models) _installed.Add(new OllamaModelRow(m, Installed: true));
            // The trailing slash is trimmed only for display; the client still uses the URL as
            // stored.
            _status.Text = AppText.F($"Ollama {version} is running at {AppServices.Settings.Current.OllamaUrl.TrimEnd('/')} · {models.Count} installed");
            _setup.Visibility = Visibility.Collapsed;
        }
        catch (AssistantProviderException ex)
        {
            // Stale rows are dropped so the list never suggests models from a server that no
            // longer answers, and the setup guidance appears instead.
            _installed.Clear();
            _status.Text = ex.Message;
            _setup.Visibility = Visibility.Visible;
        }

        // Catalog best-effort: requires outbound network.
        if (_catalogModels.Count == 0)
        {
            // Only these three failure types are caught; the cache then stays empty, so the next
            // refresh tries again. The message goes to the progress line so the server status
            // above it is kept.
            try { _catalogModels = [.. await client.CatalogAsync()]; }
            catch (Exception ex) when (ex is AssistantProviderException or HttpRequestException or TaskCanceledException)
            {
                _progressText.Text = AppText.T("The ollama.com catalog is unavailable; you can still type an exact model name.");
            }
        }
        FilterCatalog();
    }

    private void FilterCatalog()
    {
        var query = _search.Text.Trim();
        _catalog.Clear();
        // An empty query matches every model; otherwise the match is a case-insensitive substring,
        // so "LLA" matches "llama3". At most the first 100 matches in catalog order are shown.
        foreach (var model in _catalogModels
            .Where(m => query.Length == 0 || m.Name.Contains(query, StringComparison.OrdinalIgnoreCase))
            .Take(100))
        {
            _catalog.Add(new OllamaModelRow(model, Installed: false));
        }
    }

    /// <summary>Pull a model by exact name with streaming progress.</summary>
    public async Task PullAsync(string name)
    {
        // A blank name or a download already in progress returns silently, so pressing Enter
        // repeatedly during a pull starts nothing new.
        if (name.Length == 0 || _pull != null) return;
        // Names the client rejects surface as ArgumentException; the message is shown and no
        // download state is touched.
        try { OllamaClient.ValidateName(name); }
        catch (ArgumentException ex) { _progressText.Text = ex.Message; return; }

        var cts = _pull = new CancellationTokenSource();
        _progress.Visibility = Visibility.Visible;
        _progress.IsIndeterminate = true;
        _cancel.Visibility = Visibility.Visible;
        _progressText.Text = AppText.F($"Downloading {name}…");
        // The bar's Maximum is 1, so a Fraction of 0.42 fills it to 42% and the text shows the
        // percentage with no decimals; a null Fraction switches the bar to indeterminate and shows
        // only the status.
        var report = new Progress<OllamaPullProgress>(update =>
        {
            _progress.IsIndeterminate = update.Fraction == null;
            if (update.Fraction is { } fraction) _progress.Value = fraction;
            _progressText.Text = update.Fraction is { } f ? $"{name}: {update.Status} · {f:P0}" : $"{name}: {update.Status}";
        });
        try
        {
            await Client.PullAsync(name, report, cts.Token);
            _progressText.Text = AppText.F($"{name} is ready. Click it under Installed models to use it in the AI Assistant.");
            // Clearing the box also resets the catalog filter through TextChanged.
            _search.Text = "";
        }
        catch (OperationCanceledException)
        {
            _progressText.Text = AppText.F($"Download of {name} cancelled.");
        }
        catch (Exception ex) when (ex is AssistantProviderException or HttpRequestException or JsonException)
        {
            _progressText.Text = ex.Message;
        }
        finally
        {
            // Clearing _pull here lets a new download start after success, cancel or a handled
            // error; exception types not caught above still run this block but skip the refresh.
            _pull = null;
            _progress.Visibility = Visibility.Collapsed;
            _cancel.Visibility = Visibility.Collapsed;
        }
        // Refreshes after cancel or a handled error too, so the installed list matches what the
        // server now reports.
        await RefreshAsync();
    }

    private void ShowInstalledMenu(FrameworkElement anchor, OllamaModelRow row)
    {
        var flyout = new MenuFlyout();
        var use = new MenuFlyoutItem
        {
            Text = AppText.T("Use in AI Assistant"),
            Icon = new FontIcon { Glyph = "\uE99A" },
        };
        use.Click += (_, _) => UseInAssistant(row.Name);
        var remove = new MenuFlyoutItem
        {
            Text = AppText.T("Remove from This PC"),
            Icon = new FontIcon { Glyph = "\uE74D" },
        };
        remove.Click += async (_, _) =>
        {
            // Declining the confirmation leaves the model and both lists untouched.
            if (!await Dialogs.ConfirmAsync(XamlRoot, AppText.F($"Remove {row.Name}?"),
                AppText.F($"Delete {row.Name} ({row.Model.SizeText}) from Ollama? You can download it again later."),
                AppText.T("Remove"), destructive: true)) return;
            // A failed delete is reported but the refresh still runs, so the list shows whether
            // the model is really gone.
            try { await Client.DeleteAsync(row.Name); }
            catch (AssistantProviderException ex) { _progressText.Text = ex.Message; }
            await RefreshAsync();
        };
        flyout.Items.Add(use);
        flyout.Items.Add(remove);
        flyout.ShowAt(anchor);
    }

    /// <summary>Select a model in the AI Assistant and show it in the right panel.</summary>
    public void UseInAssistant(string model)
    {
        // Provider and model are set in one update so the assistant never sees a model from a
        // different provider.
        AppServices.Settings.Update(s =>
        {
            s.AssistantProvider = AssistantProviderId.Ollama;
            s.AssistantModel = model;
        });
        _window.ShowRight("assistant", true);
        // Shows the assistant panel first, then asks it to reload its model list so the newly
        // chosen Ollama model appears there.
        _window.Panel<AssistantPanel>("assistant").ReloadModels();
    }
}
