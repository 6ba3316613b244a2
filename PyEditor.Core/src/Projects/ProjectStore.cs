using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PyEditor.Core.Projects;

/// <summary>
/// An open project: its folder, this user's state of it and its window layout. The state lives
/// under the app's data root, keyed by the project path, so nothing personal is written into the
/// project; only <c>.pyeditor/project.json</c>, made on request, is shared with the project.
/// </summary>
public sealed class ProjectStore
{
    static readonly JsonSerializerOptions StateJson = new() { WriteIndented = true };

    /// <summary>The shared file is meant to be read and edited by people, so it uses camelCase like other project files.</summary>
    static readonly JsonSerializerOptions SharedJson = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    readonly string _stateFile;
    readonly string _windowFile;

    ProjectStore(string root, string stateDirectory, string name, ProjectWorkspaceState state)
    {
        Root = root;
        Name = name;
        State = state;
        _stateFile = Path.Combine(stateDirectory, "state.json");
        _windowFile = Path.Combine(stateDirectory, "window.json");
    }

    public string Root { get; }

    public string Name { get; }

    public ProjectWorkspaceState State { get; }

    /// <summary>Differs for every open, so automation can tell a reopened window from the one before.</summary>
    public string InstanceId { get; } = Guid.NewGuid().ToString("N");

    /// <summary>The project's virtual environment folder, from the state's relative EnvironmentDirectory.</summary>
    public string EnvironmentPath => ProjectPaths.Resolve(State.EnvironmentDirectory, Root);

    public bool HasSharedConfiguration => File.Exists(SharedFile(Root));

    /// <summary>The configuration the run box has selected; Current Editor when the selection no longer exists.</summary>
    public RunConfiguration SelectedRunConfiguration =>
        State.RunConfigurations.FirstOrDefault(c => c.Id == State.SelectedRunConfigurationId) ?? RunConfiguration.CurrentEditor;

    /// <summary>
    /// Opens a folder as a project and records it as recent. On the first open of a project that
    /// has a shared configuration, the state starts from it, so a cloned project opens with the
    /// team's environment folder and run configurations. A shared file this version cannot read
    /// is reported as an IOException, the error the window opener shows.
    /// </summary>
    public static ProjectStore Open(string folder, AppPaths paths, ProjectCatalog catalog)
    {
        var root = ProjectPaths.Normalize(folder);
        if (!Directory.Exists(root))
            throw new DirectoryNotFoundException(ProjectLocation.MissingMessage);
        var stateDirectory = Path.Combine(paths.DataRoot, "Projects", StateKey(root));
        var stateFile = Path.Combine(stateDirectory, "state.json");

        ProjectConfiguration? shared;
        try { shared = ReadSharedConfiguration(root); }
        catch (Exception e) when (e is JsonException or ProjectConfigurationException)
        {
            throw new IOException(e.Message, e);
        }

        ProjectWorkspaceState state;
        if (File.Exists(stateFile))
            state = JsonSerializer.Deserialize<ProjectWorkspaceState>(File.ReadAllText(stateFile), StateJson) ?? new();
        else
            state = shared is null ? new() : FromShared(shared, root);

        var store = new ProjectStore(root, stateDirectory, shared?.Project.Name ?? Path.GetFileName(root), state);
        catalog.Register(root);
        return store;
    }

    public void Save() => WriteAtomically(_stateFile, JsonSerializer.Serialize(State, StateJson));

    /// <summary>A project never opened in a window gets the default layout.</summary>
    public WindowState LoadWindowState() => File.Exists(_windowFile)
        ? JsonSerializer.Deserialize<WindowState>(File.ReadAllText(_windowFile), StateJson) ?? new()
        : new();

    public void SaveWindowState(WindowState state) => WriteAtomically(_windowFile, JsonSerializer.Serialize(state, StateJson));

