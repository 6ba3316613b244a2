/*
 * Drives WorkspaceModel with fake editor and dialog objects, and checks saving, formatting, file
 * operations, external changes, breakpoints and dependency prompts on real files. FakeEditor holds
 * the editor text and raises the editor events a test asks for; FakeUi answers dialogs with preset
 * values and records each question. Workspace opens its temporary folder as a project under the
 * shared AppServices data root, sets a synchronization context when none is present and builds the
 * model. Until polls a condition for changes that arrive later, such as those from file watchers.
 */
using System.Text;
using System.Text.Json;
using PyEditor.Core.Diagnostics;
using PyEditor.Core.Editor;
using PyEditor.Core.Projects;
using PyEditor.Core.Python;
using PyEditor.Core.Text;
using PyEditor.Core.Tools;
using PyEditor.Desktop;

namespace PyEditor.Tests;

/// <summary>The editor page as the workspace sees it: one text buffer, no WebView.</summary>
sealed class FakeEditor : IEditorSurface
{
    /// <summary>
    /// Empty delegates let Type and MoveCursor raise these events without null checks, even before
    /// the model subscribes.
    /// </summary>
    public event Action ContentChanged = delegate { };
    public event Action<EditorStatus> StatusChanged = delegate { };
    public event Action<string, string> ViewStateChanged = delegate { };
    public event Action<int> BreakpointToggled = delegate { };
    /// <summary>
    /// LanguageRequest has no empty handler, so Ask raises it only when something has subscribed.
    /// </summary>
    public event Action<JsonElement>? LanguageRequest;
    public string LoadedPath { get; private set; } = "";
    public string Content { get; private set; } = "";
    public bool IsReady => true;
    public Task WhenReady => Task.CompletedTask;
    /// <summary>
    /// SendCompletionsAsync completes this once; TrySetResult ignores later sends, so a test sees
    /// only the first list.
    /// </summary>
    public TaskCompletionSource<List<LanguageCompletion>> Completions { get; } = new();

    /// <summary>What typing in the editor does: the text changes and the page says so.</summary>
    public void Type(string text)
    {
        // Content is set first, so anything reading it while handling ContentChanged sees the new
        // text.
        Content = text;
        ContentChanged();
    }

    /// <summary>What the page posts when the cursor moves: Ace's own newline, LF for the text it is given.</summary>
    public void MoveCursor() => StatusChanged(new EditorStatus(1, 1, "LF", true, 4));

    /// <summary>What the page posts for completion, hover, definition, references and rename.</summary>
    public void Ask(string feature, int line, int column, string? newName = null) =>
        LanguageRequest?.Invoke(JsonSerializer.SerializeToElement(new
        {
            feature, requestID = "1", line, column, newName,
            content = Convert.ToBase64String(Encoding.UTF8.GetBytes(Content))
        }));

    /// <summary>
    /// The image, placeholder and preview views clear LoadedPath, since no text is then loaded.
    /// </summary>
    public void ShowImage(string path) => LoadedPath = "";
    public void ShowPlaceholder() => LoadedPath = "";
    public void ShowPreviewOnly(string notice) => LoadedPath = "";
    public Task ShowTextAsync(string path, string content, AceEditorPreferences preferences, string viewState)
    {
        // LoadedPath and Content record what the model last opened, which the tests read as the
        // editor's text.
        LoadedPath = path;
        Content = content;
        return Task.CompletedTask;
    }
    public void FocusEditor() { }
    public Task CaptureAsync(string path) => Task.CompletedTask;
    /// <summary>
    /// Every evaluated script returns the JSON text null.
    /// </summary>
    public Task<string> EvaluateAsync(string script) => Task.FromResult("null");
    public Task<string> GetContentAsync() => Task.FromResult(Content);
    public Task<string> GetSelectedTextAsync() => Task.FromResult("");
    public Task ReplaceContentAsync(string content)
    {
        Content = content;
        return Task.CompletedTask;
    }
    public Task RunCommandAsync(string command) => Task.CompletedTask;
    public Task RevealAsync(int line, int column = 1) => Task.CompletedTask;
    public Task UpdatePreferencesAsync(AceEditorPreferences preferences) => Task.CompletedTask;
    public Task SetBreakpointsAsync(IEnumerable<int> lines, IEnumerable<int>? disabled = null) => Task.CompletedTask;
    public Task SetDebugLineAsync(int? line) => Task.CompletedTask;
    public Task SetDiagnosticsAsync(IEnumerable<Diagnostic> diagnostics) => Task.CompletedTask;
    public Task ShowHoverAsync(string message) => Task.CompletedTask;
    public Task SendCompletionsAsync(string requestId, IEnumerable<LanguageCompletion> items)
    {
        Completions.TrySetResult(items.ToList());
        return Task.CompletedTask;
    }
    public Task SetLanguageIntelligenceAsync(bool enabled, bool serverReady, string interpreter) => Task.CompletedTask;
}

