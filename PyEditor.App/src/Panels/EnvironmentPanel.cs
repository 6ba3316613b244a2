/*
 * Builds a panel that summarises a project's Python setup: the resolved interpreter, the
 * discovered project layout, and which tools and modules are available. Each refresh clears one
 * stack of label/value rows and refills it from scratch. Project discovery, the interpreter probe
 * and the per-module checks run on background tasks, and rows are added after each await. The
 * version row is added first with a placeholder and filled in once the probe finishes.
 * EnvironmentNotice and RequirementWarning keep what the latest refresh found, so other code can
 * read them.
 */
using System.ComponentModel;
using PyEditor.App.Services;
using PyEditor.Core.Git;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PyEditor.App.Controls;
using PyEditor.Core.Localization;
using PyEditor.Core.Projects;
using PyEditor.Core.Python;
using PyEditor.Core.Tools;
using PyEditor.Desktop;
using static PyEditor.App.Controls.Ui;

namespace PyEditor.App.Panels;

public sealed class EnvironmentPanel : UserControl
{
    private readonly ProjectWindow _window;
    private readonly WorkspaceModel _model;
    /// <summary>
    /// Only this stack is cleared on refresh; the header and its refresh button sit outside it, so
    /// they survive every rebuild.
    /// </summary>
    private readonly StackPanel _body = new() { Spacing = 6, Padding = new Thickness(12, 4, 12, 12) };

    public EnvironmentPanel(ProjectWindow window)
    {
        _window = window;
        _model = window.Workspace;
        Content = Ui.Panel(Header(AppText.T("Project Environment"),
            IconButton("\uE72C", AppText.T("Refresh"), (_, _) => Refresh(), 14)),
            new ScrollViewer { Content = _body });
        // A refresh runs each time the control is loaded, so adding it back to the visual tree
        // rebuilds its contents.
        Loaded += (_, _) => Refresh();
    }

    public string? EnvironmentNotice { get; private set; }
    public string? RequirementWarning { get; private set; }

    /// <summary>
    /// Discards the task so the method can be used directly as a click or load handler.
    /// </summary>
    public void Refresh() => _ = RefreshAsync();

