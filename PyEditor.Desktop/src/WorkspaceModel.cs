using System.Collections.ObjectModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using PyEditor.Core.Debugging;
using PyEditor.Core.Diagnostics;
using PyEditor.Core.Editor;
using PyEditor.Core.Git;
using PyEditor.Core.History;
using PyEditor.Core.Localization;
using PyEditor.Core.Python;
using PyEditor.Core.Projects;
using PyEditor.Core.Settings;
using PyEditor.Core.Text;
using PyEditor.Core.Tools;

namespace PyEditor.Desktop;

public sealed partial class WorkspaceModel : ObservableObject, IDisposable
{
    private int _dependencyCheck;

    /// <summary>The interpreter's imports with no installed distribution.</summary>
    public IReadOnlyList<string> MissingDependencies { get; private set; } = [];

    public async Task<(bool Superseded, DependencyPrompt? Prompt)> CheckDependenciesAsync(bool afterFailedRun = false)
    {
        // Each call takes a new ticket; a call that finishes after a newer one started drops its
        // own result instead of replacing fresher data.
        var check = ++_dependencyCheck;
        if (!EnsureProjectFolder())
        {
            return (false, null);
        }
        RefreshInterpreter();
        var interpreter = Interpreter;
        var missing = interpreter.Executable is { } executable
            ? await ProjectDependencies.MissingAsync(Project.Root, executable)
            : [];
        // A newer check started while this one awaited the interpreter: its list wins, so this
        // result is dropped and no prompt is raised.
        if (check != _dependencyCheck)
        {
            return (true, null);
        }
        MissingDependencies = missing;
        if (missing.Count == 0)
        {
            return (false, null);
        }
        // A user who chose to continue running without them is not asked again.
        if (!afterFailedRun
            && Project.State.DismissedMissingDependencies.Order().SequenceEqual(missing.Order()))
        {
            return (false, null);
        }
        // For example, five missing names read as the first three joined by commas, then "and 2
        // more".
        var names = missing.Count <= 3
            ? string.Join(", ", missing)
            : $"{string.Join(", ", missing.Take(3))} and {missing.Count - 3} more";
        var verb = missing.Count == 1 ? AppText.T("is") : AppText.T("are");
        // The blocked list is only built for a win32 interpreter; any other interpreter always
        // gets an empty list and an installable prompt.
        var blocked = interpreter.Executable is { } located && Win32Wheels.IsWin32Interpreter(located)
            ? Win32Wheels.UnavailableIn(missing)
            : [];
        // With any blocked package the prompt carries the win32 explanation, and its second
        // argument turns false so no install is offered.
        var message = blocked.Count > 0
            ? AppText.F($"{names} {verb} not installed in {interpreter.Description}. {string.Join(", ", blocked)}: {Win32Wheels.Explanation}")
            : interpreter.Mode is InterpreterMode.ProjectEnvironment or InterpreterMode.Custom
                ? AppText.F($"{names} {verb} not installed in {interpreter.Description}.")
                : AppText.F($"{names} {verb} not installed in {interpreter.Description}. Py Editor creates a project .venv and installs the project's dependencies there.");
        return (false, new DependencyPrompt(message, blocked.Count == 0));
    }

    public void DismissMissingDependencies()
    {
        // A copy of the current list is stored, so a later change to MissingDependencies does not
        // alter what was dismissed.
        Project.State.DismissedMissingDependencies = [.. MissingDependencies];
        Project.Save();
    }

    public MissingModuleOffer OfferForMissingModule(string module)
    {
        var package = ProjectDependencies.PackageForModule(module);
        var message = AppText.F($"No module named '{module}'");
        var executable = Interpreter.Executable;
        // Any of these conditions means the package can be offered for install; only a win32
        // interpreter lacking the package's wheel reaches the refusal below.
        if (executable is null
            || !Win32Wheels.IsWin32Interpreter(executable)
            || Win32Wheels.UnavailableIn([package]).Count <= 0)
        {
            return new(message, AppText.F($"Install {package} with pip for this project."), package);
        }
        // No interpreter offers a win32 wheel for this Python, so an install offer cannot succeed.
        return new(
            message,
            package + ": " + Win32Wheels.Explanation,
            null);
    }

    /// <summary>Per source problems, one combined list for the Problems panel.</summary>
    private readonly Dictionary<string, List<Diagnostic>> _diagnosticsBySource = new();
    /// <summary>
    /// One selection runs at a time; SelectAsync and MovePathAsync both hold this gate, so a switch
    /// and a move never overlap.
    /// </summary>
    private readonly SemaphoreSlim _selectionGate = new(1, 1);
    /// <summary>
    /// Maps paths the editor reported before a move to their current path, so view states reported
    /// under an old path land on the right file.
    /// </summary>
    private readonly Dictionary<string, string> _editorPathAliases = new(ProjectPaths.PathComparer);

    public ObservableCollection<EditorDocument> Documents { get; } = [];
    [ObservableProperty] public partial EditorDocument? Selected { get; private set; }
    [ObservableProperty] public partial InterpreterResolution Interpreter { get; private set; }
    [ObservableProperty] public partial GitStatus GitStatus { get; private set; }
    [ObservableProperty] public partial string StatusText { get; set; }
    public IReadOnlyList<Diagnostic> Problems { get; private set; } = [];
    /// <summary>
    /// Starts at 1 so a caller that reads the line before the editor reports its status still gets
    /// a valid one-based line.
    /// </summary>
    public int EditorLine { get; private set; } = 1;
    /// <summary>Changed project paths, handled as one batch.</summary>
    private readonly HashSet<string> _pendingChanges = new(StringComparer.OrdinalIgnoreCase);
    private readonly Debouncer _filesChangedTimer;
    /// <summary>
    /// True while a file switch or a move is in progress; saves skip their reselect then, and moves
    /// refuse to start.
    /// </summary>
    private bool _switching;
    /// <summary>
    /// Bumped on every editor edit; a fetch or reload that started under an older value is stale
    /// and is discarded.
    /// </summary>
    private int _changeGeneration;

    public event Action? ProblemsChanged;
    public event Action<IReadOnlyCollection<string>>? FilesChanged;
    public event Action<string>? DocumentSaved;
    public event Action<EditorStatus>? EditorStatusChanged;
    public event Action<string, int>? RevealRequested;
    public event Action? BreakpointsChanged;
    public event Func<IReadOnlyList<string>, Task>? BreakpointPathsChanged;
    /// <summary>Source file and reference locations for a Find References request.</summary>
    public event Action<string, IReadOnlyList<LanguageLocation>>? ReferencesFound;