/// <summary>The window's dialogs, answered the way a test tells them to and counted.</summary>
sealed class FakeUi : IWorkspaceUi
{
    /// <summary>
    /// Returned as is by AskSaveAsync; a null answer makes CloseAsync keep the document open, as
    /// the close test shows.
    /// </summary>
    public bool? SaveAnswer { get; set; }
    /// <summary>
    /// Reloading from disk is the default, the choice the external change test relies on.
    /// </summary>
    public ExternalChangeChoice ExternalChoice { get; set; } = ExternalChangeChoice.ReloadFromDisk;
    /// <summary>
    /// Each question is recorded as text, for example save a.py or external a.py False, so tests
    /// can compare the exact sequence.
    /// </summary>
    public List<string> Asked { get; } = [];

    public Task<bool?> AskSaveAsync(string fileName)
    {
        Asked.Add("save " + fileName);
        return Task.FromResult(SaveAnswer);
    }
    public Task<ExternalChangeChoice> AskExternalChangeAsync(string fileName, bool saving)
    {
        Asked.Add($"external {fileName} {saving}");
        return Task.FromResult(ExternalChoice);
    }
    /// <summary>
    /// Save As offers are always declined with null.
    /// </summary>
    public Task<string?> OfferSaveAsAsync(string fileName, string message) => Task.FromResult<string?>(null);
    public void ShowError(string title, string message) => Asked.Add("error " + title);
}

/// <summary>A project folder opened in a workspace the way a project window opens it, with Debian's Python as its interpreter.</summary>
sealed class Workspace : IDisposable
{
    public TempFolder Folder { get; } = new();
    public FakeEditor Editor { get; } = new();
    public FakeUi Ui { get; } = new();
    public WorkspaceModel Model { get; }

    public Workspace(InterpreterMode mode = InterpreterMode.Custom)
    {
        // The project uses the AppServices data root and catalog, so history and settings are
        // shared with the other tests in the run.
        var project = ProjectStore.Open(Folder.Path, AppServices.Paths, AppServices.Catalog);
        project.State.InterpreterMode = mode;
        project.State.CustomInterpreterPath = TestMachine.Python;
        // The model needs a UI thread's context; a plain one posts to the thread pool.
        SynchronizationContext.SetSynchronizationContext(SynchronizationContext.Current ?? new SynchronizationContext());
        // Building the model after the context is set lets it find a context on this thread.
        Model = new WorkspaceModel(project, Editor, Ui);
    }

    public string Root => Model.Project.Root;

    public async Task<EditorDocument> OpenAsync(string relative, string content)
    {
        // The file is written before it is opened, and Selected is then the document just opened.
        var path = Folder.Write(relative, content);
        await Model.OpenFileAsync(path);
        return Model.Selected!;
    }

    public void Dispose()
    {
        // The model is disposed before the folder it works in is deleted.
        Model.Dispose();
        Folder.Dispose();
    }

    /// <summary>Waits for what a file watcher or a fire-and-forget request brings about.</summary>
    public static async Task Until(Func<bool> condition)
    {
        // Polls every 50 ms and fails with timed out once 30 seconds have passed.
        for (var waited = 0; !condition(); waited += 50)
        {
            Assert.True(waited < 30000, "timed out");
            await Task.Delay(50);
        }
    }
}

