/*
 * Ties one project folder to an editor host. Opening or switching tabs reads and decodes files
 * into EditorDocument objects, parks unsaved text in Buffer when a tab is left, and writes saves
 * through a temp file in the same folder. Watcher events from background threads are queued under
 * a lock and debounced on the dispatcher, then reload clean tabs and refresh the Git status.
 * Diagnostics from several sources are merged into one sorted Problems list, and breakpoints live
 * in Project.State and are saved with it. Editor language requests go to the language service, and
 * the answers come back as hovers, navigation, completions or reloaded files.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Media;
using PyEditor.App.Services;
using PyEditor.Core.Diagnostics;
using PyEditor.Core.Editor;
using PyEditor.Core.Git;
using PyEditor.Core.Projects;
using PyEditor.Core.Python;
using PyEditor.Core.Settings;
using PyEditor.Core.Tools;

namespace PyEditor.App.Views;

/// <summary>
/// All state and behaviour of one open folder: its documents, the interpreter and Git working
/// tree that belong to it, its file watcher and the editor instance showing its content.
/// </summary>
public sealed partial class WorkspaceModel : ObservableObject, IDisposable
{
    /// <summary>Refuse to load build artefacts, databases and similar accidents in a text editor.</summary>
    private const long MaxEditorBytes = 20 * 1024 * 1024;

    /// <summary>
    /// UI-thread queue; watcher callbacks and background work reach observable state only through
    /// TryEnqueue on it.
    /// </summary>
    private readonly DispatcherQueue _dispatcher;
    /// <summary>
    /// Left unassigned (null) when creation fails in the catch below, which is why Dispose uses the
    /// null-conditional call.
    /// </summary>
    private readonly FileSystemWatcher _watcher;
    /// <summary>
    /// One-shot timer; every queued change restarts it, so OnFilesChanged runs 400 ms after the
    /// last event of a burst.
    /// </summary>
    private readonly DispatcherQueueTimer _filesChangedTimer;
    /// <summary>
    /// Keyed by source name; each SetDiagnostics call replaces only its own entry.
    /// </summary>
    private readonly Dictionary<string, List<Diagnostic>> _diagnosticsBySource = new();
    /// <summary>Paths changed on disk since the last refresh, so external edits can reload their open buffers.</summary>
    private readonly HashSet<string> _pendingChanges = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Set while SelectAsync is mid-switch; a second call during that window returns at once and is
    /// not queued.
    /// </summary>
    private bool _switching;
    /// <summary>
    /// Created on the first edit of a dirty tab and reused for every later edit.
    /// </summary>
    private DispatcherQueueTimer? _cleanCheck;

    public WorkspaceModel(ProjectStore project, EditorHost editor, DispatcherQueue dispatcher)
    {
        Project = project;
        Editor = editor;
        _dispatcher = dispatcher;
        // Git and the interpreter are set up before the editor events are wired, because
        // SelectAsync, Tools and language requests dereference Interpreter with the null-forgiving
        // operator.
        Git = new GitClient(project.Root);
        RefreshInterpreter();

        _filesChangedTimer = dispatcher.CreateTimer();
        _filesChangedTimer.Interval = TimeSpan.FromMilliseconds(400);
        // Non-repeating, so Stop and Start in QueueFilesChanged act as a restartable delay rather
        // than a periodic poll.
        _filesChangedTimer.IsRepeating = false;
        _filesChangedTimer.Tick += (_, _) => OnFilesChanged();

        try
        {
            _watcher = new FileSystemWatcher(project.Root)
            {
                IncludeSubdirectories = true,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite,
                InternalBufferSize = 64 * 1024,
            };
            // Created, Deleted and Changed share one handler; for Renamed only the new path
            // (e.FullPath) is queued.
            FileSystemEventHandler handler = (_, e) => QueueFilesChanged(e.FullPath);
            _watcher.Created += handler;
            _watcher.Deleted += handler;
            _watcher.Changed += handler;
            _watcher.Renamed += (_, e) => QueueFilesChanged(e.FullPath);
            // A buffer overflow loses individual events, so the project root itself is queued to
            // make subscribers of FilesChanged refresh broadly.
            _watcher.Error += (_, _) => QueueFilesChanged(project.Root);
            _watcher.EnableRaisingEvents = true;
        }
        catch (Exception exception) when (exception is IOException or ArgumentException or UnauthorizedAccessException)
        {
            // The workspace keeps working without a watcher; external edits are then not detected.
            Log.Error("File watcher unavailable", exception);
        }

        editor.ContentChanged += OnEditorContentChanged;
        editor.StatusChanged += status => EditorStatusChanged?.Invoke(status);
        // View states are only stored in memory here; they reach disk on the next Project.Save,
        // for example on a tab switch.
        editor.ViewStateChanged += (path, state) => Project.State.EditorViewStates[path] = state;
        editor.BreakpointToggled += OnBreakpointToggled;
        // The task is discarded, so a request is handled in the background without blocking the
        // editor event.
        editor.LanguageRequest += request => _ = HandleLanguageRequestAsync(request);
        // Global settings event; Dispose removes this subscription again.
        AppServices.Settings.Changed += OnSettingsChanged;
    }

    #region Observable state

    /// <summary>
    /// Tab order; OpenFileAsync inserts new tabs directly after the selected one.
    /// </summary>
    public ObservableCollection<EditorDocument> Documents { get; } = new();

    public ProjectStore Project { get; }
    public EditorHost Editor { get; }
    public GitClient Git { get; }

    [ObservableProperty]
    public partial EditorDocument? Selected { get; private set; }

    [ObservableProperty]
    public partial InterpreterResolution? Interpreter { get; private set; }

    [ObservableProperty]
    public partial GitStatus GitStatus { get; private set; } = GitStatus.Empty;

    /// <summary>All current diagnostics, across every file, ordered by file, line and column.</summary>
    public IReadOnlyList<Diagnostic> Problems { get; private set; } = Array.Empty<Diagnostic>();

    /// <summary>Transient status shown in the message bar (save confirmations, errors).</summary>
    [ObservableProperty]
    public partial string StatusText { get; set; } = "";

    public event Action? ProblemsChanged;
    /// <summary>
    /// Carries the paths gathered since the previous debounce tick, which can include the project
    /// root after a watcher error.
    /// </summary>
    public event Action<IReadOnlyCollection<string>>? FilesChanged;
    public event Action<EditorStatus>? EditorStatusChanged;
    public event Action<string, int>? RevealRequested;
    public event Action? BreakpointsChanged;
    public event Action<string, IReadOnlyList<LanguageLocation>>? ReferencesFound;

    /// <summary>A tool runner that always uses the current interpreter and the shared content cache.</summary>
    public ToolRunner Tools => new(Project, Interpreter!, AppServices.Toolchain);

    #endregion

    #region Interpreter

    /// <summary>
    /// Re-resolves the interpreter for the project; the generated setter notifies bindings of the
    /// new value.
    /// </summary>
    public void RefreshInterpreter() => Interpreter = AppServices.Interpreters.Resolve(Project);

    #endregion

    #region Documents

    /// <summary>
    /// Queued on the dispatcher so it can be called after awaits or from background code; if
    /// TryEnqueue fails the message is dropped.
    /// </summary>
    public void ShowStatus(string text) => _dispatcher.TryEnqueue(() => StatusText = text);

    /// <summary>Opens a file (or brings up its existing tab) and optionally reveals a position in it.</summary>
    public async Task OpenFileAsync(string path, int? line = null, int column = 1)
    {
        // Normalised so that tab lookup and the path keys in Project.State match; a path that does
        // not exist is ignored silently.
        path = Path.GetFullPath(path);
        if (!File.Exists(path)) return;

        // An existing tab is reused without the size check; only new tabs are measured.
        var document = Documents.FirstOrDefault(d => ProjectPaths.PathsEqual(d.Path, path));
        if (document == null)
        {
            // The limit is 20 × 1024 × 1024 = 20,971,520 bytes.
            if (new FileInfo(path).Length > MaxEditorBytes)
            {
                ShowStatus($"{Path.GetFileName(path)} is larger than 20 MB and cannot be opened in the editor.");
                return;
            }

            document = new EditorDocument(path);
            // Example: with the selected tab at index 2 the new tab goes to index 3; with no
            // selection it is appended.
            int index = Selected == null ? Documents.Count : Documents.IndexOf(Selected) + 1;
            Documents.Insert(index, document);
        }

        await SelectAsync(document, line, column);
    }

    /// <summary>Switches the visible tab, saving the previous one and loading the new one.</summary>
    public async Task SelectAsync(EditorDocument document, int? line = null, int column = 1)
    {
        // The same text tab already loaded in the editor only needs the optional reveal, not a
        // reload.
        if (ReferenceEquals(Selected, document) && !document.IsImage && Editor.LoadedPath == document.Path)
        {
            if (line is { } revealLine) await Editor.RevealAsync(revealLine, column);
            return;
        }
        // Re-entry guard: a switch requested while another is still awaiting is dropped, so
        // OpenFileAsync may leave a new tab inserted but unselected.
        if (_switching) return;
        _switching = true;
        try
        {
            // Persist the tab being left behind before the editor is pointed at another buffer.
            var previous = Selected;
            // Only a dirty text tab whose buffer is really in the editor is persisted: with
            // AutoSave it is written to disk, otherwise its text is parked in Buffer for when the
            // tab is shown again.
            if (previous is { IsImage: false } && !ReferenceEquals(previous, document)
                && Editor.LoadedPath == previous.Path && previous.IsDirty)
            {
                if (AppServices.Settings.Current.AutoSave) await SaveAsync(previous);
                else previous.Buffer = await Editor.GetContentAsync();
            }
            // A tab undone back to its saved text drops the text parked while it was dirty.
            else if (previous is { IsDirty: false }) previous.Buffer = null;

            // Assigned before loading; the steps below all refer to document rather than Selected.
            Selected = document;

            if (document.IsImage)
            {
                Editor.ShowImage(document.Path);
            }
            else
            {
                // A parked Buffer wins over the disk copy; on a read error ReadTextAsync returns
                // null and the session state below is not saved.
                string? text = document.Buffer ?? await ReadTextAsync(document);
                if (text == null) return;

                // viewState stays null when nothing was stored for this path.
                Project.State.EditorViewStates.TryGetValue(document.Path, out string? viewState);
                await Editor.ShowTextAsync(document.Path, text, AppServices.Settings.Current.ToAcePreferences(), viewState);
                // Breakpoints, diagnostics and language settings are sent after ShowTextAsync, so
                // they apply to the newly loaded buffer.
                await Editor.SetBreakpointsAsync(BreakpointsFor(document.Path));
                await Editor.SetDiagnosticsAsync(Problems);
                // Language intelligence is turned on only when the project enables it and the
                // document is Python.
                await Editor.SetLanguageIntelligenceAsync(Project.State.LanguageServerEnabled && document.IsPython,
                    AppServices.Language.IsAvailable, Interpreter!.Executable);
                if (line is { } target) await Editor.RevealAsync(target, column);
            }

            // The selected file and the tab list are saved on every switch, which
            // RestoreOpenFilesAsync reads back.
            Project.State.SelectedFile = document.Path;
            Project.State.OpenFiles = Documents.Select(d => d.Path).ToList();
            Project.Save();
        }
        finally
        {
            // Runs on the early return after a failed read and on exceptions, so the guard is
            // never left set.
            _switching = false;
        }
    }

    /// <summary>
    /// Decodes the file, records its encoding and line ending for SaveAsync, and stores SavedText
    /// in "\n" form, since that is what editor content is compared against. The write time becomes
    /// the baseline for OnFilesChanged and the save check.
    /// </summary>
    private async Task<string?> ReadTextAsync(EditorDocument document)
    {
        try
        {
            byte[] bytes = await File.ReadAllBytesAsync(document.Path);
            (string text, Encoding encoding) = Decode(bytes);
            document.Encoding = encoding;
            // One CRLF anywhere makes the whole file CRLF: "a\r\nb\n" is saved back with "\r\n" on
            // both lines.
            document.LineEnding = text.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n";
            text = text.Replace("\r\n", "\n");
            document.SavedText = text;
            document.LastWriteTimeUtc = File.GetLastWriteTimeUtc(document.Path);
            return text;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            ShowStatus($"Could not open {document.Name}: {exception.Message}");
            return null;
        }
    }

    /// <summary>
    /// Tries, in order, a UTF-8 byte order mark, a UTF-16 little-endian mark, strict UTF-8 and then
    /// Latin-1, which maps every byte and so cannot fail.
    /// </summary>
    private static (string Text, Encoding Encoding) Decode(byte[] bytes)
    {
        // The mark bytes are skipped in the text, and the returned encoding emits a mark again, so
        // File.WriteAllText in SaveAsync writes it back.
        if (bytes is [0xEF, 0xBB, 0xBF, ..]) return (Encoding.UTF8.GetString(bytes, 3, bytes.Length - 3), new UTF8Encoding(true));
        if (bytes is [0xFF, 0xFE, ..]) return (Encoding.Unicode.GetString(bytes, 2, bytes.Length - 2), Encoding.Unicode);
        try
        {
            // Strict decoding throws on invalid sequences (for example a lone 0xE9 byte); valid
            // files are saved as UTF-8 without a mark, as they were read.
            return (new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(bytes), new UTF8Encoding(false));
        }
        catch (DecoderFallbackException)
        {
            var latin = Encoding.Latin1;
            return (latin.GetString(bytes), latin);
        }
    }

    /// <summary>
    /// While the tab is clean, one content read decides dirtiness; once it is dirty, a delayed
    /// check looks for edits that bring the text back to SavedText.
    /// </summary>
    private async void OnEditorContentChanged()
    {
        var document = Selected;
        if (document == null || Editor.LoadedPath != document.Path) return;

        if (!document.IsDirty)
        {
            // Only record dirty after confirming the buffer really differs from the saved text.
            string current = await Editor.GetContentAsync();
            // A null result from the editor leaves the tab clean.
            document.IsDirty = current != null && current != document.SavedText;
            return;
        }

        // Ace can report an edit that simply undoes itself. Confirm after a quiet period, but skip
        // the comparison for very large files rather than copying them constantly.
        if (document.SavedText is not { Length: < 1_000_000 }) return;
        (_cleanCheck ??= CreateCleanCheck()).Stop();
        _cleanCheck.Start();
    }

    private DispatcherQueueTimer CreateCleanCheck()
    {
        var timer = _dispatcher.CreateTimer();
        timer.Interval = TimeSpan.FromMilliseconds(400);
        timer.IsRepeating = false;
        timer.Tick += async (_, _) =>
        {
            // Selected is read again because the tab may have changed during the 400 ms wait.
            var document = Selected;
            if (document is not { IsDirty: true } || Editor.LoadedPath != document.Path) return;
            string current = await Editor.GetContentAsync();
            if (current != null && current == document.SavedText) document.IsDirty = false;
        };
        return timer;
    }

    /// <summary>The current text of a document, whether or not its editor is visible.</summary>
    public async Task<string?> TextOfAsync(EditorDocument document)
    {
        // The visible tab reports live editor text; otherwise the parked Buffer, then the file on
        // disk (read without "\r\n" normalisation), and null when none exists.
        if (ReferenceEquals(Selected, document) && Editor.LoadedPath == document.Path)
            return await Editor.GetContentAsync();
        return document.Buffer ?? (File.Exists(document.Path) ? await File.ReadAllTextAsync(document.Path) : null);
    }

    /// <summary>Saves a document; formatting on save is applied first when the settings ask for it.</summary>
    public async Task<bool> SaveAsync(EditorDocument? document = null)
    {
        // No document, or an image, counts as success, so SaveAllAsync and CloseAsync carry on.
        document ??= Selected;
        if (document == null || document.IsImage) return true;

        string? text = await TextOfAsync(document);
        if (text == null) return false;

        // Tools builds a new runner on each access from the current interpreter; formatted text is
        // pushed into the editor only when the document is the visible one.
        if (AppServices.Settings.Current.FormatOnSave && document.IsPython)
        {
            // A null or unchanged result means the unformatted text is saved.
            var (formatted, _) = await Tools.FormatAsync(document.Path, text);
            if (formatted != null && formatted != text)
            {
                text = formatted;
                if (ReferenceEquals(Selected, document)) await Editor.ReplaceContentAsync(formatted);
            }
        }

        try
        {
            if (File.Exists(document.Path))
            {
                DateTime onDisk = File.GetLastWriteTimeUtc(document.Path);
                // A one-second tolerance applies, and a default timestamp (never read from disk)
                // skips the check; in every case the save goes ahead.
                if (onDisk > document.LastWriteTimeUtc.AddSeconds(1) && document.LastWriteTimeUtc != default)
                {
                    // The editor version wins; the change on disk is only logged.
                    Log.Info($"{document.Path} changed on disk since it was opened; saving the editor version.");
                }
            }

            // Text is held in "\n" form, so "a\nb" is written as "a\r\nb" for a CRLF file.
            string output = document.LineEnding == "\r\n" ? text.Replace("\n", "\r\n") : text;
            // Runs off the UI thread: history first, then a hidden-style temp file with a GUID in
            // the same folder, renamed over the target with overwrite.
            await Task.Run(() =>
            {
                // Must run before the move because it reads the text that is about to be replaced.
                PreserveLocalHistory(document.Path, text);
                string temp = Path.Combine(Path.GetDirectoryName(document.Path)!, $".{document.Name}.{Guid.NewGuid():N}.tmp");
                File.WriteAllText(temp, output, document.Encoding);
                File.Move(temp, document.Path, overwrite: true);
            });
            // Updating LastWriteTimeUtc here means the watcher event caused by this save fails the
            // newer-than check in OnFilesChanged and does not reload the tab.
            document.SavedText = text;
            document.Buffer = null;
            document.LastWriteTimeUtc = File.GetLastWriteTimeUtc(document.Path);
            document.IsDirty = false;
            ShowStatus($"Saved {document.Name}");
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            ShowStatus($"Could not save {document.Name}: {exception.Message}");
            WindowManager.ShowErrorOnActiveWindow($"Could not save {document.Name}", exception.Message);
            return false;
        }
    }

    /// <summary>
    /// The text an explicit save is about to replace is kept in Local History, so saving over your
    /// own work is recoverable — which is what makes saving without a prompt safe.
    /// </summary>
    private void PreserveLocalHistory(string path, string updatedText)
    {
        try
        {
            if (!File.Exists(path)) return;
            // Disk text is normalised to "\n" like updatedText, so a change of line endings alone
            // records nothing.
            string previous = File.ReadAllText(path).Replace("\r\n", "\n");
            if (previous == updatedText) return;
            // Stored under the file path and project root.
            AppServices.History.Record(previous, path, Project.Root);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Log.Error($"Local History could not record {path}", exception);
        }
    }

    /// <summary>Replaces a document with a stored revision; undoing the editor step restores it.</summary>
    public async Task RestoreFromHistoryAsync(EditorDocument document, PyEditor.Core.History.LocalHistorySnapshot snapshot)
    {
        // The revision is read off the UI thread by its content hash; the tab is selected first so
        // the replacement lands in that document's editor, and nothing is written to disk.
        string content = await Task.Run(() =>
            AppServices.History.Content(snapshot.ContentHash, document.Path, Project.Root));
        await SelectAsync(document);
        await Editor.ReplaceContentAsync(content);
        ShowStatus($"Restored {document.Name} from {snapshot.SavedAt.LocalDateTime:g}. Save to keep it; Ctrl+Z undoes the restore.");
    }

    public async Task<bool> SaveAllAsync()
    {
        // The dirty set is captured before saving begins; &= keeps going after a failure, so every
        // dirty tab is tried and any failure makes the result false.
        bool success = true;
        foreach (var document in Documents.Where(d => d.IsDirty).ToList())
            success &= await SaveAsync(document);
        return success;
    }

    /// <summary>Closes a document, asking about unsaved changes. Returns false when the user cancelled.</summary>
    public async Task<bool> CloseAsync(EditorDocument document, Microsoft.UI.Xaml.XamlRoot root)
    {
        if (document.IsDirty)
        {
            // null means cancel, true means save, false means discard; a failed save also aborts
            // the close.
            bool? choice = await Dialogs.AskSaveAsync(root, document.Name);
            if (choice == null) return false;
            if (choice == true && !await SaveAsync(document)) return false;
        }

        // The index is taken before removal to pick a neighbour: closing index 1 of 4 selects the
        // tab that moves into index 1, closing index 3 of 4 clamps to 2.
        int index = Documents.IndexOf(document);
        Documents.Remove(document);

        if (ReferenceEquals(Selected, document))
        {
            // Cleared before SelectAsync so the removed document is not treated as the previous
            // tab and persisted.
            Selected = null;
            if (Documents.Count > 0) await SelectAsync(Documents[Math.Clamp(index, 0, Documents.Count - 1)]);
            else Editor.ShowPlaceholder();
        }

        // Saved even when the closed tab was not the selected one.
        Project.State.OpenFiles = Documents.Select(d => d.Path).ToList();
        Project.Save();
        return true;
    }

    public async Task<bool> ConfirmCloseAllAsync(Microsoft.UI.Xaml.XamlRoot root)
    {
        // Each dirty tab is shown before its prompt; a cancel or failed save stops at once, and no
        // tab is closed here.
        foreach (var document in Documents.Where(d => d.IsDirty).ToList())
        {
            await SelectAsync(document);
            bool? choice = await Dialogs.AskSaveAsync(root, document.Name);
            if (choice == null) return false;
            if (choice == true && !await SaveAsync(document)) return false;
        }
        return true;
    }

    /// <summary>Restores tabs from the previous session when they still exist on disk.</summary>
    public async Task RestoreOpenFilesAsync()
    {
        // At most 20 existing files are restored and duplicates are skipped; tabs are only
        // created, and just the selected one is loaded.
        foreach (string path in Project.State.OpenFiles.Where(File.Exists).Take(20))
            if (Documents.All(d => !ProjectPaths.PathsEqual(d.Path, path)))
                Documents.Add(new EditorDocument(path));

        // A null SelectedFile becomes "", which matches no tab, so the first tab is used.
        var selected = Documents.FirstOrDefault(d => ProjectPaths.PathsEqual(d.Path, Project.State.SelectedFile ?? ""))
                       ?? Documents.FirstOrDefault();
        if (selected != null) await SelectAsync(selected);
        else
        {
            // A project that has never been opened before still shows its entry point rather than
            // an empty editor on first launch.
            var entry = ProjectDiscovery.Discover(Project.Root).EntryPoints.FirstOrDefault();
            // Entry points are resolved against the project root before opening.
            if (entry != null) await OpenFileAsync(ProjectPaths.Resolve(entry, Project.Root));
        }
    }

    #endregion

    #region File operations

    public string CreateFile(string directory, string name)
    {
        string path = Path.Combine(directory, name);
        // Rejects a name taken by a file or folder; CreateDirectory also covers names that include
        // subfolders, such as "pkg/mod.py".
        if (File.Exists(path) || Directory.Exists(path)) throw new IOException($"{name} already exists.");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, ProjectTemplates.NewFileContent(name));
        return path;
    }

    public string CreateFolder(string directory, string name)
    {
        string path = Path.Combine(directory, name);
        // Same existence check as CreateFile; the watcher reports the new folder afterwards.
        if (File.Exists(path) || Directory.Exists(path)) throw new IOException($"{name} already exists.");
        Directory.CreateDirectory(path);
        return path;
    }

    public void Rename(string path, string newName)
    {
        string destination = Path.Combine(Path.GetDirectoryName(path)!, newName);
        // A destination that already exists makes the move throw, before history or tabs are
        // touched.
        if (Directory.Exists(path)) Directory.Move(path, destination);
        else File.Move(path, destination);
        // History follows only after the disk move has succeeded.
        MoveHistory(path, destination);

        foreach (var document in Documents)
        {
            if (ProjectPaths.PathsEqual(document.Path, path)) document.Rename(destination);
            else if (ProjectPaths.IsInside(document.Path, path))
                document.Rename(destination + document.Path[path.Length..]);
        }
    }

    public void Move(string path, string destinationDirectory)
    {
        string destination = Path.Combine(destinationDirectory, Path.GetFileName(path));
        // Moving an item into the folder it already lives in does nothing.
        if (ProjectPaths.PathsEqual(destination, path)) return;
        if (Directory.Exists(path))
        {
            // Rejects moving a folder into itself or a descendant, such as "C:\p\src" into
            // "C:\p\src\sub".
            if (ProjectPaths.IsInside(destinationDirectory, path) || ProjectPaths.PathsEqual(destinationDirectory, path))
                throw new IOException("A folder cannot be moved into itself.");
            Directory.Move(path, destination);
        }
        else File.Move(path, destination);
        // Open tabs are retargeted exactly as in Rename.
        MoveHistory(path, destination);

        foreach (var document in Documents)
        {
            if (ProjectPaths.PathsEqual(document.Path, path)) document.Rename(destination);
            else if (ProjectPaths.IsInside(document.Path, path))
                document.Rename(destination + document.Path[path.Length..]);
        }
    }

    /// <summary>
    /// Keeps a file's recovery history attached to it when it is renamed or moved. A missing or
    /// locked history database must never fail the file operation the user asked for.
    /// </summary>
    private void MoveHistory(string source, string destination)
    {
        try
        {
            // History errors are logged only, so the completed file operation is not reported as
            // failed.
            AppServices.History.MoveHistory(source, destination, Project.Root);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Log.Error("Local History could not follow a move", exception);
        }
    }

    public async Task DeleteAsync(string path, Microsoft.UI.Xaml.XamlRoot root)
    {
        // Anything open under the deleted path is closed first, without prompting to save a file
        // that is about to leave the disk anyway.
        foreach (var document in Documents.Where(d => ProjectPaths.PathsEqual(d.Path, path) || ProjectPaths.IsInside(d.Path, path)).ToList())
        {
            // Clearing the dirty flag makes CloseAsync skip its save prompt; its result is not
            // checked.
            document.IsDirty = false;
            await CloseAsync(document, root);
        }

        // Delete to the Recycle Bin rather than permanently: the editor cannot undo a file
        // operation, and recovering from the bin needs nothing more than Explorer's Restore.
        await Task.Run(() =>
        {
            // Runs off the UI thread; only error dialogs are shown, and errors surface through the
            // awaited task.
            if (Directory.Exists(path))
                Microsoft.VisualBasic.FileIO.FileSystem.DeleteDirectory(path,
                    Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs, Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
            else
                Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(path,
                    Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs, Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
        });
    }

    #endregion

    #region Environment

    /// <summary>
    /// Events on .git internals are ignored: the only .git change that matters is HEAD/index,
    /// and polling Git for every object write would make the editor unusable in busy repositories.
    /// </summary>
    private void QueueFilesChanged(string path)
    {
        // Inside ".git" only paths ending in HEAD or index are kept: ".git\objects\ab\cd" is
        // dropped, ".git\HEAD" is queued.
        if (path.Contains($"{Path.DirectorySeparatorChar}.git{Path.DirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase)
            && !path.EndsWith("HEAD", StringComparison.OrdinalIgnoreCase)
            && !path.EndsWith("index", StringComparison.OrdinalIgnoreCase))
            return;
        // Locked because watcher callbacks run on background threads while OnFilesChanged drains
        // the set on the UI thread.
        lock (_pendingChanges) _pendingChanges.Add(path);
        // The timer is touched only from the dispatcher thread.
        _dispatcher.TryEnqueue(() =>
        {
            // Debounced: an operation (a Git checkout, an installer, a build) can produce a burst
            // of events that should trigger one refresh rather than dozens.
            _filesChangedTimer.Stop();
            _filesChangedTimer.Start();
        });
    }

    /// <summary>
    /// Timer handler; the pending set is swapped out under the lock so paths added during the
    /// refresh wait for the next tick.
    /// </summary>
    private async void OnFilesChanged()
    {
        List<string> changed;
        lock (_pendingChanges)
        {
            changed = _pendingChanges.ToList();
            _pendingChanges.Clear();
        }
        FilesChanged?.Invoke(changed);
        // Started without awaiting; the Git status arrives later through the dispatcher.
        RefreshGitAsync();

        // A program or sibling editor that saves a file being shown here should refresh that tab.
        // Dirty tabs are never overwritten: the user's unsaved work wins.
        foreach (var document in Documents.Where(d => !d.IsDirty && !d.IsImage).ToList())
        {
            // Only files written after the recorded baseline are reloaded; a clean tab that is not
            // selected just drops its Buffer and is read from disk when next shown.
            if (!File.Exists(document.Path) || File.GetLastWriteTimeUtc(document.Path) <= document.LastWriteTimeUtc) continue;
            document.Buffer = null;
            if (ReferenceEquals(Selected, document))
            {
                // ReadTextAsync refreshes SavedText and the timestamp before the replace, so a
                // content check against the new text finds the tab clean.
                string? text = await ReadTextAsync(document);
                if (text != null) await Editor.ReplaceContentAsync(text);
                document.IsDirty = false;
            }
        }
    }

    public async Task RefreshGitAsync()
    {
        // No Git client means the status keeps its previous value.
        if (!Git.IsAvailable) return;
        var status = await Task.Run(() => Git.StatusAsync());
        // Computed on the thread pool and assigned on the dispatcher, since the GitStatus setter
        // raises change notifications for bound UI.
        _dispatcher.TryEnqueue(() => GitStatus = status);
    }

    #endregion

    #region Problems and breakpoints

    /// <summary>
    /// Replaces the diagnostics of one source (the editor's live syntax check, a tool run) while
    /// keeping what every other source reports, so checking a file never wipes out its own tools.
    /// </summary>
    public void SetDiagnostics(string source, IEnumerable<Diagnostic> diagnostics)
    {
        // The input is copied once; the merged list is sorted by file ignoring case, then line and
        // column, so a.py:10 comes before B.py:3.
        _diagnosticsBySource[source] = diagnostics.ToList();
        Problems = _diagnosticsBySource.Values.SelectMany(d => d)
            .OrderBy(d => d.File, StringComparer.OrdinalIgnoreCase).ThenBy(d => d.Line).ThenBy(d => d.Column)
            .ToList();
        ProblemsChanged?.Invoke();
        // Sent without awaiting.
        Editor.SetDiagnosticsAsync(Problems);
    }

    public void ClearDiagnostics()
    {
        // Drops every source, not just one.
        _diagnosticsBySource.Clear();
        Problems = Array.Empty<Diagnostic>();
        ProblemsChanged?.Invoke();
        Editor.SetDiagnosticsAsync(Problems);
    }

    public IReadOnlyList<int> BreakpointsFor(string path)
        => Project.State.Breakpoints.TryGetValue(path, out var lines) ? lines : new List<int>();

    /// <summary>Breakpoints of files that still exist, keyed by file.</summary>
    public Dictionary<string, IReadOnlyList<int>> AllBreakpoints() =>
        Project.State.Breakpoints
            .Where(b => b.Value.Count > 0 && File.Exists(b.Key))
            .ToDictionary(b => b.Key, b => (IReadOnlyList<int>)b.Value.ToList());

    /// <summary>
    /// Adds the line if absent and removes it if present, keeping the list sorted: [3, 10] toggled
    /// at 7 gives [3, 7, 10], then toggled at 3 gives [7, 10]. Empty lists are removed from the
    /// project state.
    /// </summary>
    private void OnBreakpointToggled(int line)
    {
        var document = Selected;
        if (document == null) return;
        if (!Project.State.Breakpoints.TryGetValue(document.Path, out var lines))
            Project.State.Breakpoints[document.Path] = lines = new List<int>();
        if (!lines.Remove(line)) lines.Add(line);
        lines.Sort();
        if (lines.Count == 0) Project.State.Breakpoints.Remove(document.Path);
        Project.Save();
        BreakpointsChanged?.Invoke();
    }

    /// <summary>Shows or removes a breakpoint on a line of the selected file.</summary>
    public async Task ToggleBreakpointAsync(int line)
    {
        // The editor's own gutter event does not push breakpoints back, so this path sends the
        // updated list to the editor itself.
        OnBreakpointToggled(line);
        var document = Selected;
        if (document != null) await Editor.SetBreakpointsAsync(BreakpointsFor(document.Path));
    }

    #endregion

    #region Language intelligence and formatting options

    private async Task HandleLanguageRequestAsync(JsonElement request)
    {
        var document = Selected;
        if (document == null) return;
        // Every field is optional: missing values default to "", null or 0, and content arrives
        // base64-encoded.
        string feature = request.TryGetProperty("feature", out var featureValue) ? featureValue.GetString() ?? "" : "";
        string? requestId = request.TryGetProperty("requestID", out var requestIdValue) ? requestIdValue.GetString() : null;
        int line = request.TryGetProperty("line", out var lineValue) ? lineValue.GetInt32() : 0;
        int column = request.TryGetProperty("column", out var columnValue) ? columnValue.GetInt32() : 0;
        string? newName = request.TryGetProperty("newName", out var nameValue) && nameValue.ValueKind == JsonValueKind.String ? nameValue.GetString() : null;
        string content = request.TryGetProperty("content", out var contentValue)
            ? AceBridge.FromBase64(contentValue.GetString() ?? "") : "";
        // "completions" is accepted as an alias and sent to the service as "completion".
        bool isCompletion = feature is "completion" or "completions";
        // The path is captured before the await, so a tab switch during the request does not
        // change which file is reported.
        string path = document.Path;
        LanguageFeatureResult result = await Task.Run(() =>
            AppServices.Language.RequestAsync(isCompletion ? "completion" : feature, Project.Root, path,
                content, line, column, newName, Interpreter!.Executable));
        // Detailed logging happens only when the PYEDITOR_AUTOMATION environment variable is
        // exactly "1".
        if (Environment.GetEnvironmentVariable("PYEDITOR_AUTOMATION") == "1")
            Log.Info($"Language {feature} at {line}:{column}: ok={result.Ok} defs={result.Definitions.Count} refs={result.References.Count} completions={result.Completions.Count} hover={result.Hover?.Length} err={result.Stderr.Split('\n')[0]}");

        if (isCompletion)
        {
            // With a request id the editor always gets a reply, an empty list on failure; without
            // one nothing is sent.
            if (requestId != null)
                await Editor.SendCompletionsAsync(requestId,
                    result.Ok ? result.Completions : new List<LanguageCompletion>());
            return;
        }
        if (!result.Ok)
        {
            // The message depends on whether the language service reports itself available, with
            // the first stderr line when it does.
            await Editor.ShowHoverAsync(AppServices.Language.IsAvailable
                ? $"{FeatureName(feature)} could not be answered.\n{result.Stderr.Split('\n').FirstOrDefault()}"
                : "The bundled Pyright language server is not installed.");
            return;
        }

        switch (feature)
        {
            case "hover":
                await Editor.ShowHoverAsync(string.IsNullOrWhiteSpace(result.Hover) ? "No documentation found." : result.Hover.Trim());
                break;
            case "definition":
                // Only the first definition is used, and it may open another file.
                if (result.Definitions.FirstOrDefault() is { } definition)
                    await OpenFileAsync(definition.FilePath, definition.Line, definition.Column);
                else
                    await Editor.ShowHoverAsync("No definition found.");
                break;
            case "references":
                ReferencesFound?.Invoke(path, result.References);
                break;
            case "rename":
                if (result.ChangedFiles.Count == 0)
                {
                    await Editor.ShowHoverAsync("No rename edits were returned. The symbol may not be renameable.");
                    break;
                }
                // The service has changed files on disk, so matching open tabs drop parked text
                // and are marked clean, discarding their unsaved edits; only the selected one is
                // reloaded now.
                foreach (var changed in result.ChangedFiles)
                {
                    var open = Documents.FirstOrDefault(d => ProjectPaths.PathsEqual(d.Path, changed.FilePath));
                    if (open != null)
                    {
                        open.Buffer = null;
                        open.IsDirty = false;
                        if (ReferenceEquals(Selected, open))
                        {
                            string? text = await ReadTextAsync(open);
                            if (text != null) await Editor.ReplaceContentAsync(text);
                            open.IsDirty = false;
                        }
                    }
                }
                // Counts are summed over all changed files, for example 3 + 2 edits gives "5 edits
                // across 2 files".
                ShowStatus($"Renamed to {newName}: {result.ChangedFiles.Sum(c => c.EditCount)} edits across {result.ChangedFiles.Count} files");
                break;
        }
    }

    /// <summary>
    /// Label used in failure hovers; any other feature name gets the generic label.
    /// </summary>
    private static string FeatureName(string feature) => feature switch
    {
        "definition" => "Go to Definition",
        "references" => "Find References",
        "rename" => "Rename Symbol",
        "hover" => "Quick Documentation",
        _ => "Language request",
    };

    /// <summary>
    /// Queued onto the dispatcher so the editor is always updated from the UI thread; the returned
    /// task is not awaited.
    /// </summary>
    private void OnSettingsChanged(object? sender, AppSettings settings)
        => _dispatcher.TryEnqueue(() => Editor.UpdatePreferencesAsync(settings.ToAcePreferences()));

    #endregion

    /// <summary>Raised when a tool output asks the UI to show a file and line.</summary>
    public void RequestReveal(string path, int line) => RevealRequested?.Invoke(path, line);

    public void Dispose()
    {
        // Removes the settings subscription added in the constructor and disposes the watcher when
        // one was created.
        AppServices.Settings.Changed -= OnSettingsChanged;
        _watcher?.Dispose();
    }
}