    public WorkspaceModel(ProjectStore project, IEditorSurface editor, IWorkspaceUi ui)
    {
        GitStatus = GitStatus.Empty;
        StatusText = "";
        Project = project;
        Editor = editor;
        _ui = ui;
        // Every Post goes through this context, so events from watcher threads change bound
        // properties only on the UI thread.
        _context = SynchronizationContext.Current
            ?? throw new InvalidOperationException(AppText.T("The workspace model must be created on a UI thread."));
        Git = new GitClient(project.Root);
        RefreshInterpreter();
        // Bursts of watcher events within 400 ms collapse into one OnFilesChanged run.
        _filesChangedTimer = new Debouncer(_context, TimeSpan.FromMilliseconds(400), OnFilesChanged);
        // An unwatched project folder is only a missed configuration or lint run; the editor
        // keeps working instead of failing to open.
        try
        {
            _watcher = new FileSystemWatcher(project.Root)
            {
                IncludeSubdirectories = true,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite,
                // Refactorings rewrite many files at once; the default buffer would lose events.
                InternalBufferSize = 64 * 1024
            };
            FileSystemEventHandler changed = (_, e) => QueueFilesChanged(e.FullPath);
            _watcher.Created += changed;
            _watcher.Deleted += changed;
            _watcher.Changed += changed;
            _watcher.Renamed += (_, e) => QueueFilesChanged(e.FullPath);
            // Buffer overflow or a replaced watcher: re-check everything. The event carries
            // no path, so the whole project root rides along.
            _watcher.Error += (_, _) => QueueFilesChanged(project.Root);
            _watcher.EnableRaisingEvents = true;
            // A replaced project folder is a rename of the watched directory; watch its parent
            // too so the new folder is noticed, not just reported as a fault later.
            var parent = Path.GetDirectoryName(project.Root);
            if (parent is not null)
            {
                // The filter is the project folder's own name, so only that one directory in the
                // parent is watched.
                _rootWatcher = new FileSystemWatcher(parent, Path.GetFileName(project.Root))
                {
                    NotifyFilter = NotifyFilters.DirectoryName
                };
                FileSystemEventHandler rootChanged = (_, _) => QueueFilesChanged(project.Root);
                _rootWatcher.Created += rootChanged;
                _rootWatcher.Deleted += rootChanged;
                _rootWatcher.Renamed += (_, _) => QueueFilesChanged(project.Root);
                _rootWatcher.Error += (_, _) => QueueFilesChanged(project.Root);
                _rootWatcher.EnableRaisingEvents = true;
            }
        }
        catch (Exception error) when (error is IOException or ArgumentException or UnauthorizedAccessException)
        {
            Log.Error("File watcher unavailable", error);
        }
        editor.ContentChanged += OnEditorContentChanged;
        editor.StatusChanged += status =>
        {
            EditorLine = status.Line;
            // The page holds LF-normalised text; the status shows the line ending the file is saved with.
            EditorStatusChanged?.Invoke(status with { LineEnding = Selected?.LineEnding == "\r\n" ? "CRLF" : "LF" });
        };
        // Looks up the alias so a view state reported under a pre-move path is stored under the
        // file's current path.
        editor.ViewStateChanged += (path, state) => Project.State.EditorViewStates[_editorPathAliases.GetValueOrDefault(path, path)] = state;
        editor.BreakpointToggled += OnBreakpointToggled;
        // The request is fire-and-forget; HandleLanguageRequestAsync reports its own failures to
        // the editor.
        editor.LanguageRequest += request => _ = HandleLanguageRequestAsync(request);
        AppServices.Settings.Changed += OnSettingsChanged;
    }

    public ProjectStore Project { get; }
    public IEditorSurface Editor { get; }
    public GitClient Git { get; }
    /// <summary>Whether the project folder is missing.</summary>
    public bool ProjectFolderMissing => ProjectLocation.MissingFolderMessage(Project.Root) is not null;

    /// <summary>Refreshes <see cref="ProjectFolderMissing"/> and returns whether work may proceed.</summary>
    public bool EnsureProjectFolder()
    {
        // Raised before the check so bindings re-read the flag even when the result did not
        // change.
        OnPropertyChanged(nameof(ProjectFolderMissing));
        if (ProjectLocation.MissingFolderMessage(Project.Root) is not { } message)
        {
            return true;
        }
        ShowStatus(AppText.T("The project folder is missing. ") + message);
        return false;
    }

    /// <summary>
    /// A new runner is built on each read, so it always uses the current interpreter.
    /// </summary>
    public ToolRunner Tools => new(Project, Interpreter, AppServices.Toolchain);

    /// <summary>Resolves the interpreter again after settings, venv or PATH changes.</summary>
    public void RefreshInterpreter() => Interpreter = AppServices.Interpreters.Resolve(Project);

    public void ShowStatus(string text) => Post(() => StatusText = text);

    /// <summary>Orders a UI change through the window's synchronization context.</summary>
    private void Post(Action action) => _context.Post(_ => action(), null);

    public async Task OpenFileAsync(string path, int? line = null, int column = 1)
    {
        if (IsDisposed)
        {
            return;
        }
        path = Path.GetFullPath(path);
        if (!File.Exists(path))
        {
            return;
        }
        var document = Documents.FirstOrDefault(d => ProjectPaths.PathsEqual(d.Path, path));
        if (document is null)
        {
            // Only files the policy would load as text are held to the size limit; a file the
            // policy rejects opens as a preview whatever its size.
            if (EditorOpenPolicy.ShouldLoadInEditor(path, new FileInfo(path).Length) && new FileInfo(path).Length > MaxEditorBytes)
            {
                ShowStatus(AppText.F($"{Path.GetFileName(path)} is larger than 20 MB and cannot be opened in the editor."));
                return;
            }
            document = new EditorDocument(path);
            // A file opened from a navigation point joins the tabs next to the one being left.
            var index = Selected is null ? Documents.Count : Documents.IndexOf(Selected) + 1;
            Documents.Insert(index, document);
        }
        await SelectAsync(document, line, column);
    }

    public async Task SelectAsync(EditorDocument document, int? line = null, int column = 1)
    {
        await _selectionGate.WaitAsync();
        try
        {
            // A document closed while this call waited on the gate is not shown.
            if (IsDisposed || !Documents.Contains(document))
            {
                return;
            }
            await SelectCoreAsync(document, line, column);
        }
        finally
        {
            _selectionGate.Release();
        }
    }

    private async Task SelectCoreAsync(EditorDocument document, int? line, int column)
    {
        // Re-selecting the open file must not destroy and rebuild the editor.
        if (ReferenceEquals(Selected, document) && !document.IsImage
            && !document.IsPreviewOnly &&
            Editor.LoadedPath == document.Path)
        {
            if (line is { } revealLine)
            {
                await Editor.RevealAsync(revealLine, column);
            }
            return;
        }
        // The flag is cleared in finally, so a failed switch never leaves saves unable to
        // reselect.
        _switching = true;
        var previous = Selected;
        try
        {
            // Switching away must keep the previous file's changes, saving them first
            // when auto save is on, so nothing is lost or applied to the wrong file.
            if (previous is not null && !previous.IsImage && !ReferenceEquals(previous, document)
                && Editor.LoadedPath == previous.Path)
            {
                var text = await Editor.GetContentAsync();
                if (text is not null)
                {
                    previous.Buffer = text;
                    // A missing file stays dirty even when its text matches, so its content is
                    // still written back.
                    previous.IsDirty = previous.IsMissing || text != previous.SavedText;
                }
                if (previous.IsDirty && !previous.IsMissing && AppServices.Settings.Current.AutoSave)
                {
                    await SaveAsync(previous);
                }
            }
            Selected = document;
            if (document.IsPreviewOnly)
            {
                document.IsEditable = false;
                document.LastWriteTimeUtc = File.GetLastWriteTimeUtc(document.Path);
                Editor.ShowPreviewOnly(EditorOpenPolicy.NotebookPreviewNotice);
                ShowStatus(EditorOpenPolicy.NotebookPreviewNotice);
            }
            else if (document.IsImage)
            {
                Editor.ShowImage(document.Path);
            }
            else
            {
                // An unsaved buffer takes priority over the disk, so switching back to a tab keeps
                // the edits that were not saved.
                var text = document.Buffer ?? await ReadTextAsync(document);
                if (IsDisposed)
                {
                    return;
                }
                // An unreadable file restores the previous selection rather than leaving an empty
                // tab selected.
                if (text is null)
                {
                    Selected = previous;
                    if (previous is null)
                    {
                        Editor.ShowPlaceholder();
                    }
                    return;
                }
                Project.State.EditorViewStates.TryGetValue(document.Path, out var viewState);
                await Editor.ShowTextAsync(document.Path, text, AppServices.Settings.Current.ToAcePreferences(), viewState);
                if (IsDisposed)
                {
                    return;
                }
                await ApplyDocumentAccessAsync(document);
                await Editor.SetBreakpointsAsync(BreakpointsFor(document.Path), DisabledBreakpointsFor(document.Path));
                // Problems keep the other files' positions before and after switching to them.
                await Editor.SetDiagnosticsAsync(Problems);
                await Editor.SetLanguageIntelligenceAsync(Project.State.LanguageServerEnabled && document.IsPython, AppServices.Language.IsAvailable, Interpreter.Executable);
                if (line is { } revealLine)
                {
                    await Editor.RevealAsync(revealLine, column);
                }
            }
            Project.State.SelectedFile = document.Path;
            // Saved on every switch, so the open tabs and the selected tab come back in the same
            // order after a restart.
            Project.State.OpenFiles = [.. Documents.Select(d => d.Path)];
            Project.Save();
        }
        finally
        {
            _switching = false;
        }
    }