public sealed class WorkspaceTests
{
    [Fact]
    public async Task Save_keeps_encoding_and_line_endings_and_records_local_history()
    {
        using var workspace = new Workspace();
        var path = workspace.Folder.Write("notes.txt", "");
        // Replaces the empty file with one that starts with a UTF-8 byte-order mark and has CRLF
        // endings.
        File.WriteAllBytes(path, [0xEF, 0xBB, 0xBF, .. Encoding.UTF8.GetBytes("first\r\nsecond\r\n")]);
        await workspace.Model.OpenFileAsync(path);
        var document = workspace.Model.Selected!;
        // The editor receives LF text, while the document keeps the CRLF endings, as the status
        // and the saved bytes show.
        Assert.Equal("first\nsecond\n", workspace.Editor.Content);
        EditorStatus? shown = null;
        workspace.Model.EditorStatusChanged += status => shown = status;
        // MoveCursor posts LF, the editor's own ending, yet the model reports the file's CRLF.
        workspace.Editor.MoveCursor();
        Assert.Equal("CRLF", shown?.LineEnding);

        workspace.Editor.Type("first\nchanged\n");
        Assert.True(document.IsDirty);
        Assert.True(await workspace.Model.SaveAsync());

        // The saved bytes keep the mark and turn each LF back into CRLF.
        Assert.Equal([0xEF, 0xBB, 0xBF, .. Encoding.UTF8.GetBytes("first\r\nchanged\r\n")], File.ReadAllBytes(path));
        Assert.False(document.IsDirty);
        // One history snapshot is recorded, holding the text from before the save.
        var snapshot = Assert.Single(AppServices.History.Snapshots(path, workspace.Root));
        Assert.Equal("first\nsecond\n", AppServices.History.Content(snapshot.ContentHash, path, workspace.Root));
    }

    [Fact]
    public async Task Save_formats_python_when_the_setting_asks_for_it()
    {
        using var workspace = new Workspace();
        // Without auto save, switching tabs leaves the first one edited in the background.
        AppServices.Settings.Update(s => (s.FormatOnSave, s.AutoSave) = (true, false));
        EditorDocument background, document;
        try
        {
            background = await workspace.OpenAsync("bg.py", "q=1\n");
            workspace.Editor.Type("q=[1,2]\n");
            document = await workspace.OpenAsync("main.py", "x=1\n");
            workspace.Editor.Type("x=[1,2]\n");
            // SaveAllAsync saves both the selected and the background document, formatting each.
            Assert.True(await workspace.Model.SaveAllAsync());
        }
        finally
        {
            // The settings are shared with other tests through AppServices, so they are restored
            // in finally even when a step throws.
            AppServices.Settings.Update(s => (s.FormatOnSave, s.AutoSave) = (false, true));
        }
        // Ruff is not bundled here, so black formats, as ToolRunner falls back to it.
        Assert.Equal("x = [1, 2]\n", File.ReadAllText(document.Path));
        // The formatted text is also pushed into the editor, not only written to disk.
        Assert.Equal("x = [1, 2]\n", workspace.Editor.Content);
        // A background tab holds the formatted text too, and is clean.
        Assert.Equal("q = [1, 2]\n", File.ReadAllText(background.Path));
        Assert.Equal("q = [1, 2]\n", background.Buffer);
        Assert.False(background.IsDirty);
    }

    [Fact]
    public async Task Save_as_writes_the_new_file_and_leaves_the_old_one()
    {
        using var workspace = new Workspace();
        var document = await workspace.OpenAsync("a.py", "a = 1\n");
        var original = document.Path;
        workspace.Editor.Type("a = 2\n");
        var target = Path.Combine(workspace.Root, "b.py");

        // SaveAsAsync moves the document to the new path; the old file keeps its last saved text.
        Assert.True(await workspace.Model.SaveAsAsync(document, target));

        Assert.Equal("a = 2\n", File.ReadAllText(target));
        Assert.Equal("a = 1\n", File.ReadAllText(original));
        Assert.Equal(target, document.Path);
    }

    [Fact]
    public async Task Closing_a_changed_file_asks_first_and_cancel_keeps_it_open()
    {
        using var workspace = new Workspace();
        var document = await workspace.OpenAsync("a.py", "a = 1\n");
        workspace.Editor.Type("a = 2\n");

        // A null answer cancels: CloseAsync returns false and the document stays open with its
        // edit.
        workspace.Ui.SaveAnswer = null;
        Assert.False(await workspace.Model.CloseAsync(document));
        Assert.Contains(document, workspace.Model.Documents);

        // With true the edit is saved before closing, so a.py on disk holds a = 2.
        workspace.Ui.SaveAnswer = true;
        Assert.True(await workspace.Model.CloseAsync(document));
        Assert.Empty(workspace.Model.Documents);
        Assert.Equal("a = 2\n", File.ReadAllText(document.Path));
        // The question is asked once per close attempt, twice in all.
        Assert.Equal(["save a.py", "save a.py"], workspace.Ui.Asked);
    }