    public async Task RefreshAsync()
    {
        // Reset first so a warning from an earlier refresh does not remain when the current
        // interpreter matches or cannot be probed.
        RequirementWarning = null;
        _model.RefreshInterpreter();
        InterpreterResolution interpreter = _model.Interpreter;
        // Discovery of the project folder runs on a thread-pool thread; the rows below are built
        // after the await.
        ProjectStructure structure = await Task.Run(() => ProjectDiscovery.Discover(_model.Project.Root));

        _body.Children.Clear();
        _body.Children.Add(Section(AppText.T("Interpreter")));
        _body.Children.Add(Row(AppText.T("Mode"), interpreter.Mode.DisplayName()));
        // Shows the executable path, else the resolution problem, else a dash.
        _body.Children.Add(Row("Python", interpreter.Executable ?? interpreter.Problem ?? "—"));
        // Kept as a local reference so the probe result can later replace its text in place.
        TextBlock version = new() { FontSize = 12, Text = "…" };
        _body.Children.Add(Row(AppText.T("Version"), version));
        StackPanel actions = new() { Orientation = Orientation.Horizontal, Spacing = 6 };
        actions.Children.Add(Ui.TextButton(AppText.T("Change…"), (_, _) => _window.ProjectSettingsAsync()));
        actions.Children.Add(Ui.TextButton(AppText.T("Create .venv"), (_, _) => _window.Panel<PackagesPanel>("packages").CreateProjectEnvironmentAsync()));
        _body.Children.Add(actions);

        _body.Children.Add(Section(AppText.T("Project")));
        _body.Children.Add(Row(AppText.T("Folder"), _model.Project.Root));
        _body.Children.Add(Row(AppText.T("Source"), structure.SourcePath == null ? AppText.T("Project root") : ProjectPaths.Relative(structure.SourcePath, _model.Project.Root)));
        _body.Children.Add(Row(AppText.T("Tests"), structure.TestsPath == null ? AppText.T("None found") : ProjectPaths.Relative(structure.TestsPath, _model.Project.Root)));
        _body.Children.Add(Row(AppText.T("Requires"), structure.RequiredPythonVersion ?? AppText.T("Not declared")));
        EnvironmentNotice = ProjectDiscovery.EnvironmentFileNotice(_model.Project.Root);
        if (EnvironmentNotice is not null)
            _body.Children.Add(Row(".env", EnvironmentNotice));
        _body.Children.Add(Row(AppText.T("Requirements"), structure.RequirementFiles.Count == 0 ? AppText.T("None") : string.Join(", ", structure.RequirementFiles)));
        _body.Children.Add(Row(AppText.T("Entry points"), structure.EntryPoints.Count == 0 ? AppText.T("None found") : string.Join(", ", structure.EntryPoints)));
        _body.Children.Add(Row(AppText.T("Python files"), structure.PythonFileCount.ToString()));
        _body.Children.Add(Row(AppText.T("Shared settings"), _model.Project.HasSharedConfiguration ? ".pyeditor/project.json" : AppText.T("Not created")));

        _body.Children.Add(Section(AppText.T("Tools")));
        StackPanel tools = new() { Spacing = 4 };
        _body.Children.Add(tools);
        BundledToolchain toolchain = AppServices.Toolchain;
        // Ruff counts as Bundled when its path starts with the toolchain root, compared
        // case-insensitively, and as Project otherwise. When no executable is found it shows
        // Unavailable.
        tools.Children.Add(Row("Ruff", _model.Tools.RuffExecutable() is string ruff
            ? (ruff.StartsWith(toolchain.Root, StringComparison.OrdinalIgnoreCase) ? AppText.T("Bundled") : AppText.T("Project"))
            : AppText.T("Unavailable")));
        tools.Children.Add(Row("Pyright", toolchain.LanguageServerAvailable ? AppText.T("Bundled") : AppText.T("Unavailable")));
        tools.Children.Add(Row("Git", GitClient.FindGit() ?? AppText.T("Not installed")));
        string? python = interpreter.Executable;
        if (python is not null)
        {
            // A null result means the interpreter could not be probed, and the row shows "Did not
            // start".
            PythonEnvironmentInfo? info = await Task.Run(() => EnvironmentProbe.ProbeAsync(python));
            version.Text = info == null ? AppText.T("Did not start") : info.Version + " (" + info.Implementation + ")" + (info.IsVirtualEnvironment ? AppText.T(" · virtual environment") : "");
            var requirement = ProjectPythonRequirement.Read(_model.Project.Root);
            // The warning is set only when the probe succeeded and the project declares a version
            // the interpreter fails. It then replaces the version text and takes the warning
            // colour.
            if (info != null && requirement.HasDeclarations && !requirement.Matches(info.Version))
            {
                RequirementWarning = AppText.F($"Python {info.Version} does not satisfy {requirement.Description}");
                version.Text = RequirementWarning;
                version.Foreground = ThemeService.Brush("PyWarningBrush");
            }
            (string module, string label)[] packages = [("pytest", "pytest"), ("coverage", AppText.T("Coverage")),
                ("mypy", "mypy"), ("black", "Black"), ("debugpy", "debugpy")];
            // Modules are checked one after another, and each row is appended as its check
            // finishes. A module missing from the interpreter shows Bundled only when the
            // interpreter uses the bundled runtime and the toolchain provides that module.
            foreach ((string module, string label) in packages)
            {
                bool project = await Task.Run(() => EnvironmentProbe.HasModuleAsync(python, module));
                string origin = project ? AppText.T("Project") :
                    interpreter.UsesBundledRuntime && toolchain.HasPythonModule(module) ? AppText.T("Bundled") : AppText.T("Not installed");
                tools.Children.Add(Row(label, origin));
            }
        }
        else version.Text = "—";
    }

    /// <summary>
    /// Plain values become wrapping, selectable text so long paths stay readable and can be copied.
    /// </summary>
    private static Grid Row(string label, string value) => Row(label, new TextBlock
    {
        Text = value, FontSize = 12, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true
    });

    private static Grid Row(string label, TextBlock value)
    {
        TextBlock name = new() { Text = label, FontSize = 12, Foreground = Muted };
        // The label column is fixed at 110 pixels, and the value column takes the remaining width.
        return Ui.Columns((name, new GridLength(110)), (value, Star));
    }

}