    private async Task ApplyDocumentAccessAsync(EditorDocument document)
    {
        // The editor may still be read-only from the previous file, so the mode is reset on every
        // load.
        await Editor.EvaluateAsync("window.editor && window.editor.setReadOnly(" + (document.IsEditable ? "false" : "true") + ")");
        // Any banner left by a previous read-only file is removed before a new one is added.
        await Editor.EvaluateAsync("(() => { let banner = document.getElementById('pyeditor-encoding-notice'); if (banner) banner.remove(); })()");
        if (!document.IsEditable)
        {
            var notice = AppText.F($"Read-only · {document.EncodingName} — This preview preserves the original file. Saving cannot convert its encoding.");
            // The notice is JSON-serialized, which quotes and escapes it as a string literal for
            // the script.
            await Editor.EvaluateAsync("(() => { const b = document.createElement('div'); b.id = 'pyeditor-encoding-notice'; b.textContent = " + JsonSerializer.Serialize(notice) + "; b.style.cssText = 'position:fixed;bottom:0;left:0;right:0;padding:8px;background:#302b17;color:white;z-index:10000;pointer-events:none'; document.body.appendChild(b); })()");
            ShowStatus(notice);
        }
    }

    /// <summary>The stored text when the file cannot be read, so it stays open.</summary>
    private async Task<string?> ReadTextAsync(EditorDocument document)
    {
        if (document.IsPreviewOnly)
        {
            return null;
        }
        // This is set before the read so a failed read can still explain why an undeclared Python
        // file would not open.
        var needsDeclaration = false;
        if (!File.Exists(document.Path))
        {
            // Renamed, moved or deleted outside the app: keep the loaded text so nothing
            // is lost and a save recreates the file.
            if (document.SavedText is { } lost)
            {
                document.IsMissing = true;
                document.IsDirty = true;
                ShowStatus(AppText.F($"{document.Name} was moved or deleted outside Py Editor; its last loaded text is kept. Save to recreate it or close the tab."));
                return document.Buffer ?? lost;
            }
        }
        try
        {
            var bytes = await File.ReadAllBytesAsync(document.Path);
            needsDeclaration = TextFileCodec.RequiresPythonEncodingDeclaration(bytes, document.IsPython);
            var file = TextFileCodec.Decode(bytes, Path.GetExtension(document.Path));
            document.OriginalBytes = bytes;
            document.IsEditable = file.IsEditable;
            document.EncodingName = file.EncodingName;
            // Any CRLF in the file makes CRLF the line ending it is saved with; otherwise LF.
            document.LineEnding = file.Text.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n";
            // Normalized text is the baseline for every later dirty or conflict comparison.
            var text = TextFileCodec.Normalize(file.Text);
            document.SavedText = text;
            document.LastWriteTimeUtc = File.GetLastWriteTimeUtc(document.Path);
            document.IsMissing = false;
            return text;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            document.IsEditable = false;
            var meaning = needsDeclaration
                ? AppText.T(" This Python file has no encoding declaration. Convert it to UTF-8 or add a cp1252 coding declaration before opening it.")
                : "";
            ShowStatus(AppText.F($"Could not open {document.Name}: {error.Message}{meaning}"));
            return null;
        }
    }

    /// <summary>
    /// Rejects a fetched result that is no longer current: the selection or the generation
    /// moved on while it was in flight, so installing it would mix files or undo a change.
    /// </summary>
    private bool IsCurrentFetch(EditorDocument document, string path, int generation) =>
        generation == _changeGeneration && ReferenceEquals(Selected, document) && Editor.LoadedPath == path;

    private async void OnEditorContentChanged()
    {
        var document = Selected;
        if (document is null || !document.IsEditable || Editor.LoadedPath != document.Path)
        {
            return;
        }
        var path = document.Path;
        // Taking a new generation here invalidates any fetch already in flight, including one
        // started by an earlier edit.
        var generation = ++_changeGeneration;
        // Record dirtiness up front so a save that races the fetch below still writes.
        document.IsDirty = true;
        var text = await Editor.GetContentAsync();
        if (!IsCurrentFetch(document, path, generation) || text is null)
        {
            return;
        }
        document.Buffer = text;
        // After the fetch, a file whose text is back to the saved version becomes clean again.
        document.IsDirty = document.IsMissing || text != document.SavedText;
    }

    /// <summary>The document's current text, from the editor when it is showing it.</summary>
    public async Task<string?> TextOfAsync(EditorDocument document)
    {
        // Capture the loaded path now: the editor can show another file by the time the fetch
        // returns, and applying the result then would graft one file's content onto another.
        var path = document.Path;
        if (ReferenceEquals(Selected, document) && Editor.LoadedPath == path)
        {
            // The generation is read before the await, so any edit during the fetch makes the
            // result stale.
            var generation = _changeGeneration;
            var text = await Editor.GetContentAsync();
            if (IsCurrentFetch(document, path, generation) && text is not null)
            {
                return text;
            }
            // The editor still shows this file but its content moved on during the fetch:
            // no stale text is returned.
            if (ReferenceEquals(Selected, document) && Editor.LoadedPath == path)
            {
                return null;
            }
        }
        // A tab that is not shown falls back to its unsaved buffer, then its last read text, then
        // the disk.
        return document.Buffer ?? document.SavedText ?? (File.Exists(path)
            ? TextFileCodec.Normalize(TextFileCodec.Decode(await File.ReadAllBytesAsync(path), Path.GetExtension(path)).Text)
            : null);
    }