    [Fact]
    public async Task An_external_change_to_an_edited_file_asks_and_reloads_from_disk()
    {
        using var workspace = new Workspace();
        var document = await workspace.OpenAsync("a.py", "a = 1\n");
        workspace.Editor.Type("a = 2\n");

        // The document has an unsaved edit when the file changes on disk, so the model asks first;
        // the recorded False means no save was in progress.
        File.WriteAllText(document.Path, "a = 3\n");

        // The reload arrives later through the file watcher, so the test polls instead of checking
        // at once.
        await Workspace.Until(() => workspace.Editor.Content == "a = 3\n");
        Assert.Equal(["external a.py False"], workspace.Ui.Asked);
        // Reloading from disk drops the edit and leaves the document unedited.
        Assert.False(document.IsDirty);

        // Another program still writing the file holds it locked: the change is taken once it lets go.
        workspace.Editor.Type("a = 4\n");
        // FileShare.None keeps every other reader out for a second while a = 5 is being written.
        using (var writer = new FileStream(document.Path, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            writer.Write("a = 5\n"u8);
            writer.Flush();
            await Task.Delay(1000);
        }
        // Once the lock is released, this later write is the text the editor ends up showing.
        File.WriteAllText(document.Path, "a = 6\n");
        await Workspace.Until(() => workspace.Editor.Content == "a = 6\n");
    }

    [Fact]
    public async Task Files_are_created_imported_renamed_moved_and_deleted()
    {
        using var workspace = new Workspace();
        using var outside = new TempFolder();
        var model = workspace.Model;
        var created = model.CreateFile(workspace.Root, "tool.py");
        // Creating a file that already exists throws IOException instead of overwriting it.
        Assert.Throws<IOException>(() => model.CreateFile(workspace.Root, "tool.py"));
        var folder = model.CreateFolder(workspace.Root, "pkg");
        // Importing brings a file from outside into the given folder and returns its new path.
        var imported = await model.ImportItemAsync(outside.Write("data.txt", "d"), workspace.Root);
        Assert.Equal(Path.Combine(workspace.Root, "data.txt"), imported);

        await model.OpenFileAsync(created);
        // The open document follows the rename and then the move, so Selected ends at the moved
        // path.
        await model.RenameAsync(created, "renamed.py");
        await model.MoveAsync(Path.Combine(workspace.Root, "renamed.py"), folder);
        var moved = Path.Combine(folder, "renamed.py");
        Assert.True(File.Exists(moved));
        Assert.Equal(moved, model.Selected!.Path);

        // The delete task is started before the platform check, so both branches await the same
        // task.
        var delete = model.DeleteAsync(moved);
        // The Recycle Bin exists only on Windows; elsewhere the delete is refused and the file stays.
        if (OperatingSystem.IsWindows())
        {
            await delete;
            Assert.False(File.Exists(moved));
        }
        else
        {
            await Assert.ThrowsAsync<PlatformNotSupportedException>(() => delete);
        }
        // Either way the document is closed: Documents is empty even when the delete is refused.
        Assert.Empty(model.Documents);
    }

    [Fact]
    public async Task Breakpoints_follow_a_renamed_file()
    {
        using var workspace = new Workspace();
        var document = await workspace.OpenAsync("a.py", "a = 1\nb = 2\n");
        await workspace.Model.ToggleBreakpointAsync(2);

        await workspace.Model.RenameAsync(document.Path, "b.py");

        // After the rename the breakpoint is listed under b.py and none remains under a.py.
        Assert.Equal([2], workspace.Model.BreakpointsFor(Path.Combine(workspace.Root, "b.py")));
        Assert.Empty(workspace.Model.BreakpointsFor(Path.Combine(workspace.Root, "a.py")));
    }

    [Fact]
    public async Task A_project_importing_an_absent_module_prompts_to_install_it()
    {
        using var workspace = new Workspace();
        workspace.Folder.Write("main.py", "import surely_absent_module_xyz\n");

        // The check reads the project's imports and returns a prompt naming the module that is not
        // installed.
        var (_, prompt) = await workspace.Model.CheckDependenciesAsync();

        Assert.Contains("surely_absent_module_xyz", workspace.Model.MissingDependencies);
        Assert.NotNull(prompt);
        Assert.Contains("surely_absent_module_xyz", prompt.Message);
        // After dismissing, the next check returns no prompt although the module is still missing.
        workspace.Model.DismissMissingDependencies();
        Assert.Null((await workspace.Model.CheckDependenciesAsync()).Prompt);
    }
}
