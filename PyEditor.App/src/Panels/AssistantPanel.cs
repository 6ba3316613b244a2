/*
 * A chat panel that sends questions about the open project to the AI provider chosen in settings
 * and streams each answer into a message list. Provider and model choices are stored through
 * AppServices.Settings, and LoadModelsAsync fills the model box. It runs on a provider change,
 * when the panel loads, on a 10-second timer, on window activation and from the reload button.
 * SendAsync adds a question row and a placeholder answer row, builds a conversation from _history
 * plus optional file text or selection, and appends streamed pieces to that row. _streaming and
 * _modelRefresh are cancellation sources that also serve as busy flags. _modelGeneration and
 * history tokens let late results be dropped.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Input;
using PyEditor.App.Services;
using PyEditor.App.Controls;
using PyEditor.App.Views;
using Microsoft.UI.Dispatching;
using System.Collections.ObjectModel;
using System.ComponentModel;
using PyEditor.Core.Assistant;
using PyEditor.Core.Localization;
using PyEditor.Core.Settings;
using PyEditor.Desktop;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Windows.System;
using Windows.UI.Core;

namespace PyEditor.App.Panels;

/// <summary>AI chat — ask about your code with the configured Ollama, Claude, or Gemini.</summary>
public sealed partial class AssistantPanel : UserControl, IFocusablePanel, IDisposable
{
    readonly ProjectWindow _window;
    readonly WorkspaceModel _model;
    /// <summary>
    /// Bound as the list's ItemsSource, so adding, clearing or editing rows updates the view
    /// directly; questions and answers share one collection.
    /// </summary>
    readonly ObservableCollection<ChatRow> _messages = [];
    /// <summary>
    /// SendAsync gets a token from Begin, and whenever IsCurrent(token) is false it stops touching
    /// the answer row and the history.
    /// </summary>
    readonly AssistantHistory _history = new();
    readonly ComboBox _provider = new() { FontSize = 12, MinWidth = 140 };
    readonly ComboBox _models = new() { FontSize = 12, MinWidth = 160, PlaceholderText = AppText.T("Model") };
    readonly TextBox _prompt = new()
    {
        PlaceholderText = AppText.T("Ask about your code (Enter to send, Shift+Enter for a new line)"),
        AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 64, MaxHeight = 180, FontSize = 13
    };
    readonly ListView _list;
    readonly TextBlock _note = Ui.Caption("");
    readonly TextBlock _contextNote = Ui.Caption("");
    readonly Button _send;
    readonly Microsoft.UI.Dispatching.DispatcherQueueTimer _modelTimer;
    /// <summary>
    /// _streaming is non-null exactly while an answer is in progress, and the Send button cancels
    /// it; _modelRefresh is the source of the model load now running.
    /// </summary>
    CancellationTokenSource? _streaming, _modelRefresh;
    /// <summary>
    /// Each CancelModelRefresh bumps _modelGeneration so older loads fail their generation check;
    /// _activationRefreshes counts activation refreshes that passed the guard and is only reported
    /// through NativeState.
    /// </summary>
    int _modelGeneration, _activationRefreshes;
    bool _disposed;
    bool _loaded;
    /// <summary>
    /// Set by AskAbout, consumed by the next send, and dropped when the workspace selection
    /// changes.
    /// </summary>
    string? _pendingSelection;
    /// <summary>
    /// Lets ReloadModels set the provider index without the handler below clearing the saved model
    /// and starting a second load.
    /// </summary>
    bool _syncingProvider;

    public AssistantPanel(ProjectWindow window)
    {
        _window = window;
        _model = window.Workspace;
        AutomationProperties.SetName(_provider, AppText.T("AI provider"));
        AutomationProperties.SetName(_models, AppText.T("Model"));
        AutomationProperties.SetName(_prompt, AppText.T("Message"));

        // Enum.GetValues yields values in ascending numeric order, and SelectedIndex is set by
        // casting the setting to int, so each item's position must equal its enum value; any id
        // other than Ollama or Anthropic is labelled Gemini.
        foreach (AssistantProviderId provider in Enum.GetValues<AssistantProviderId>())
            _provider.Items.Add(new ComboBoxItem
            {
                Content = provider switch
                {
                    AssistantProviderId.Ollama => "Ollama",
                    AssistantProviderId.Anthropic => "Claude",
                    _ => "Gemini"
                },
                Tag = provider
            });
        _provider.SelectedIndex = (int)AppServices.Settings.Current.AssistantProvider;
        _provider.SelectionChanged += (_, _) =>
        {
            if (_syncingProvider)
                return;
            // A user change of provider also clears the saved model, so the next load finds no
            // saved name and selects the first model offered.
            AppServices.Settings.Update(s =>
            {
                s.AssistantProvider = (AssistantProviderId)((ComboBoxItem)_provider.SelectedItem).Tag!;
                s.AssistantModel = null;
            });
            _ = LoadModelsAsync();
        };
        _models.SelectionChanged += (_, _) =>
        {
            // Only a string selection is saved; a null selection, e.g. after ItemsSource is
            // cleared, still refreshes the enabled state.
            if (_models.SelectedItem is string model)
                AppServices.Settings.Update(s => s.AssistantModel = model);
            UpdateActions();
        };

        _list = new ListView
        {
            ItemsSource = _messages, ItemTemplate = Templates.Get("ChatRowTemplate"),
            SelectionMode = ListViewSelectionMode.None, Padding = new Thickness(10, 4, 10, 4)
        };
        _list.ItemContainerStyle = ProjectTreePanel.CompactItemStyle();
        _list.RightTapped += OnMessageRightTapped;

        // PreviewKeyDown sees Enter before the TextBox inserts a newline, so plain Enter sends
        // while Shift+Enter falls through to AcceptsReturn.
        _prompt.PreviewKeyDown += (_, e) =>
        {
            bool shift = InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Shift).HasFlag(CoreVirtualKeyStates.Down);
            if (e.Key == VirtualKey.Enter && !shift) { e.Handled = true; _ = SendAsync(); }
        };
        // One button serves as Send and Stop: while an answer streams, a click cancels _streaming,
        // which ends the stream with OperationCanceledException.
        _send = Ui.TextButton(AppText.T("Send"), (_, _) =>
        {
            if (_streaming is null) _ = SendAsync();
            else _streaming.Cancel();
        }, "\uE724");

        var header = Ui.Header(AppText.T("AI Assistant"),
            Ui.IconButton("\uE950", AppText.T("Manage Ollama Models"), (_, _) => _window.ShowRight("ollama"), 14),
            Ui.IconButton("\uE72C", AppText.T("Reload Models"), (_, _) => _ = LoadModelsAsync(), 14),
            Ui.IconButton("\uE894", AppText.T("New Chat"), (_, _) => NewChat(), 14),
            Ui.IconButton("\uE713", AppText.T("AI Settings"), (_, _) => PyEditor.App.Views.Settings.SettingsWindow.Show("ai"), 14));
        Content = Ui.Panel(new StackPanel
        {
            Children =
            {
                header,
                new Border
                {
                    Padding = new Thickness(10, 0, 10, 6),
                    Child = Ui.Columns((_provider, Ui.Auto), (_models, Ui.Star))
                },
                Ui.Divider()
            }
        },
        _list,
        new StackPanel
        {
            Children =
            {
                Ui.Divider(),
                new StackPanel
                {
                    Spacing = 6, Padding = new Thickness(10, 6, 10, 10),
                    Children =
                    {
                        _prompt,
                        _contextNote,
                        Ui.Columns((_note, Ui.Star), (_send, Ui.Auto))
                    }
                }
            }
        });
        _note.Margin = new Thickness(0, 4, 0, 0);
        // Ticks request background loads, which LoadModelsAsync skips unless the panel is loaded,
        // Ollama is selected and no load is running.
        _modelTimer = DispatcherQueue.CreateTimer();
        _modelTimer.Interval = TimeSpan.FromSeconds(10);
        _modelTimer.Tick += (_, _) => _ = LoadModelsAsync(true);
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        // Both subscriptions reach objects that outlive the panel and are removed in Dispose.
        _window.Activated += OnWindowActivated;
        _model.PropertyChanged += OnSelectionChanged;
        UpdateActions();
    }

    public void FocusPrimary() => _prompt.Focus(FocusState.Programmatic);

    /// <summary>Called when the provider is already selected (and its model list cached) — picks
    /// up URL/key changes made in Settings while the panel is visible.</summary>
    public void ReloadModels()
    {
        _syncingProvider = true;
        // The flag brackets only the programmatic index change, so the handler returns early and
        // the settings keep their current model.
        _provider.SelectedIndex = (int)AppServices.Settings.Current.AssistantProvider;
        _syncingProvider = false;
        _ = LoadModelsAsync();
    }

    IAssistantProvider Provider()
    {
        AppSettings s = AppServices.Settings.Current;
        AssistantProviderId id = s.AssistantProvider;
        // The API key is passed as a delegate, so it is read only when the provider invokes it,
        // not here.
        return AssistantProviders.Create(id, s, () => AppServices.Secrets.ApiKey(id));
    }

    void OnLoaded(object sender, RoutedEventArgs args)
    {
        if (_disposed) return;
        _loaded = true;
        _modelTimer.Start();
        // With an empty model box the first load runs in the foreground (status text, 15-second
        // timeout); otherwise it is a quiet background refresh.
        _ = _models.Items.Count == 0 ? LoadModelsAsync() : LoadModelsAsync(true);
    }
    void OnUnloaded(object sender, RoutedEventArgs args)
    {
        _loaded = false;
        _modelTimer.Stop();
        // After unloading, background loads are refused because _loaded is false, and any running
        // load is cancelled.
        CancelModelRefresh();
    }
    void OnWindowActivated(object sender, Microsoft.UI.Xaml.WindowActivatedEventArgs args)
    {
        // Any activation other than deactivation asks for a background refresh, which is counted
        // only if the guard lets it through.
        if (args.WindowActivationState != WindowActivationState.Deactivated)
            _ = LoadModelsAsync(true, true);
    }
    void OnSelectionChanged(object? sender, PropertyChangedEventArgs args)
    {
        // The context note and pending selection describe the previous document, so both are
        // cleared whenever the selected document changes.
        if (args.PropertyName != nameof(WorkspaceModel.Selected))
            return;
        _contextNote.Text = "";
        _pendingSelection = null;
    }
    void CancelModelRefresh()
    {
        // Bumping the generation before cancelling makes a load that finishes anyway fail its
        // Current() check, even if it ignored the cancellation.
        _modelGeneration++;
        CancellationTokenSource? cancellation = _modelRefresh;
        _modelRefresh = null;
        cancellation?.Cancel();
    }
    /// <summary>
    /// Combines provider and Ollama URL, e.g. "Ollama|&lt;url&gt;"; a load started under one key is
    /// discarded if settings change the key before it finishes.
    /// </summary>
    string ProviderKey => $"{AppServices.Settings.Current.AssistantProvider}|{AppServices.Settings.Current.OllamaUrl}";

    async Task LoadModelsAsync(bool background = false, bool activation = false)
    {
        // Nothing loads while an answer streams; background loads also need the panel loaded,
        // Ollama selected and no running load, whereas a foreground load always cancels the
        // running one.
        if (_disposed || _streaming is not null || (background &&
            (!_loaded || AppServices.Settings.Current.AssistantProvider != AssistantProviderId.Ollama ||
             _modelRefresh is not null)))
            return;
        if (activation)
            _activationRefreshes++;
        CancelModelRefresh();
        int generation = _modelGeneration;
        string key = ProviderKey;
        // A result is applied only if the panel is alive, no newer load has started, the provider
        // key is unchanged and no answer has begun streaming.
        bool Current() => !_disposed && generation == _modelGeneration && key == ProviderKey && _streaming is null;
        // Background polls give up after 3 seconds and foreground loads after 15; the timeout
        // surfaces as OperationCanceledException in the catch below.
        var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(background ? 3 : 15));
        try
        {
            _modelRefresh = cancellation;
            try
            {
                IAssistantProvider provider = Provider();
                // Background polls leave the current list and state alone, so a periodic refresh
                // never blanks the model box.
                if (!background)
                {
                    _note.Text = AppText.T("Connecting…");
                    _models.ItemsSource = null;
                    _models.IsEnabled = false;
                }
                IReadOnlyList<string> models = await provider.AvailableModelsAsync(cancellation.Token);
                if (!Current())
                    return;
                string saved = AppServices.Settings.Current.AssistantModel;
                // The box is replaced only when the names differ; an identical poll result keeps
                // the current selection and raises no SelectionChanged.
                if (!_models.Items.OfType<string>().SequenceEqual(models))
                {
                    _models.ItemsSource = models;
                    // The saved model is kept if still offered, otherwise the first model is
                    // chosen, or null when the list is empty.
                    _models.SelectedItem = models.Contains(saved) ? saved : models.FirstOrDefault();
                }
                _models.IsEnabled = models.Count > 0;
                _note.Text = models.Count > 0 ? provider.PrivacyNote
                    : provider.Id == AssistantProviderId.Ollama ? AppText.T("No models installed. Run “ollama pull llama3.2” in the Terminal.") : AppText.T("No models available for this key.");
            }
            catch (Exception ex) when (ex is AssistantProviderException or HttpRequestException or OperationCanceledException
                or JsonException or UriFormatException)
            {
                // Failures of stale loads, including cancellations caused by a newer load, are
                // ignored so they cannot overwrite the newer state.
                if (!Current())
                    return;
                _models.ItemsSource = null;
                _models.IsEnabled = false;
                _note.Text = ex is OperationCanceledException ? AppText.T("The model refresh timed out. Check the provider and try Reload Models.") : ex.Message;
            }
            finally
            {
                // A newer load may already have installed its own source, so only this load's
                // source is cleared.
                if (ReferenceEquals(_modelRefresh, cancellation))
                    _modelRefresh = null;
                if (!_disposed)
                    UpdateActions();
            }
        }
        finally
        {
            cancellation?.Dispose();
        }
    }

    void UpdateActions()
    {
        bool streaming = _streaming is not null;
        bool hasModel = _models.SelectedItem is string;
        // Send stays enabled while streaming because it then acts as Stop.
        _send.IsEnabled = streaming || hasModel;
        _provider.IsEnabled = !streaming;
        foreach (ChatRow message in _messages)
            message.CanRetry = !streaming && hasModel && message.ResponseError is not null;
    }

    void ResetSendButton()
    {
        _send.Content = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 6,
            Children = { new FontIcon { Glyph = "\uE724", FontSize = 13 }, new TextBlock { Text = AppText.T("Send") } }
        };
    }

    void NewChat()
    {
        // _streaming is cleared at once, so the cancelled SendAsync's finally no longer owns it
        // and leaves the button alone; this method resets the button itself.
        _streaming?.Cancel();
        _streaming = null;
        _history.Reset();
        _messages.Clear();
        _pendingSelection = null;
        _contextNote.Text = "";
        ResetSendButton();
        _models.IsEnabled = _models.Items.Count > 0;
        UpdateActions();
    }

    /// <summary>Load a question about the file — or a selection — for the next Send.</summary>
    public void AskAbout(string? selection)
    {
        // A blank or whitespace-only selection counts as none, giving the whole-file prompt.
        _pendingSelection = string.IsNullOrWhiteSpace(selection) ? null : selection;
        _prompt.Text = _pendingSelection is null ? AppText.T("Explain this file.") : AppText.T("Explain the selected code.");
        FocusPrimary();
        _prompt.SelectAll();
    }

    async Task SendAsync()
    {
        if (_disposed || _streaming is not null)
            return;
        string question = _prompt.Text.Trim();
        if (question.Length == 0)
            return;
        if (_models.SelectedItem is not string model)
        {
            _note.Text = AppText.T("Choose a model first.");
            return;
        }
        _prompt.Text = "";
        _messages.Add(new ChatRow(true, question));
        long token = _history.Begin(question);
        // Declared first so the retry lambda can capture the row it belongs to.
        ChatRow answer = null!;
        answer = new ChatRow(false, "…") { RetryRequested = () =>
        {
            // Retry puts the original question back in the prompt and sends it again, adding new
            // rows rather than rewriting the failed one.
            if (answer.CanRetry) { _prompt.Text = question; _ = SendAsync(); }
        } };
        _messages.Add(answer);
        _list.ScrollIntoView(answer);

        EditorDocument? document = _model.Selected;
        string? selection = _pendingSelection;
        _pendingSelection = null;
        // Stops any model load so the model box cannot change under a running answer;
        // LoadModelsAsync also refuses while _streaming is set.
        CancelModelRefresh();
        CancellationTokenSource cancellation = _streaming = new();
        _models.IsEnabled = false;
        _send.Content = new TextBlock { Text = AppText.T("Stop") };
        UpdateActions();
        var text = new StringBuilder();
        try
        {
            IAssistantProvider provider = Provider();
            bool includeFile = AppServices.Settings.Current.AssistantIncludeCurrentFile;
            // A path is sent only for a non-image document when file inclusion is on or a
            // selection exists; with inclusion off and a selection, the path is sent but the file
            // text is not.
            string? path = document is { IsImage: false } && (includeFile || selection is not null) ? document.Path : null;
            bool permitted = path is not null && AssistantFilePolicy.IsAllowed(path, _model.Project.Root);
            // File text is read only when inclusion is on and AssistantFilePolicy allows the path
            // under the project root; otherwise visibleText stays null.
            string? visibleText = path is not null && includeFile && permitted
                ? await _model.TextOfAsync(document!) : null;
            // Reading the file awaited, so a reset of the history during that await ends this send
            // here.
            if (!_history.IsCurrent(token))
                return;
            AssistantFileContext context = AssistantFileContext.Make(_model.Project.Root, path, visibleText);
            // The notice is shown only if the same document is still selected, since a selection
            // change clears the note.
            if (ReferenceEquals(_model.Selected, document))
                _contextNote.Text = context.Notice ?? "";
            var conversation = AssistantProviders.BuildConversation(_history.Messages, _model.Project.Name, path,
                visibleText, selection, _model.Project.Root);
            // Each piece is appended and the whole text reassigned, so the row always shows the
            // answer so far.
            await foreach (string piece in provider.StreamChatAsync(conversation, model, cancellation.Token))
            {
                if (!_history.IsCurrent(token))
                    return;
                text.Append(piece);
                answer.Text = text.ToString();
                _list.ScrollIntoView(answer);
            }
            if (!_history.IsCurrent(token))
                return;
            // An empty stream is recorded in the row and history as a placeholder answer.
            if (text.Length == 0)
                answer.Text = AppText.T("(No answer.)");
            _history.Complete(token, answer.Text);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            if (!_history.IsCurrent(token))
                return;
            // Partial text is kept with a stopped marker, e.g. "Hello" becomes "Hello" plus a
            // blank line and "(Stopped.)".
            answer.Text = text.Length == 0 ? AppText.T("(Stopped.)") : $"{text}{AppText.T("\n\n(Stopped.)")}";
            _history.Complete(token, answer.Text);
        }
        catch (Exception ex) when (ex is AssistantProviderException or HttpRequestException or JsonException or IOException or OperationCanceledException or UriFormatException)
        {
            if (!_history.IsCurrent(token))
                return;
            answer.Text = text.ToString();
            // Setting ResponseError lets UpdateActions offer retry on this row once streaming
            // ends.
            answer.ResponseError = ex.Message;
            _history.Fail(token);
        }
        finally
        {
            // Only the send that still owns _streaming restores the UI; after NewChat or a later
            // send, this one just disposes its source.
            if (ReferenceEquals(_streaming, cancellation))
            {
                _streaming = null;
                if (!_disposed)
                {
                    ResetSendButton();
                    _models.IsEnabled = _models.Items.Count > 0;
                    UpdateActions();
                }
            }
            cancellation.Dispose();
        }
    }

    public void Dispose()
    {
        // Repeated calls do nothing.
        if (_disposed) return;
        _disposed = true;
        _modelTimer.Stop();
        CancelModelRefresh();
        // The cancelled send's finally then sees _disposed and skips all UI updates.
        _streaming?.Cancel();
        _history.Reset();
        _window.Activated -= OnWindowActivated;
        _model.PropertyChanged -= OnSelectionChanged;
    }

    /// <summary>UI-automation hook: send a question.</summary>
    public void InvokeSend(string question) { _prompt.Text = question; _ = SendAsync(); }
    /// <summary>UI-automation hook: stop the current answer.</summary>
    public void InvokeStop() => _streaming?.Cancel();
    /// <summary>UI-automation hook: start a new chat.</summary>
    public void InvokeNewChat() => NewChat();
    /// <summary>UI-automation hook: retry a failed response.</summary>
    public void InvokeRetry(int index) => _messages[index].RetryCommand.Execute(null);
    /// <summary>UI-automation hook: select an exact model.</summary>
    public void SelectModel(string model) => _models.SelectedItem = _models.Items.OfType<string>().FirstOrDefault(name => name == model);
    /// <summary>UI-automation hook: refresh Ollama models.</summary>
    public Task RefreshModelsAsync(bool background) => LoadModelsAsync(background);

    /// <summary>
    /// Walks the list's visual tree breadth-first and reports each retry button bound to a current
    /// row, for NativeState.
    /// </summary>
    object[] RetryButtons()
    {
        var matches = new List<object>();
        var pending = new Queue<DependencyObject>();
        pending.Enqueue(_list);
        while (pending.TryDequeue(out DependencyObject? element))
        {
            if (element is Button button && AutomationProperties.GetName(button) == AppText.T("Retry interrupted response") &&
                _messages.Any(row => ReferenceEquals(row.RetryCommand, button.Command)))
                matches.Add(new
                {
                    Enabled = button.IsEnabled,
                    Visible = button.Visibility == Visibility.Visible,
                    Content = button.Content?.ToString()
                });
            for (int index = 0; index < VisualTreeHelper.GetChildrenCount(element); index++)
                pending.Enqueue(VisualTreeHelper.GetChild(element, index));
        }
        return matches.ToArray();
    }

    /// <summary>
    /// A snapshot of the panel's state for UI automation, built anew on each read.
    /// </summary>
    public object NativeState => new
    {
        Busy = _streaming is not null, RefreshingModels = _modelRefresh is not null, Loaded = _loaded,
        ActivationRefreshes = _activationRefreshes, Provider = AppServices.Settings.Current.AssistantProvider.ToString(),
        Models = _models.Items.OfType<string>().ToArray(), Selected = _models.SelectedItem as string,
        ModelsEnabled = _models.IsEnabled, SendEnabled = _send.IsEnabled, Note = _note.Text, Context = _contextNote.Text,
        ContextLength = AppServices.Settings.Current.OllamaContextLength,
        Names = new[] { AutomationProperties.GetName(_provider), AutomationProperties.GetName(_models), AutomationProperties.GetName(_prompt) },
        Retries = RetryButtons(),
        Rows = _messages.Select(row => new { Question = row.FromUser, row.Text, row.ResponseError, row.InterruptedLabel, row.CanRetry }).ToArray(),
        History = _history.Messages.Select(message => new { Role = message.Role.ToString(), message.Content }).ToArray()
    };

    // Right-click a message: use or copy its code, or copy the message itself.
    void OnMessageRightTapped(object sender, RightTappedRoutedEventArgs e)
    {
        // The clicked element's DataContext identifies the row; clicks outside a row do nothing.
        if ((e.OriginalSource as FrameworkElement)?.DataContext is not ChatRow row)
            return;
        var menu = new MenuFlyout();
        void Item(string text, Func<Task> action)
        {
            var item = new MenuFlyoutItem { Text = text };
            item.Click += async (_, _) => await action();
            menu.Items.Add(item);
        }
        IReadOnlyList<string> blocks = AssistantProviders.CodeBlocks(row.Text);
        if (!row.FromUser && blocks.Count > 0)
        {
            // Several code blocks are joined with a blank line and acted on as one piece of code.
            string code = string.Join("\n\n", blocks);
            // JsonSerializer.Serialize turns the code into a JavaScript string literal with quotes
            // and newlines escaped; the && skips the call when no editor object exists.
            Item(AppText.T("Insert Code at Cursor"), () => _model.Editor.EvaluateAsync(
                "window.editor && window.editor.insert(" + JsonSerializer.Serialize(code) + ")"));
            Item(AppText.T("Replace Current File with Code"), async () =>
            {
                // The file is replaced only after the user confirms.
                if (await Dialogs.ConfirmAsync(XamlRoot, AppText.T("Replace the file?"),
                    AppText.T("Replace the whole editor content with this code? You can undo with Ctrl+Z."), AppText.T("Replace")))
                    await _model.Editor.ReplaceContentAsync(code);
            });
            Item(AppText.T("Copy Code"), () => { ProjectWindow.CopyText(code); return Task.CompletedTask; });
            Item(AppText.T("Run Code in Console"), async () =>
            {
                // The console dock is shown before its panel is fetched and given the code.
                _window.ShowDock("console");
                await _window.Panel<ConsolePanel>("console").SendCodeAsync(code, true);
            });
        }
        // Copying the message text is offered for every row, questions included.
        Item(AppText.T("Copy Message"), () => { ProjectWindow.CopyText(row.Text); return Task.CompletedTask; });
        menu.ShowAt(_list, e.GetPosition(_list));
    }
}