    public async Task<bool> SaveAsync(EditorDocument? document = null)
    {
        document ??= Selected;
        if (document is null || !document.IsEditable || document.IsImage)
        {
            return false;
        }
        // An open file changed on disk since it was read: saving would silently replace
        // another process's work, so the difference is shown and the choice is the user's.
        if (File.Exists(document.Path)
            && File.GetLastWriteTimeUtc(document.Path) != document.LastWriteTimeUtc)
        {
            var onDisk = TextFileCodec.Normalize(TextFileCodec.Decode(await File.ReadAllBytesAsync(document.Path), Path.GetExtension(document.Path)).Text);
            // A new timestamp with the same content, as from a touch, is not a conflict and the
            // save goes on.
            if (onDisk != document.SavedText)
            {
                var choice = await _ui.AskExternalChangeAsync(document.Name, saving: true);
                if (choice == ExternalChangeChoice.ReloadFromDisk)
                {
                    await ReloadFromDiskAsync(document);
                    return true;
                }
                if (choice == ExternalChangeChoice.Cancel)
                {
                    return false;
                }
                // Overwrite: the choice stays valid, but the baseline must follow the disk
                // so the later conflict check and the change bar are not fooled.
                document.SavedText = onDisk;
                document.OriginalBytes = await File.ReadAllBytesAsync(document.Path);
            }
        }
        var text = await TextOfAsync(document);
        if (text is null)
        {
            return false;
        }
        // Formatting comes before the write, so the file and the editor end up with the same text.
        if (AppServices.Settings.Current.FormatOnSave && document.IsPython)
        {
            var (formatted, _) = await Tools.FormatAsync(document.Path, text);
            if (formatted is not null && formatted != text)
            {
                text = formatted;
                // A background document takes the formatted text as its buffer.
                if (ReferenceEquals(Selected, document))
                {
                    await Editor.ReplaceContentAsync(formatted);
                }
                else
                {
                    document.Buffer = formatted;
                }
            }
        }
        var path = document.Path;
        try
        {
            TextFileCodec.RequireWritable(path);
            var exists = File.Exists(path);
            // These bytes are the baseline for the check inside Task.Run; any difference found
            // there stops the save.
            var original = exists ? await File.ReadAllBytesAsync(path) : null;
            // Saving compares against the bytes that were loaded, so it is the exact
            // inverse of opening: a file that was only read back is byte-identical.
            var output = original is null
                ? new UTF8Encoding(false, true).GetBytes(text)
                : TextFileCodec.EncodeForSaving(text, original, Path.GetExtension(document.Path));
            // The bytes that will be on disk are decoded right back, so a save never traps
            // the file in the editor, even for a spelling the codec has no distinct name for.
            var savedFile = TextFileCodec.Decode(output, Path.GetExtension(path));
            await Task.Run(() =>
            {
                TextFileCodec.RequireWritable(document.Path);
                // Another process wrote the file while the new bytes were being prepared.
                if (File.Exists(document.Path) != exists
                    || (exists && !File.ReadAllBytes(document.Path).AsSpan().SequenceEqual(original)))
                {
                    throw new IOException(AppText.F($"{document.Name} changed on disk while saving. Try saving again to review the newer version."));
                }
                // The temporary file sits next to the target, on the same volume, so the later
                // Move replaces the target whole instead of leaving a partly written file.
                var temporary = Path.Combine(
                    Path.GetDirectoryName(document.Path)!,
                    $".{document.Name}.{Guid.NewGuid():N}.tmp");
                try
                {
                    File.WriteAllBytes(temporary, output);
                    // The history is recorded from the old file on disk before it is replaced.
                    PreserveLocalHistory(document.Path, text);
                    File.Move(temporary, document.Path, true);
                }
                finally
                {
                    // After a good move the temporary file is gone; this cleans up only when the
                    // write or the move failed.
                    if (File.Exists(temporary))
                    {
                        File.Delete(temporary);
                    }
                }
            });
            // async writes offload, so the editor may have changed while the bytes were
            // being written.
            var splicedText = await TextOfAsync(document) ?? document.Buffer ?? text;
            document.OriginalBytes = output;
            document.EncodingName = savedFile.EncodingName;
            document.IsEditable = savedFile.IsEditable;
            document.Buffer = splicedText;
            document.SavedText = text;
            document.IsMissing = false;
            document.IsDirty = splicedText != text;
            document.LastExternalNoticeTimeUtc = null;
            document.LastWriteTimeUtc = File.GetLastWriteTimeUtc(path);
            // During a switch the gate is held, so calling SelectAsync here would wait on the
            // caller.
            if (!_switching)
            {
                await SelectAsync(document);
            }
            Project.State.OpenFiles = [.. Documents.Select(d => d.Path)];
            Project.State.SelectedFile = Selected?.Path;
            Project.Save();
            ShowStatus(AppText.F($"Saved {document.Name}"));
            DocumentSaved?.Invoke(document.Path);
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return await HandleSaveFailureAsync(document, error);
        }
    }

    /// <summary>Reports a failed save and, for the shown tab, offers to keep the work under another name.</summary>
    private async Task<bool> HandleSaveFailureAsync(EditorDocument document, Exception error)
    {
        var drive = Path.GetPathRoot(document.Path);
        var reason = SaveFailureMessage.Describe(
            document.Path, error, drive is not null && Directory.Exists(drive));
        ShowStatus(AppText.F($"Could not save {document.Name}: {reason}"));
        if (ReferenceEquals(Selected, document))
        {
            // Choosing another name keeps the work, leaving the original file untouched.
            if (await _ui.OfferSaveAsAsync(document.Name, reason) is { } elsewhere)
            {
                return await SaveAsAsync(document, elsewhere);
            }
        }
        else
        {
            // The tab moved on; without this the failure would vanish silently.
            _ui.ShowError(AppText.F($"Could not save {document.Name}"), reason);
        }
        return false;
    }

    /// <summary>Writes a document under a new name, leaving its original file untouched.</summary>
    public async Task<bool> SaveAsAsync(EditorDocument document, string target)
    {
        if (!document.IsEditable || document.IsImage)
        {
            return false;
        }
        target = Path.GetFullPath(target);
        // Saving to its own path is an ordinary save, with the conflict check.
        if (ProjectPaths.PathsEqual(document.Path, target))
        {
            return await SaveAsync(document);
        }
        // Replacing the file of another open tab would leave that tab on stale text.
        if (Documents.Any(d => !ReferenceEquals(d, document) && ProjectPaths.PathsEqual(d.Path, target)))
        {
            _ui.ShowError(AppText.T("Could not save file"), AppText.T("The destination is already open. Close its tab before replacing it."));
            return false;
        }
        var text = await TextOfAsync(document);
        if (text is null)
        {
            return false;
        }
        try
        {
            TextFileCodec.RequireWritable(target);
            // The document may be a renamed, brand new file: the encoding is inherited from
            // the file it was loaded from, or from the bytes it was read as when that file is
            // locked, and new files are UTF-8 with no BOM.
            byte[]? source = null;
            try
            {
                if (File.Exists(document.Path))
                {
                    source = await File.ReadAllBytesAsync(document.Path);
                }
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                source = document.OriginalBytes;
            }
            var bytes = source is null
                ? new UTF8Encoding(false, true).GetBytes(text)
                : TextFileCodec.EncodeForSaving(text, source, Path.GetExtension(document.Path));
            var savedFile = TextFileCodec.Decode(bytes, Path.GetExtension(target));
            var temporary = Path.Combine(Path.GetDirectoryName(target)!, $".{Path.GetFileName(target)}.{Guid.NewGuid():N}.tmp");
            try
            {
                await File.WriteAllBytesAsync(temporary, bytes);
                // Checked again after the write, since the target can become read-only while the
                // temporary file is written.
                TextFileCodec.RequireWritable(target);
                PreserveLocalHistory(target, text);
                File.Move(temporary, target, true);
            }
            finally
            {
                if (File.Exists(temporary))
                {
                    File.Delete(temporary);
                }
            }
            // The editor may have changed while the bytes were being written (above).
            var splicedText = await TextOfAsync(document) ?? document.Buffer ?? text;
            // The rename comes after the write, so a failed write leaves the document on its old
            // path.
            document.Rename(target);
            document.OriginalBytes = bytes;
            document.EncodingName = savedFile.EncodingName;
            document.IsEditable = savedFile.IsEditable;
            document.Buffer = splicedText;
            document.SavedText = text;
            document.IsMissing = false;
            document.IsDirty = splicedText != text;
            document.LastExternalNoticeTimeUtc = null;
            document.LastWriteTimeUtc = File.GetLastWriteTimeUtc(target);
            if (!_switching)
            {
                await SelectAsync(document);
            }
            Project.State.OpenFiles = [.. Documents.Select(d => d.Path)];
            Project.State.SelectedFile = Selected?.Path;
            Project.Save();
            ShowStatus(AppText.F($"Saved {document.Name}"));
            DocumentSaved?.Invoke(document.Path);
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            _ui.ShowError(AppText.F($"Could not save {Path.GetFileName(target)}"), error.Message);
            return false;
        }
    }


