using PyEditor.Core.History;
using PyEditor.Core.Learn;
using PyEditor.Core.Projects;
using PyEditor.Core.Python;
using PyEditor.Core.Tools;

namespace PyEditor.Desktop;

/// <summary>
/// The composition root: the one set of app-wide services every window and panel shares, so they
/// all see the same settings, recent projects and interpreters. PYEDITOR_DATA_ROOT moves the data
/// root, so automated runs never touch the user's own settings and history.
/// </summary>
public static class AppServices
{
    public static AppPaths Paths { get; } = new(Environment.GetEnvironmentVariable("PYEDITOR_DATA_ROOT") is { Length: > 0 } root
        ? root
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PyEditor"));

    public static SettingsService Settings { get; } = new(Path.Combine(Paths.DataRoot, "settings.json"));

    public static ProjectCatalog Catalog { get; } = new(Paths.DataRoot);

    /// <summary>Ruff, Node.js, Pyright, the language scripts and bundled Python packages ship in this folder beside the app.</summary>
    public static BundledToolchain Toolchain { get; } = new(Path.Combine(AppContext.BaseDirectory, "IDE-Toolchain"));

    public static PythonInterpreterResolver Interpreters { get; } = new(
        Path.Combine(Toolchain.Root, "runtime", OperatingSystem.IsWindows() ? "python.exe" : Path.Combine("bin", "python3")),
        Paths.DefaultEnvironmentDirectory);

    public static LanguageService Language { get; } = new(Toolchain);

    public static LocalHistoryStore History { get; } = new(Path.Combine(Paths.DataRoot, "History"));

    public static SecretStore Secrets { get; } = new();

    public static string Version { get; } = typeof(AppServices).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>Where new projects and copied starters go unless the user picks another folder.</summary>
    public static string DefaultProjectsFolder { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Py Editor Projects");

    /// <summary>
    /// Offers the shipped starter projects on the start screen. A starter the projects folder lacks
    /// is copied there first, so the user edits a copy of their own and never the files that ship with the app.
    /// </summary>
    public static void RegisterStarterProjects()
    {
        var copies = LearnCatalog.Load(Paths).Where(item => item.Kind == LearnItemKind.Starter)
            .Select(item => Path.Combine(DefaultProjectsFolder, Path.GetFileName(item.SourcePath)) is var copy && Directory.Exists(copy)
                ? copy
                : LearnCatalog.CopyStarterProject(item, DefaultProjectsFolder))
            .ToList();
        Catalog.RegisterStarters(copies);
    }
}