    /// <summary>
    /// Writes the shareable part of the state (environment folder, run configurations, language
    /// server) to .pyeditor/project.json and returns its path. An existing file is kept unless
    /// replace is true; a replaced file keeps its project id. Environment variables stay personal,
    /// since they often hold secrets.
    /// </summary>
    public string CreateSharedConfiguration(bool replace)
    {
        var path = SharedFile(Root);
        if (File.Exists(path) && !replace) return path;
        ProjectConfiguration? existing = null;
        try { existing = ReadSharedConfiguration(Root); }
        catch (Exception e) when (e is JsonException or ProjectConfigurationException) { }

        var structure = ProjectDiscovery.Discover(Root);
        string Shared(string? absolute, string fallback) =>
            absolute is null ? fallback : ProjectPaths.Relative(absolute, Root)?.Replace('\\', '/') ?? fallback;
        var configuration = new ProjectConfiguration
        {
            Project = new ProjectConfiguration.ProjectMetadata
            {
                Id = existing?.Project.Id ?? Guid.NewGuid().ToString("D"),
                Name = Name,
                Python = new ProjectConfiguration.PythonSettings
                {
                    Requires = structure.RequiredPythonVersion,
                    Environment = State.EnvironmentDirectory,
                },
                SourceRoots = [Shared(structure.SourcePath, ".")],
                TestRoots = structure.TestsPath is null ? [] : [Shared(structure.TestsPath, ".")],
            },
            RunConfigurations = State.RunConfigurations.Where(c => !c.IsCurrentEditor).Select(c => new ProjectConfiguration.SharedRunConfiguration
            {
                Id = c.Id,
                Name = c.Name,
                Script = c.ScriptPath is null ? null : Shared(c.ScriptPath, c.ScriptPath),
                Module = c.ModuleName,
                WorkingDirectory = c.WorkingDirectoryPath.Length == 0 ? "." : Shared(c.WorkingDirectoryPath, "."),
                Arguments = [.. c.Arguments],
            }).ToList(),
            Tools = new ProjectConfiguration.ToolSettings { LanguageServer = State.LanguageServerEnabled },
        };
        WriteAtomically(path, JsonSerializer.Serialize(configuration, SharedJson));
        return path;
    }

    /// <summary>Null when the project has no shared file; throws for a schema from a newer version or a path leaving the project.</summary>
    static ProjectConfiguration? ReadSharedConfiguration(string root)
    {
        var path = SharedFile(root);
        if (!File.Exists(path)) return null;
        var text = File.ReadAllText(path);
        // The version is read on its own first, so a newer schema is reported as such rather than
        // as whatever its changed shape fails with.
        using (var document = JsonDocument.Parse(text))
        {
            if (document.RootElement.TryGetProperty("schemaVersion", out var version) && version.TryGetInt32(out var number)
                && number > ProjectConfiguration.CurrentSchemaVersion)
                throw ProjectConfigurationException.UnsupportedSchema(number);
        }
        var configuration = JsonSerializer.Deserialize<ProjectConfiguration>(text, SharedJson)!;
        if (configuration.Project.Python.Environment is { } environment) ProjectPaths.ValidateRelative(environment);
        foreach (var run in configuration.RunConfigurations)
        {
            if (run.Script is not null) ProjectPaths.ValidateRelative(run.Script);
            if (run.WorkingDirectory != ".") ProjectPaths.ValidateRelative(run.WorkingDirectory);
        }
        return configuration;
    }

    static string SharedFile(string root) => Path.Combine(root, ".pyeditor", "project.json");

    static ProjectWorkspaceState FromShared(ProjectConfiguration shared, string root)
    {
        var state = new ProjectWorkspaceState
        {
            EnvironmentDirectory = shared.Project.Python.Environment ?? ".venv",
            LanguageServerEnabled = shared.Tools.LanguageServer,
        };
        state.RunConfigurations.AddRange(shared.RunConfigurations.Select(run => new RunConfiguration
        {
            Id = run.Id,
            Name = run.Name,
            ScriptPath = run.Script is null ? null : ProjectPaths.Resolve(run.Script, root),
            ScriptRelativePath = run.Script,
            ModuleName = run.Module,
            WorkingDirectoryPath = ProjectPaths.Resolve(run.WorkingDirectory, root),
            Arguments = [.. run.Arguments],
        }));
        return state;
    }

    /// <summary>The same folder gets the same key however it is spelled; on Windows that includes its case.</summary>
    static string StateKey(string root)
    {
        var key = OperatingSystem.IsWindows() ? root.ToUpperInvariant() : root;
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)))[..16].ToLowerInvariant() + "-" + Path.GetFileName(root);
    }

    /// <summary>Written to a temporary file and moved over the old one, so a crash never leaves half a file.</summary>
    static void WriteAtomically(string path, string content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporary = path + ".tmp";
        File.WriteAllText(temporary, content);
        File.Move(temporary, path, overwrite: true);
    }
}