    /// <summary>The text just replaced is recoverable, not only the newest save.</summary>
    private void PreserveLocalHistory(string path, string updatedText)
    {
        try
        {
            if (!File.Exists(path))
            {
                return;
            }
            var previous = TextFileCodec.Normalize(TextFileCodec.Decode(File.ReadAllBytes(path), Path.GetExtension(path)).Text);
            // Identical text adds no history entry, so repeated saves do not fill the history.
            if (previous != updatedText)
            {
                AppServices.History.Record(previous, path, Project.Root);
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            Log.Error("Local History could not record " + path, error);
        }
    }

    /// <summary>Puts one earlier version into the editor without discarding later versions.</summary>
    public async Task RestoreFromHistoryAsync(EditorDocument document, LocalHistorySnapshot snapshot)
    {
        if (!document.IsEditable || document.IsPreviewOnly)
        {
            return;
        }
        var content = await Task.Run(() => AppServices.History.Content(snapshot.ContentHash, document.Path, Project.Root));
        // The document is shown first, so the replacement goes into its own editor and can be
        // undone there.
        await SelectAsync(document);
        await Editor.ReplaceContentAsync(content);
        ShowStatus(AppText.F($"Restored {document.Name} from {snapshot.SavedAt.LocalDateTime:g}. Save to keep it; Ctrl+Z undoes the restore."));
    }

    public async Task<bool> SaveAllAsync()
    {
        var ok = true;
        foreach (var document in Documents.Where(d => d.IsDirty).ToList())
        {
            // Every dirty document is tried even after one fails; the result is true only when all
            // of them saved.
            ok &= await SaveAsync(document);
        }
        return ok;
    }

    /// <summary>Reorders a tab; the saved order of open files follows.</summary>
    public bool MoveDocument(EditorDocument document, int destination)
    {
        var paths = Documents.Select(d => d.Path).ToList();
        // The path list is checked and reordered first; the tabs move only when the move is valid,
        // so both orders stay the same.
        if (!OpenFileOrder.Move(paths, document.Path, destination))
        {
            return false;
        }
        Documents.Move(Documents.IndexOf(document), destination);
        Project.State.OpenFiles = paths;
        Project.Save();
        return true;
    }

    /// <summary>False when the user cancels closing a modified document.</summary>
    public async Task<bool> CloseAsync(EditorDocument document)
    {
        if (document.IsDirty)
        {
            var save = await _ui.AskSaveAsync(document.Name);
            // Null means cancel; false means discard without saving.
            if (save is null)
            {
                return false;
            }
            if (save == true && !await SaveAsync(document))
            {
                return false;
            }
        }
        var index = Documents.IndexOf(document);
        Documents.Remove(document);
        if (ReferenceEquals(Selected, document))
        {
            Selected = null;
            if (Documents.Count > 0)
            {
                // The clamp picks the tab that took the closed one's place, or the new last tab.
                await SelectAsync(Documents[Math.Clamp(index, 0, Documents.Count - 1)]);
            }
            else
            {
                Editor.ShowPlaceholder();
            }
        }
        Project.State.OpenFiles = [.. Documents.Select(d => d.Path)];
        Project.Save();
        return true;
    }

    /// <summary>False when the user cancels while sorting out unsaved changes.</summary>
    public async Task<bool> ConfirmCloseAllAsync()
    {
        // Each dirty document is shown before its prompt, so the user sees what is being asked
        // about.
        foreach (var document in Documents.Where(d => d.IsDirty).ToList())
        {
            await SelectAsync(document);
            var save = await _ui.AskSaveAsync(document.Name);
            if (save is null)
            {
                return false;
            }
            if (save == true && !await SaveAsync(document))
            {
                return false;
            }
        }
        return true;
    }

    public async Task RestoreOpenFilesAsync()
    {
        // A project gathers at most this many documents, so a corrupted state file
        // cannot materialize an unbounded number from the disk.
        foreach (var path in Project.State.OpenFiles.Where(File.Exists).Take(20))
        {
            if (!Documents.Any(d => ProjectPaths.PathsEqual(d.Path, path)))
            {
                Documents.Add(new EditorDocument(path));
            }
        }
        // A tab whose file went away is dropped instead of going blank.
        var saved = Project.State.SelectedFile;
        var selected = (saved is { Length: > 0 } ? Documents.FirstOrDefault(d => ProjectPaths.PathsEqual(d.Path, saved)) : null)
            ?? Documents.FirstOrDefault();
        if (selected is not null)
        {
            await SelectAsync(selected);
        }
        else if (ProjectDiscovery.Discover(Project.Root).EntryPoints.FirstOrDefault() is { } entry)
        {
            // With no tab to restore, the project's first entry point is opened.
            await OpenFileAsync(ProjectPaths.Resolve(entry, Project.Root));
        }
    }

    /// <summary>Copies a file or folder into the project, giving it a free name and selecting it.</summary>
    public async Task<string> ImportItemAsync(string source, string directory)
    {
        if (!EnsureProjectFolder())
        {
            throw new DirectoryNotFoundException(ProjectLocation.MissingMessage);
        }
        var destination = await Task.Run(() => ProjectImport.Copy(source, directory, Project.Root));
        FilesChanged?.Invoke([destination]);
        ShowStatus(AppText.F($"Imported {Path.GetFileName(destination)}"));
        return destination;
    }

    public string CreateFile(string directory, string name)
    {
        if (!EnsureProjectFolder())
        {
            throw new DirectoryNotFoundException(ProjectLocation.MissingMessage);
        }
        var path = Path.Combine(directory, name);
        // A folder with the same name also blocks the new file.
        if (File.Exists(path) || Directory.Exists(path))
        {
            throw new IOException(AppText.F($"{name} already exists."));
        }
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, ProjectTemplates.NewFileContent(name));
        return path;
    }

    public string CreateFolder(string directory, string name)
    {
        if (!EnsureProjectFolder())
        {
            throw new DirectoryNotFoundException(ProjectLocation.MissingMessage);
        }
        var path = Path.Combine(directory, name);
        if (File.Exists(path) || Directory.Exists(path))
        {
            throw new IOException(AppText.F($"{name} already exists."));
        }
        Directory.CreateDirectory(path);
        return path;
    }

    public Task RenameAsync(string path, string newName) =>
        MovePathAsync(path, Path.Combine(Path.GetDirectoryName(path)!, newName));

    public Task MoveAsync(string path, string destinationDirectory) =>
        MovePathAsync(path, Path.Combine(destinationDirectory, Path.GetFileName(path)));

    private async Task MovePathAsync(string path, string target)
    {
        path = ProjectPaths.Normalize(path);
        target = ProjectPaths.Normalize(target);
        if (ProjectPaths.PathsEqual(target, path))
        {
            return;
        }
        // Moving a folder into itself or into one of its descendants is refused before any change.
        if (Directory.Exists(path) && ProjectPaths.IsInside(target, path))
        {
            throw new IOException(AppText.T("A folder cannot be moved into itself."));
        }
        // Checked before waiting on the gate: a move started during a switch would otherwise run
        // against a half-loaded editor.
        if (_switching)
        {
            throw new IOException(AppText.T("Wait for the editor to finish switching files before moving a file."));
        }
        await _selectionGate.WaitAsync();
        _switching = true;
        var selected = Selected;
        var selectedMoved = selected is not null &&
            (ProjectPaths.PathsEqual(selected.Path, path) || ProjectPaths.IsInside(selected.Path, path));
        try
        {
            // The shown file's current text is taken before the move, so unsaved edits come along
            // to the new path.
            if (selectedMoved && selected is not null && !selected.IsImage
                && Editor.LoadedPath == selected.Path)
            {
                var text = await TextOfAsync(selected) ?? throw new IOException(AppText.T("The editor changed while preparing the move. Try again."));
                selected.Buffer = text;
                selected.IsDirty = selected.IsMissing || text != selected.SavedText;
            }
            if (Directory.Exists(path))
            {
                Directory.Move(path, target);
            }
            else
            {
                File.Move(path, target);
            }
            // Collected before RemapPaths rewrites the keys, so both the old and the new paths can
            // be reported.
            var breakpointPaths = Project.State.Breakpoints.Keys
                .Where(p => ProjectPaths.PathsEqual(p, path) || ProjectPaths.IsInside(p, path))
                .ToList();
            MoveHistory(path, target);
            Project.State.RemapPaths(path, target);
            foreach (var pair in _editorPathAliases.ToList())
            {
                if (ProjectPaths.PathsEqual(pair.Value, path))
                {
                    _editorPathAliases[pair.Key] = target;
                }
                else if (ProjectPaths.IsInside(pair.Value, path))
                {
                    // The old folder prefix is swapped for the target; for example, with path "a"
                    // and target "b", "a\x.py" becomes "b\x.py".
                    _editorPathAliases[pair.Key] = target + pair.Value[path.Length..];
                }
            }
            foreach (var document in Documents)
            {
                var oldPath = document.Path;
                var newPath = ProjectPaths.PathsEqual(oldPath, path)
                    ? target
                    : ProjectPaths.IsInside(oldPath, path) ? target + oldPath[path.Length..] : null;
                if (newPath is not null)
                {
                    // An alias for the new path would now point the file to itself, so it is
                    // removed.
                    _editorPathAliases.Remove(newPath);
                    _editorPathAliases[oldPath] = newPath;
                    document.Rename(newPath);
                    // Renaming is ordinary file work, unlike the user closing or deleting a selected file.
                    document.IsMissing = false;
                }
            }
            Project.State.OpenFiles = [.. Documents.Select(d => d.Path)];
            Project.State.SelectedFile = Selected?.Path;
            Project.Save();
            var changedPaths = breakpointPaths.Concat(breakpointPaths
                .Select(p => ProjectPaths.PathsEqual(p, path) ? target : target + p[path.Length..]))
                .Distinct(ProjectPaths.PathComparer)
                .ToList();
            if (BreakpointPathsChanged is { } handlers)
            {
                // Each handler is awaited in turn, so every one finishes before BreakpointsChanged
                // is raised.
                foreach (Func<IReadOnlyList<string>, Task> handler in handlers.GetInvocationList())
                {
                    await handler(changedPaths);
                }
            }
            BreakpointsChanged?.Invoke();
        }
        finally
        {
            _switching = false;
            _selectionGate.Release();
        }
        // This runs after the gate is released, since SelectAsync takes the gate.
        if (selectedMoved && selected is not null && ReferenceEquals(Selected, selected))
        {
            // The editor's loaded path is still the old one; showing the file again
            // reloads it at its new path so its breakpoints stay accurate.
            await SelectAsync(selected);
            await Editor.SetBreakpointsAsync(BreakpointsFor(selected.Path), DisabledBreakpointsFor(selected.Path));
        }
    }

    private void MoveHistory(string source, string destination)
    {
        try
        {
            AppServices.History.MoveHistory(source, destination, Project.Root);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            Log.Error("Local History could not follow a move", error);
        }
    }

    public async Task DeleteAsync(string path)
    {
        foreach (var document in Documents.Where(d => ProjectPaths.PathsEqual(d.Path, path) || ProjectPaths.IsInside(d.Path, path)).ToList())
        {
            // Cleared so closing does not ask to save a file that is about to be deleted.
            document.IsDirty = false;
            await CloseAsync(document);
        }
        await Task.Run(() =>
        {
            if (Directory.Exists(path))
            {
                Microsoft.VisualBasic.FileIO.FileSystem.DeleteDirectory(
                    path,
                    Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                    Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
            }
            else
            {
                Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(
                    path,
                    Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                    Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
            }
        });
    }

    /// <summary>Queues a changed project path; Git internals other than HEAD and index are ignored.</summary>
    private void QueueFilesChanged(string path)
    {
        if (IsDisposed)
        {
            return;
        }
        // Only those VCS control files are relevant: commits, staging and ref moves.
        if (path.Contains(Path.DirectorySeparatorChar + ".git" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            && !path.EndsWith("HEAD", StringComparison.OrdinalIgnoreCase)
            && !path.EndsWith("index", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        lock (_pendingChanges)
        {
            _pendingChanges.Add(path);
        }
        _filesChangedTimer.Trigger();
    }

    private async Task ReloadFromDiskAsync(EditorDocument document)
    {
        var path = document.Path;
        // A file the policy will not load is reset to a read-only preview, and every text baseline
        // is cleared.
        if (!EditorOpenPolicy.ShouldLoadInEditor(path, new FileInfo(path).Length))
        {
            document.IsPreviewOnly = true;
            document.IsEditable = false;
            document.IsDirty = false;
            document.IsMissing = false;
            document.OriginalBytes = null;
            document.Buffer = document.SavedText = null;
            document.LastWriteTimeUtc = File.GetLastWriteTimeUtc(path);
            if (ReferenceEquals(Selected, document))
            {
                Editor.ShowPreviewOnly(EditorOpenPolicy.NotebookPreviewNotice);
                OnPropertyChanged(nameof(Selected));
            }
            return;
        }
        var generation = _changeGeneration;
        var bytes = await File.ReadAllBytesAsync(path);
        var file = TextFileCodec.Decode(bytes, Path.GetExtension(path));
        // An edit during the read, a rename, or a closed tab makes the read stale, so the path is
        // queued for another pass.
        if (generation != _changeGeneration || document.Path != path || !Documents.Contains(document))
        {
            QueueFilesChanged(path);
            return;
        }
        var text = TextFileCodec.Normalize(file.Text);
        document.OriginalBytes = bytes;
        document.EncodingName = file.EncodingName;
        document.IsEditable = file.IsEditable;
        document.SavedText = text;
        document.LastWriteTimeUtc = File.GetLastWriteTimeUtc(path);
        document.IsMissing = false;
        document.Buffer = text;
        // Only the shown editor gets the new text; other tabs pick it up from the buffer when they
        // are selected.
        if (ReferenceEquals(Selected, document) && Editor.LoadedPath == path)
        {
            await Editor.ReplaceContentAsync(text);
            await ApplyDocumentAccessAsync(document);
        }
        document.IsDirty = false;
        document.LastExternalNoticeTimeUtc = null;
    }

    /// <summary>Either offers to keep or discard the document, or reloads it at once when it is clean.</summary>
    private async void OnFilesChanged()
    {
        foreach (var document in Documents.Where(d => !d.IsImage).ToList())
        {
            var path = document.Path;
            if (!File.Exists(path))
            {
                // A preview holds no text of the user's, so a missing preview file needs nothing.
                if (document.IsPreviewOnly)
                {
                    continue;
                }
                document.IsMissing = true;
                OnPropertyChanged(nameof(Selected));
                if (document.IsDirty)
                {
                    document.LastExternalNoticeTimeUtc = null;
                    ShowStatus(AppText.F($"{document.Name} was renamed, moved or deleted outside Py Editor. The open tab keeps your work: use Save As to choose a new project file."));
                }
                continue;
            }
            var changed = File.GetLastWriteTimeUtc(path);
            // Nothing on disk moved since the file was read or saved.
            if (changed == document.LastWriteTimeUtc)
            {
                continue;
            }
            if (document.IsDirty)
            {
                // The same external change is reported only once while the user's edits stay
                // unsaved.
                if (document.LastExternalNoticeTimeUtc == changed)
                {
                    continue;
                }
                // A file another program still writes, locks or has just deleted waits for its next change.
                byte[] bytes;
                try
                {
                    bytes = await File.ReadAllBytesAsync(path);
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException)
                {
                    continue;
                }
                var file = TextFileCodec.Decode(bytes, Path.GetExtension(path));
                var text = TextFileCodec.Normalize(file.Text);
                document.LastExternalNoticeTimeUtc = changed;
                // When the disk already matches the editor there is nothing to resolve, so the
                // prompt is skipped.
                if (text == await TextOfAsync(document))
                {
                    OnPropertyChanged(nameof(Selected));
                    continue;
                }
                var choice = await _ui.AskExternalChangeAsync(document.Name, saving: false);
                if (choice == ExternalChangeChoice.Overwrite)
                {
                    // The user's choice stands: record the moved-on disk version so the
                    // later save does not ask about the same change again.
                    document.OriginalBytes = bytes;
                    document.SavedText = text;
                    document.LastWriteTimeUtc = changed;
                    document.LastExternalNoticeTimeUtc = null;
                }
                else if (choice == ExternalChangeChoice.ReloadFromDisk)
                {
                    try
                    {
                        await ReloadFromDiskAsync(document);
                    }
                    catch (Exception error) when (error is IOException or UnauthorizedAccessException)
                    {
                    }
                }
                continue;
            }
            // Changes by other tools apply at once: the idle project has nothing of
            // the user's to lose. A file that cannot be read yet waits for its next change.
            try
            {
                await ReloadFromDiskAsync(document);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
            }
        }
        // The paths are drained only after the documents are handled, so paths queued meanwhile
        // wait for the next run.
        string[] changedPaths;
        lock (_pendingChanges)
        {
            changedPaths = [.. _pendingChanges];
            _pendingChanges.Clear();
        }
        // Outside-of-the-app changes to folders or other project files.
        FilesChanged?.Invoke(changedPaths);
        _ = RefreshGitAsync();
    }

    public async Task RefreshGitAsync()
    {
        if (!Git.IsAvailable)
        {
            return;
        }
        var status = await Task.Run(() => Git.StatusAsync());
        // Status is computed off the UI thread, then assigned through Post so bindings update on
        // the UI thread.
        Post(() => GitStatus = status);
    }

    /// <summary>Replaces one source's problems, for incremental lint reports.</summary>
    public void SetDiagnostics(string source, IEnumerable<Diagnostic> diagnostics)
    {
        // The list for one source replaces that source's earlier list; other sources stay as they
        // were.
        _diagnosticsBySource[source] = [.. diagnostics];
        // Problems are sorted by file, without case, then by line and column.
        Problems = _diagnosticsBySource.Values.SelectMany(d => d)
            .OrderBy(d => d.File, StringComparer.OrdinalIgnoreCase).ThenBy(d => d.Line).ThenBy(d => d.Column).ToList();
        ProblemsChanged?.Invoke();
        Editor.SetDiagnosticsAsync(Problems);
    }

    /// <summary>Empties the Problems panel, so a rerun starts from a clean list.</summary>
    public void ClearDiagnostics()
    {
        _diagnosticsBySource.Clear();
        Problems = [];
        ProblemsChanged?.Invoke();
        Editor.SetDiagnosticsAsync([]);
    }

    /// <summary>The lines with a breakpoint, in order, for the editor panel.</summary>
    public IReadOnlyList<BreakpointSpec> BreakpointSpecsFor(string path) =>
        Project.State.Breakpoints.TryGetValue(path, out var breakpoints) ? breakpoints : [];

    public IReadOnlyList<int> BreakpointsFor(string path) =>
        BreakpointSpecsFor(path).Select(b => b.Line).ToArray();

    /// <summary>The lines whose breakpoint is disabled.</summary>
    public IReadOnlyList<int> DisabledBreakpointsFor(string path) =>
        BreakpointSpecsFor(path).Where(b => !b.Enabled).Select(b => b.Line).ToArray();

    /// <summary>Every breakpoint of a project file that still exists.</summary>
    public Dictionary<string, IReadOnlyList<BreakpointSpec>> AllBreakpoints() =>
        Project.State.Breakpoints.Where(b => b.Value.Count > 0 && File.Exists(b.Key))
            .ToDictionary(b => b.Key, b => (IReadOnlyList<BreakpointSpec>)b.Value.ToArray(), ProjectPaths.PathComparer);

    /// <summary>The editor's gutter click: add or remove a breakpoint, then show the change.</summary>
    private void OnBreakpointToggled(int line)
    {
        if (Selected is not { } document || line < 1)
        {
            return;
        }
        if (!Project.State.Breakpoints.TryGetValue(document.Path, out var lines))
        {
            // A file's first breakpoint creates its list.
            Project.State.Breakpoints[document.Path] = lines = [];
        }
        // A click on an existing breakpoint removes it; otherwise a new enabled one is added at
        // that line.
        if (lines.RemoveAll(b => b.Line == line) == 0)
        {
            lines.Add(new BreakpointSpec(line));
        }
        lines.Sort((a, b) => a.Line.CompareTo(b.Line));
        if (lines.Count == 0)
        {
            // An empty list is removed, so the saved state holds only files with breakpoints.
            Project.State.Breakpoints.Remove(document.Path);
        }
        Project.Save();
        BreakpointsChanged?.Invoke();
    }

    public Task ToggleBreakpointEnabled(string path, int line) =>
        UpdateBreakpointAsync(path, line, breakpoint => breakpoint with { Enabled = !breakpoint.Enabled });

    public Task SetBreakpointCondition(string path, int line, string? condition) =>
        UpdateBreakpointAsync(path, line, breakpoint => breakpoint.WithCondition(condition));

    /// <summary>
    /// A line with no breakpoint is ignored rather than creating one.
    /// </summary>
    private Task UpdateBreakpointAsync(string path, int line, Func<BreakpointSpec, BreakpointSpec> update) =>
        BreakpointSpecsFor(path).FirstOrDefault(b => b.Line == line) is { } breakpoint
            ? SetBreakpointAsync(path, update(breakpoint))
            : Task.CompletedTask;

    /// <summary>Replaces one full breakpoint record and updates every live view of its file.</summary>
    public async Task SetBreakpointAsync(string path, BreakpointSpec breakpoint)
    {
        if (breakpoint.Line < 1)
        {
            return;
        }
        if (!Project.State.Breakpoints.TryGetValue(path, out var lines))
        {
            Project.State.Breakpoints[path] = lines = [];
        }
        // At most one breakpoint per line: the old record on that line is replaced.
        lines.RemoveAll(b => b.Line == breakpoint.Line);
        lines.Add(breakpoint);
        lines.Sort((a, b) => a.Line.CompareTo(b.Line));
        Project.Save();
        BreakpointsChanged?.Invoke();
        if (Selected is { } selected && ProjectPaths.PathsEqual(selected.Path, path))
        {
            await Editor.SetBreakpointsAsync(BreakpointsFor(path), DisabledBreakpointsFor(path));
        }
    }

    /// <summary>The Break toggle: the breakpoint joins or leaves the selected line.</summary>
    public async Task ToggleBreakpointAsync(int line)
    {
        OnBreakpointToggled(line);
        if (Selected is { } document)
        {
            await Editor.SetBreakpointsAsync(BreakpointsFor(document.Path), DisabledBreakpointsFor(document.Path));
        }
    }

    private async Task HandleLanguageRequestAsync(JsonElement request)
    {
        if (Selected is not { } document)
        {
            return;
        }
        string feature = request.TryGetProperty("feature", out var f) ? f.GetString() ?? "" : "";
        string? requestId = request.TryGetProperty("requestID", out var r) ? r.GetString() : null;
        // A missing line or column becomes 0.
        int line = request.TryGetProperty("line", out var l) ? l.GetInt32() : 0;
        int column = request.TryGetProperty("column", out var c) ? c.GetInt32() : 0;
        string? newName = request.TryGetProperty("newName", out var n) && n.ValueKind == JsonValueKind.String ? n.GetString() : null;
        var content = request.TryGetProperty("content", out var body) ? AceBridge.FromBase64(body.GetString() ?? "") : "";
        // Both spellings map to the single "completion" feature sent to the language service.
        bool isCompletion = feature is "completion" or "completions";
        var path = document.Path;
        // The path is captured before the await, so the results belong to the tab that asked even
        // if the selection changes.
        var result = await Task.Run(() => AppServices.Language.RequestAsync(isCompletion ? "completion" : feature, Project.Root, path, content, line, column, newName, Interpreter.Executable, Interpreter.UsesBundledRuntime));
        if (Environment.GetEnvironmentVariable("PYEDITOR_AUTOMATION") == "1")
        {
            Log.Info($"Language {feature} at {line}:{column}: ok={result.Ok} defs={result.Definitions.Count} refs={result.References.Count} completions={result.Completions.Count} hover={result.Hover?.Length} err={result.Stderr.Split('\n')[0]}");
        }
        if (isCompletion)
        {
            // Lost completion races must not revive the replaced Ace popup.
            if (requestId is not null)
            {
                // A failed lookup sends an empty list, so the popup closes rather than waiting.
                await Editor.SendCompletionsAsync(requestId, result.Ok ? result.Completions : []);
            }
            return;
        }
        if (!result.Ok)
        {
            await Editor.ShowHoverAsync(AppServices.Language.IsAvailable ? AppText.F($"{FeatureName(feature)} could not be answered.\n{result.Stderr.Split('\n').FirstOrDefault()}") : AppText.T("The bundled Pyright language server is not installed."));
            return;
        }
        switch (feature)
        {
            case "hover":
                await Editor.ShowHoverAsync(string.IsNullOrWhiteSpace(result.Hover) ? AppText.T("No documentation found.") : result.Hover.Trim());
                break;
            case "definition":
                if (result.Definitions.FirstOrDefault() is { } target)
                {
                    await OpenFileAsync(target.FilePath, target.Line, target.Column);
                }
                else
                {
                    await Editor.ShowHoverAsync(AppText.T("No definition found."));
                }
                break;
            case "references":
                // The findings belong to the tab that asked: the dialog click that consumes
                // them must still see that tab, not whatever is selected by then.
                ReferencesFound?.Invoke(path, result.References);
                break;
            case "rename":
                if (result.ChangedFiles.Count == 0)
                {
                    await Editor.ShowHoverAsync(AppText.T("No rename edits were returned. The symbol may not be renameable."));
                    break;
                }
                foreach (var changed in result.ChangedFiles)
                {
                    var open = Documents.FirstOrDefault(d => ProjectPaths.PathsEqual(d.Path, changed.FilePath));
                    if (open is not null)
                    {
                        // The buffer is dropped so the edited file is read again from disk. Rope
                        // rewrote the asking tab from its text; unsaved edits in another tab are lost.
                        open.Buffer = null;
                        open.IsDirty = false;
                        if (ReferenceEquals(Selected, open) && await ReadTextAsync(open) is { } text)
                        {
                            await Editor.ReplaceContentAsync(text);
                        }
                        open.IsDirty = false;
                    }
                }
                ShowStatus(AppText.F($"Renamed to {newName}: {result.ChangedFiles.Sum(c => c.EditCount)} edits across {result.ChangedFiles.Count} files"));
                break;
        }
    }

    private static string FeatureName(string feature) => feature switch
    {
        "definition" => AppText.T("Go to Definition"),
        "references" => AppText.T("Find References"),
        "rename" => AppText.T("Rename Symbol"),
        "hover" => AppText.T("Quick Documentation"),
        _ => AppText.T("Language request")
    };

    private void OnSettingsChanged(object? sender, AppSettings settings) =>
        Post(() => _ = Editor.UpdatePreferencesAsync(settings.ToAcePreferences()));

    public void RequestReveal(string path, int line) => RevealRequested?.Invoke(path, line);

    public bool IsDisposed { get; private set; }
    /// <summary>
    /// 20 × 1024 × 1024 = 20,971,520 bytes, the 20 MB named in the open refusal message.
    /// </summary>
    private const long MaxEditorBytes = 20 * 1024 * 1024;
    private readonly SynchronizationContext _context;
    private readonly IWorkspaceUi _ui;
    private readonly FileSystemWatcher? _watcher;
    private readonly FileSystemWatcher? _rootWatcher;

    public void Dispose()
    {
        // Set first so watcher callbacks and pending opens that are still running stop early.
        IsDisposed = true;
        AppServices.Settings.Changed -= OnSettingsChanged;
        _watcher?.Dispose();
        _rootWatcher?.Dispose();
        _filesChangedTimer.Dispose();
    }
}
