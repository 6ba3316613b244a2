/*
 * Manages the Python packages of the project's current interpreter. It shows which interpreter is
 * in use, lists the installed packages with a name filter, and runs install, upgrade, uninstall,
 * requirements-file and freeze operations, with their output written to a log view beside the
 * list. Operations that need a target interpreter go through TargetInterpreterAsync, which may
 * switch to an existing venv, create a project .venv, or build a shared default environment before
 * it returns an executable path. Environment creation, dependency installation and pip repair all
 * check the _environmentOperation flag; the Core variants skip that check, so they can call each
 * other while the flag is held. After most operations RefreshAsync re-reads the interpreter,
 * rebuilds the package list and updates both warning bars, and RefreshState and SummaryText read a
 * snapshot of that state.
 */
using System.Collections.ObjectModel;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using PyEditor.App.Controls;
using PyEditor.App.Services;
using PyEditor.App.Views;
using PyEditor.Desktop;
using PyEditor.Core.Localization;
using PyEditor.Core.Packages;
using PyEditor.Core.Processes;
using PyEditor.Core.Projects;
using PyEditor.Core.Python;
using Windows.System;
using WinUI = Microsoft.UI.Xaml;

namespace PyEditor.App.Panels;

/// <summary>
/// The whole layout is built in code in the constructor, and the first package listing starts when
/// the control is loaded.
/// </summary>
public sealed class PackagesPanel : UserControl
{
    private readonly ProjectWindow _window;
    private readonly WorkspaceModel _model;
    /// <summary>
    /// Bound rows for the list view: the subset of _packages that passes the name filter.
    /// ApplyFilter rebuilds it from scratch each time.
    /// </summary>
    private readonly ObservableCollection<PackageRow> _rows = [];
    /// <summary>
    /// Full result of the last successful listing. RefreshAsync replaces it wholesale, and
    /// RefreshState reports it unfiltered.
    /// </summary>
    private List<InstalledPackage> _packages = [];
    private readonly TextBlock _interpreter = new() { FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis };
    private readonly TextBox _requirement = new LiteralTextBox { PlaceholderText = AppText.T("Package, e.g. requests or numpy==2.3.*"), FontSize = 12 };
    private readonly TextBox _filter = new LiteralTextBox { PlaceholderText = AppText.T("Filter installed"), FontSize = 12 };
    /// <summary>
    /// Its visibility follows its text through the callback registered in the constructor, so
    /// setting it to "" hides it.
    /// </summary>
    private readonly TextBlock _info = Ui.Caption("");
    private readonly ProgressRing _busy = new() { Width = 16, Height = 16 };
    private readonly Button _createEnvironment;
    private readonly Button _retryRefresh;
    private readonly Button _addPip;
    private readonly OutputView _log = new();
    /// <summary>
    /// Shown only while RefreshAsync finds a discovered venv and there is no Python at the
    /// project's environment path.
    /// </summary>
    private readonly TextBlock _existingEnvironment = Ui.Caption(AppText.T("An existing venv was found. You can use it or create a separate .venv."));
    /// <summary>
    /// Opened only after an update check whose outdated-version query failed. Its action button
    /// reruns the refresh with the update check.
    /// </summary>
    private readonly InfoBar _refreshWarning = new()
    {
        IsOpen = false,
        Severity = InfoBarSeverity.Warning,
        IsClosable = false,
    };
    /// <summary>
    /// Opened by ShowPipMissing and closed by a successful listing, or by a successful environment
    /// setup in CreateProjectEnvironmentCoreAsync.
    /// </summary>
    private readonly InfoBar _pipWarning = new()
    {
        IsOpen = false,
        Severity = InfoBarSeverity.Warning,
        IsClosable = false,
    };
    private readonly TextBlock _refreshErrorText = new() { TextWrapping = TextWrapping.Wrap };
    private readonly PyPIClient _pypi = new();
    /// <summary>
    /// Remembers the message last shown by ShowPythonRequirementProblem, so that clearing it blanks
    /// _info only if _info still shows that same message.
    /// </summary>
    private string? _pythonRequirementProblem;
    /// <summary>
    /// Set while an environment create, dependency install or pip repair runs. The public entry
    /// points return early while it is set.
    /// </summary>
    private bool _environmentOperation;

    public PackagesPanel(ProjectWindow window)
    {
        _window = window;
        _model = window.Workspace;
        _existingEnvironment.Visibility = Visibility.Collapsed;

        var list = new ListView
        {
            ItemsSource = _rows,
            ItemTemplate = Templates.Get("PackageRowTemplate"),
            SelectionMode = ListViewSelectionMode.Single
        };
        list.ItemContainerStyle = ProjectTreePanel.CompactItemStyle();
        list.RightTapped += (_, e) =>
        {
            // Only a right-tap on an element whose DataContext is a PackageRow opens the menu. A
            // tap on empty space shows nothing.
            if ((e.OriginalSource as FrameworkElement)?.DataContext is not PackageRow row) return;
            var menu = new MenuFlyout();
            // Local helper that adds one menu entry and awaits its async action from the click
            // handler.
            void item(string text, Func<Task> action)
            {
                var menuItem = new MenuFlyoutItem { Text = text };
                menuItem.Click += async (_, _) => await action();
                menu.Items.Add(menuItem);
            }
            item(AppText.T("Upgrade"), () => InstallAsync(row.Name, true));
            item(AppText.T("Uninstall"), () => UninstallAsync(row.Name));
            // The package name is appended to the project URL as it stands in the row.
            item(AppText.T("Open on PyPI"), async () => await Launcher.LaunchUriAsync(new Uri("https://pypi.org/project/" + row.Name + "/")));
            menu.ShowAt(list, e.GetPosition(list));
        };

        // Pressing Enter installs the trimmed text, and the task is not awaited. InstallAsync
        // returns at once for empty text.
        _requirement.KeyDown += (_, e) => { if (e.Key == VirtualKey.Enter) _ = InstallAsync(_requirement.Text.Trim()); };
        // Any edit clears the previous lookup or error message.
        _requirement.TextChanged += (_, _) => _info.Text = "";
        _filter.TextChanged += (_, _) => ApplyFilter();
        _retryRefresh = Ui.TextButton(AppText.T("Retry Package Refresh"),
            (_, _) => _ = RefreshAsync(true));
        // Kept in a field so InvokePipRepair can reach the same button through UI Automation.
        _addPip = Ui.TextButton(AppText.T("Add pip"), (_, _) => _ = AddPipAsync());
        _pipWarning.ActionButton = _addPip;
        _refreshWarning.ActionButton = _retryRefresh;
        // The error text scrolls inside a box capped at 120 pixels, so long pip output cannot push
        // the rest of the panel down.
        _refreshWarning.Content = new ScrollViewer
        {
            Content = _refreshErrorText,
            MaxHeight = 120,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };

        // RefreshAsync later relabels this button. It finds a StackPanel content whose last child
        // is a TextBlock; if the content has another shape, only the automation name changes.
        _createEnvironment = Ui.TextButton(AppText.T("Create .venv"), (_, _) => _ = CreateProjectEnvironmentAsync(), "\uE710");

        // The click handler does nothing; pressing the button opens the attached flyout instead.
        var requirements = Ui.TextButton(AppText.T("Requirements…"), (_, _) => { }, "\uE8A5");
        var requirementsMenu = new MenuFlyout();
        var install = new MenuFlyoutItem { Text = AppText.T("Install from a Requirements File") };
        install.Click += (_, _) => _ = InstallRequirementsAsync();
        var save = new MenuFlyoutItem { Text = AppText.T("Save Installed Packages to requirements.txt") };
        save.Click += (_, _) => _ = FreezeAsync();
        requirementsMenu.Items.Add(install);
        requirementsMenu.Items.Add(save);
        requirements.Flyout = requirementsMenu;

        var environment = new StackPanel { Spacing = 4, Padding = new Thickness(10, 4, 10, 4) };
        // First row: the interpreter text takes the remaining width, and the busy ring and buttons
        // size to their content.
        environment.Children.Add(Ui.Columns([(_interpreter, Ui.Star), (_busy, Ui.Auto), (_createEnvironment, Ui.Auto),
            (Ui.TextButton(AppText.T("Install Dependencies"),
                (_, _) => _ = InstallProjectDependenciesAsync(), "\uE896"), Ui.Auto),
            (Ui.TextButton(AppText.T("Interpreter…"), (_, _) => _ = _window.ProjectSettingsAsync()), Ui.Auto)]));
        // Second row: the requirement box gets twice the star share of the filter box, so with no
        // other star columns it takes two thirds of the free width.
        environment.Children.Add(Ui.Columns([
            (_requirement, new GridLength(2, GridUnitType.Star)),
            (Ui.IconButton("\uE946", AppText.T("Look up on PyPI"),
              (_, _) => _ = LookupAsync()), Ui.Auto),
            (Ui.TextButton(AppText.T("Install"), (_, _) => _ = InstallAsync(_requirement.Text.Trim()), "\uE896", true), Ui.Auto),
            (_filter, Ui.Star),
            (Ui.TextButton(AppText.T("Updates"), (_, _) => _ = RefreshAsync(true), "\uE895"), Ui.Auto),
            (requirements, Ui.Auto)]));
        environment.Children.Add(_existingEnvironment);
        environment.Children.Add(_info);
        environment.Children.Add(_refreshWarning);
        environment.Children.Add(_pipWarning);

        _info.Visibility = Visibility.Collapsed;
        // The callback runs on every assignment to _info.Text, so no caller has to manage the
        // caption's visibility itself.
        _info.RegisterPropertyChangedCallback(TextBlock.TextProperty,
            (_, _) => _info.Visibility = string.IsNullOrEmpty(_info.Text)
                ? Visibility.Collapsed : Visibility.Visible);

        // Three columns: the package list, a one-pixel divider and the log. The list and the log
        // split the free width equally.
        var workbench = new Grid();
        workbench.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        workbench.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        workbench.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        workbench.Children.Add(list);
        var divider = new Border
        {
            Width = 1,
            Background = ThemeService.Brush("PyBorderBrush")
        };
        Grid.SetColumn(divider, 1);
        workbench.Children.Add(divider);
        // A NaN height clears any fixed height so the log stretches to fill its grid cell.
        _log.Height = double.NaN;
        Grid.SetColumn(_log, 2);
        workbench.Children.Add(_log);

        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.Children.Add(environment);
        Grid.SetRow(workbench, 1);
        workbench.BorderBrush = ThemeService.Brush("PyBorderBrush");
        workbench.BorderThickness = new Thickness(0, 1, 0, 0);
        root.Children.Add(workbench);
        Content = root;

        // Each Loaded event triggers a plain listing, without the update check.
        Loaded += (_, _) => _ = RefreshAsync();
    }

    /// <summary>
    /// Re-resolves the interpreter, updates the labels and visibility of the environment controls,
    /// and then lists the packages on a background thread. With checkUpdates it also reads outdated
    /// versions and reports them in _info or in the refresh warning bar.
    /// </summary>
    public async Task RefreshAsync(bool checkUpdates = false)
    {
        // The interpreter is resolved again each time, so changes made in project settings or by
        // environment creation show up here.
        _model.RefreshInterpreter();
        var interpreter = _model.Interpreter;
        _interpreter.Text = interpreter.IsAvailable
            ? interpreter.Description + " · " + interpreter.Executable
            : interpreter.Problem;
        // True when discovery finds a venv in the project and there is no Python at the project's
        // environment path. For example, an existing "env" folder with no .venv gives the label
        // "Create Separate .venv" and shows the caption.
        var existingEnvironment = ProjectDiscovery.ExistingVirtualEnvironment(_model.Project.Root,
                _model.Project.State.EnvironmentDirectory) != null
            && PythonInterpreterResolver.VirtualEnvironmentPython(_model.Project.EnvironmentPath) == null;
        var createLabel = existingEnvironment ? AppText.T("Create Separate .venv") : AppText.T("Create .venv");
        if (_createEnvironment.Content is StackPanel environmentButtonContent
            && environmentButtonContent.Children.LastOrDefault() is TextBlock environmentLabel)
            environmentLabel.Text = createLabel;
        AutomationProperties.SetName(_createEnvironment, createLabel);
        _existingEnvironment.Visibility = existingEnvironment ? Visibility.Visible : Visibility.Collapsed;
        // The create button stays hidden only while a working project environment is the
        // interpreter. ShowPipMissing can make it visible again.
        _createEnvironment.Visibility = interpreter.Mode == InterpreterMode.ProjectEnvironment
            && interpreter.IsAvailable
                ? Visibility.Collapsed : Visibility.Visible;
        // With no usable interpreter the visible rows are emptied. If the project environment
        // folder exists but yields no interpreter, it is reported as incomplete through the pip
        // warning.
        if (!interpreter.IsAvailable)
        {
            _rows.Clear();
            if (interpreter.Mode == InterpreterMode.ProjectEnvironment
                && Directory.Exists(_model.Project.EnvironmentPath)) ShowPipMissing();
            return;
        }
        _busy.IsActive = true;
        try
        {
            // Task.Run moves the listing off the UI thread, and the await resumes on the UI
            // context before any control is touched.
            var result = await Task.Run(() => PackageManager.ListAsync(interpreter.Executable, checkUpdates));
            // A successful listing proves pip works, so any earlier pip warning is closed.
            _pipWarning.IsOpen = false;
            _packages = [.. result.Packages];
            ApplyFilter();
            if (checkUpdates)
            {
                // A failed outdated query can mean pip itself is missing, which also opens the pip
                // warning. Any outdated error opens the refresh warning with its text.
                if (result.OutdatedError is { } outdatedError
                    && PackageManager.IsPipMissing(outdatedError))
                    ShowPipMissing();
                _refreshWarning.IsOpen = result.OutdatedError != null;
                _refreshErrorText.Text = result.OutdatedError is { } refreshError
                    ? AppText.T("Package version refresh failed: ") + refreshError : "";
                // Example: with 3 outdated packages and no error, _info reads "3 packages can be
                // upgraded". When the query failed, _info is blanked so the warning bar is the
                // only status.
                var upgradable = _packages.Count(p => p.IsOutdated);
                _info.Text = result.OutdatedError != null ? ""
                    : upgradable == 0 ? AppText.T("Everything is up to date.")
                    : AppText.F($"{upgradable} packages can be upgraded (right-click → Upgrade).");
            }
        }
        catch (InvalidOperationException ex)
        {
            // Listing failures that are InvalidOperationException go to the log, and pip-missing
            // text in them opens the pip warning. Other exception types are not caught here.
            _log.AppendLine(ex.Message);
            if (PackageManager.IsPipMissing(ex.Message)) ShowPipMissing();
        }
        finally { _busy.IsActive = false; }
    }

    /// <summary>
    /// Resets the warning colour whenever a problem was recorded, but blanks the text only if it
    /// has not been replaced since.
    /// </summary>
    private void ClearPythonRequirementProblem()
    {
        if (_pythonRequirementProblem == null) return;
        if (_info.Text == _pythonRequirementProblem) _info.Text = "";
        _info.Foreground = Ui.Muted;
        _pythonRequirementProblem = null;
    }

    private void ShowPythonRequirementProblem(string message)
    {
        _pythonRequirementProblem = message;
        _info.Text = message;
        _info.Foreground = ThemeService.Brush("PyWarningBrush");
        _log.AppendLine(message);
    }

    /// <summary>
    /// Returns true when the project declares no Python requirement, or when the probed version of
    /// the given Python matches it. Otherwise it shows a warning and returns false. A failed probe
    /// is tested as the text "unavailable". The message from ExistingMismatch is used for an
    /// existing environment or project-environment mode, and the other message points the user to
    /// Project Settings.
    /// </summary>
    private async Task<bool> CheckPythonRequirementAsync(string python, bool existingProject = false)
    {
        var requirement = ProjectPythonRequirement.Read(_model.Project.Root);
        if (!requirement.HasDeclarations)
        {
            ClearPythonRequirementProblem();
            return true;
        }
        var version = await ProjectPythonRequirement.ProbeVersionAsync(python) ?? "unavailable";
        if (requirement.Matches(version))
        {
            ClearPythonRequirementProblem();
            return true;
        }
        ShowPythonRequirementProblem(existingProject
            || _model.Interpreter.Mode == InterpreterMode.ProjectEnvironment
            ? requirement.ExistingMismatch(version)
            : AppText.F($"Python {version} does not satisfy {requirement.Description}. Select a compatible Custom Python in Project Settings."));
        return false;
    }

    /// <summary>
    /// The message depends on the mode: a project environment is reported as incomplete, any other
    /// interpreter as lacking pip. The create button is shown as well, so the user can rebuild.
    /// </summary>
    private void ShowPipMissing(bool projectEnvironment = false)
    {
        _pipWarning.Message = projectEnvironment
            || _model.Interpreter.Mode == InterpreterMode.ProjectEnvironment
            ? VirtualEnvironmentManager.IncompleteProjectMessage
            : VirtualEnvironmentManager.PipUnavailableMessage;
        _pipWarning.IsOpen = true;
        _createEnvironment.Visibility = Visibility.Visible;
    }

    /// <summary>Repairs the project's environment when it has Python but no package-management support.</summary>
    public async Task AddPipAsync()
    {
        // Returns quietly when another environment operation runs or when there is no project
        // folder.
        if (_environmentOperation || !_model.EnsureProjectFolder()) return;
        // A non-bundled interpreter is repaired in place. The bundled one counts only when a
        // default environment exists; otherwise a project environment is created instead, without
        // installing dependencies. The flag is still clear at that point, so the create call's own
        // guard passes.
        var python = _model.Interpreter.Mode != InterpreterMode.Bundled
            || AppServices.Interpreters.DefaultEnvironmentPython() != null
            ? _model.Interpreter.Executable : null;
        if (python is null)
        {
            await CreateProjectEnvironmentAsync(installDependencies: false);
            return;
        }
        // The flag is set only after the requirement check, so a mismatch returns without touching
        // it.
        if (!await CheckPythonRequirementAsync(python)) return;
        _environmentOperation = true;
        _busy.IsActive = true;
        try
        {
            // Output is logged either way. On failure the pip warning is reopened; on success the
            // refresh closes it once the listing works.
            var result = await PackageManager.EnsurePipAsync(python);
            _log.Append(result.CombinedOutput);
            if (!result.Succeeded)
            {
                ShowPipMissing();
                return;
            }
            await RefreshAsync();
        }
        finally
        {
            _busy.IsActive = false;
            _environmentOperation = false;
        }
    }

    /// <summary>Invokes the prominent Add pip action through the same UI Automation command contract.</summary>
    public void InvokePipRepair()
    {
        // Raising the automation invoke pattern runs the button's own click handler. If no peer or
        // pattern is available, nothing happens.
        if (FrameworkElementAutomationPeer.CreatePeerForElement(_addPip)?.GetPattern(
            PatternInterface.Invoke) is IInvokeProvider invoke) invoke.Invoke();
    }

    /// <summary>
    /// Case-insensitive substring match on the trimmed filter text, where an empty filter keeps
    /// every package. For example, "req" keeps "requests" and "Requests-OAuthlib". The latest
    /// version is passed only for outdated packages, so the row can show it as an upgrade.
    /// </summary>
    private void ApplyFilter()
    {
        var filter = _filter.Text.Trim();
        _rows.Clear();
        foreach (var package in _packages.Where(p => filter.Length == 0
            || p.Name.Contains(filter, StringComparison.OrdinalIgnoreCase)))
            _rows.Add(new PackageRow(package.Name, package.Version,
                package.IsOutdated ? package.LatestVersion : null));
    }

    /// <summary>
    /// None means no existing venv was found. Cancel covers a dismissed dialog, a missing folder, a
    /// vanished venv and a failed requirement check.
    /// </summary>
    private enum ExistingEnvironmentChoice { None, Existing, Separate, Cancel }

    /// <summary>Returns Cancel when the user cancels; selects or records the preferred existing venv.</summary>
    private async Task<ExistingEnvironmentChoice> OfferExistingEnvironmentAsync()
    {
        var directory = ProjectDiscovery.ExistingVirtualEnvironment(_model.Project.Root,
            _model.Project.State.EnvironmentDirectory);
        // No dialog is shown when discovery finds nothing.
        if (directory == null) return ExistingEnvironmentChoice.None;
        var dialog = new ContentDialog
        {
            Title = AppText.T("Use the existing venv?"),
            Content = AppText.T("An existing venv was found in this project. You can use it or create a separate .venv. The existing venv will be preserved."),
            PrimaryButtonText = AppText.T("Use Existing venv"),
            SecondaryButtonText = AppText.T("Create Separate .venv"),
            CloseButtonText = AppText.T("Cancel"),
            DefaultButton = ContentDialogButton.Close,
        };
        var choice = await Dialogs.ShowAsync(dialog, XamlRoot);
        // Closing the dialog with Cancel or Escape gives the None result.
        if (choice == ContentDialogResult.None) return ExistingEnvironmentChoice.Cancel;
        // The project folder is checked again after the dialog, and failure counts as Cancel.
        if (!_model.EnsureProjectFolder()) return ExistingEnvironmentChoice.Cancel;
        if (choice == ContentDialogResult.Secondary)
        {
            // Do not let a private .venv mask the existing environment on the next open.
            _model.Project.State.EnvironmentDirectory = ".venv";
            _model.Project.Save();
            return ExistingEnvironmentChoice.Separate;
        }

        // The venv found earlier may have lost its interpreter by now, so it is resolved again
        // before use.
        var python = PythonInterpreterResolver.VirtualEnvironmentPython(directory);
        if (python is null)
        {
            _info.Text = AppText.T("The existing venv is no longer available. Choose a working interpreter or create a separate .venv.");
            return ExistingEnvironmentChoice.Cancel;
        }
        if (!await CheckPythonRequirementAsync(python)) return ExistingEnvironmentChoice.Cancel;
        // Choosing Existing points the project at the venv's Python in Custom mode and refreshes
        // the model, so callers can read _model.Interpreter right after this returns.
        _model.Project.State.InterpreterMode = InterpreterMode.Custom;
        _model.Project.State.CustomInterpreterPath = python;
        _model.Project.Save();
        _model.RefreshInterpreter();
        return ExistingEnvironmentChoice.Existing;
    }

    /// <summary>Picks where a package operation goes, offers to create an environment first.</summary>
    private async Task<string?> TargetInterpreterAsync()
    {
        // Returns the executable to run pip with, or null when the user cancels or no usable
        // target exists.
        if (!_model.EnsureProjectFolder()) return null;
        _model.RefreshInterpreter();
        var interpreter = _model.Interpreter;
        // The offer is made only when no custom interpreter is set and the project environment
        // path has no Python.
        var offerExisting = interpreter.Mode != InterpreterMode.Custom
            && PythonInterpreterResolver.VirtualEnvironmentPython(_model.Project.EnvironmentPath) == null;
        if (offerExisting)
        {
            var existingEnvironment = await OfferExistingEnvironmentAsync();
            if (existingEnvironment == ExistingEnvironmentChoice.Cancel) return null;
            // Separate builds the project .venv without installing dependencies and skips the
            // existing-venv offer, because it was just answered.
            if (existingEnvironment == ExistingEnvironmentChoice.Separate)
                return await CreateProjectEnvironmentAsync(installDependencies: false,
                    offerExisting: false) ? _model.Interpreter.Executable : null;
            // Read again because choosing Existing switched the model to a custom interpreter.
            interpreter = _model.Interpreter;
        }

        // Any non-bundled interpreter is used directly, and so is the bundled one once a default
        // environment exists. It must be available, satisfy the requirement and run pip.
        if (interpreter.Mode != InterpreterMode.Bundled
            || AppServices.Interpreters.DefaultEnvironmentPython() != null)
        {
            if (!interpreter.IsAvailable) return null;
            if (!await CheckPythonRequirementAsync(interpreter.Executable!)) return null;
            if (!await VirtualEnvironmentManager.PipRunsAsync(interpreter.Executable!))
            {
                ShowPipMissing();
                return null;
            }
            return interpreter.Executable;
        }

        // Bundled Python: never install into it.
        var dialog = new ContentDialog
        {
            Title = AppText.T("Where should packages go?"),
            Content = AppText.T("This project uses the bundled Python. Create a .venv for this project (recommended), or use the shared default environment for all bundled-Python projects?"),
            PrimaryButtonText = AppText.T("Create Project .venv"),
            SecondaryButtonText = AppText.T("Use Default Environment"),
            CloseButtonText = AppText.T("Cancel"),
            DefaultButton = ContentDialogButton.Primary,
        };
        var choice = await Dialogs.ShowAsync(dialog, XamlRoot);
        // The project folder is checked again after the dialog, whatever the choice.
        if (!_model.EnsureProjectFolder()) return null;
        if (choice == ContentDialogResult.Primary)
        {
            // Primary creates the project .venv with its dependencies, and its executable is
            // returned only if the model then reports project-environment mode. A concurrent
            // environment operation makes the create call return false, which leads to null here.
            await CreateProjectEnvironmentAsync();
            return _model.Interpreter.Mode == InterpreterMode.ProjectEnvironment
                ? _model.Interpreter.Executable : null;
        }
        if (choice == ContentDialogResult.Secondary)
        {
            // Secondary builds the shared default environment from the base interpreter and
            // returns its Python on success. Without a base interpreter the method falls through
            // to null with no message.
            var python = AppServices.Interpreters.BaseInterpreter();
            if (python is not null)
            {
                if (!await CheckPythonRequirementAsync(python)) return null;
                _log.AppendLine(AppText.T("Creating the default environment…"));
                var result = await VirtualEnvironmentManager.CreateAsync(python,
                    AppServices.Paths.DefaultEnvironmentDirectory, true, progress: _log.Append);
                _model.RefreshInterpreter();
                return result.Succeeded ? AppServices.Interpreters.DefaultEnvironmentPython() : null;
            }
        }
        return null;
    }

    /// <summary>
    /// Creates the bound project environment and, by default, installs its declared dependencies.
    /// Returning false means setup failed or the user cancelled and no requirements were changed.
    /// </summary>
    public async Task<bool> CreateProjectEnvironmentAsync(bool installDependencies = true,
        bool offerExisting = true)
    {
        // Returns false without doing anything while another environment operation holds the flag.
        // The flag is released even if the core work throws.
        if (_environmentOperation) return false;
        _environmentOperation = true;
        try { return await CreateProjectEnvironmentCoreAsync(installDependencies, offerExisting); }
        finally { _environmentOperation = false; }
    }

    /// <summary>
    /// Steps: offer an existing venv, find or create the environment, make pip work, bind the
    /// project to it, and then install dependencies or refresh. Each failure path returns false
    /// before the project state is saved.
    /// </summary>
    private async Task<bool> CreateProjectEnvironmentCoreAsync(bool installDependencies,
        bool offerExisting = true)
    {
        if (!_model.EnsureProjectFolder()) return false;
        // Shows the packages dock without taking focus, so the log output is visible.
        _window.ShowDock("packages", focus: false);
        var selectedExisting = false;
        if (offerExisting && PythonInterpreterResolver.VirtualEnvironmentPython(
            _model.Project.EnvironmentPath) == null)
        {
            var existingEnvironment = await OfferExistingEnvironmentAsync();
            if (existingEnvironment == ExistingEnvironmentChoice.Cancel) return false;
            selectedExisting = existingEnvironment == ExistingEnvironmentChoice.Existing;
        }
        // For an existing venv, the folder is two levels above its Python. For example,
        // "C:\p\venv\Scripts\python.exe" gives "C:\p\venv".
        var environment = selectedExisting
            ? Path.GetDirectoryName(Path.GetDirectoryName(_model.Interpreter.Executable))
            : _model.Project.EnvironmentPath;
        ClearPythonRequirementProblem();
        var requirement = ProjectPythonRequirement.Read(_model.Project.Root);
        // An environment that already has Python is only checked against the requirement, using
        // the existing-environment wording. Otherwise a new one is created.
        var existingPython = PythonInterpreterResolver.VirtualEnvironmentPython(environment);
        if (existingPython != null && !await CheckPythonRequirementAsync(existingPython, true)) return false;
        if (existingPython == null)
        {
            string python;
            // With declared requirements, a compatible installed Python is picked from the
            // candidates. Without any, the base interpreter is used.
            if (requirement.HasDeclarations)
            {
                var selection = await requirement.SelectInstalledAsync(
                    await AppServices.Interpreters.InstalledCandidatesAsync());
                if (selection.Interpreter is not string selected)
                {
                    ShowPythonRequirementProblem(selection.Problem
                        ?? AppText.T("No compatible Python is installed."));
                    return false;
                }
                python = selected;
            }
            else python = AppServices.Interpreters.BaseInterpreter()!;
            // The null-forgiving operator above does not stop a null base interpreter, so this
            // check still catches it.
            if (python is null)
            {
                await Dialogs.ShowMessageAsync(XamlRoot, AppText.T("No Python"),
                    AppText.T("The bundled Python runtime is missing, so the environment cannot be created."));
                return false;
            }
            _busy.IsActive = true;
            // The venv is created without pip; pip is verified and added separately below.
            var result = await VirtualEnvironmentManager.CreateAsync(python, environment, false, progress: _log.Append,
                cancellationToken: default, pip: false);
            _busy.IsActive = false;
            if (!result.Succeeded)
            {
                await Dialogs.ShowMessageAsync(XamlRoot, AppText.T("Could not create the environment"),
                    VirtualEnvironmentManager.SetupFailure(result));
                return false;
            }
        }
        // Resolved again after creation, so both the found and the newly built environment go
        // through the same pip check.
        var environmentPython = PythonInterpreterResolver.VirtualEnvironmentPython(environment);
        if (environmentPython is null)
        {
            ShowPipMissing(projectEnvironment: true);
            return false;
        }
        // When pip does not run, it is installed, and then pip is tested again, because a
        // successful install step alone is not taken as proof.
        if (!await VirtualEnvironmentManager.PipRunsAsync(environmentPython))
        {
            var pip = await PackageManager.EnsurePipAsync(environmentPython);
            _log.Append(pip.CombinedOutput);
            if (!pip.Succeeded || !await VirtualEnvironmentManager.PipRunsAsync(environmentPython))
            {
                ShowPipMissing(projectEnvironment: true);
                return false;
            }
        }
        _pipWarning.IsOpen = false;
        // An existing venv keeps the Custom mode set when it was chosen; only a venv
        // created here becomes ProjectEnvironment.
        if (!selectedExisting)
            _model.Project.State.InterpreterMode = InterpreterMode.ProjectEnvironment;
        // Saved in both cases; for an existing venv this writes the state already set when it was
        // chosen.
        _model.Project.Save();
        _model.RefreshInterpreter();
        _model.ShowStatus(selectedExisting
            ? AppText.T("Using existing venv")
            : AppText.T("Using the project's .venv"));
        // The Core install is called directly because the caller's flag is still set and the
        // public wrapper would refuse.
        if (installDependencies) await InstallProjectDependenciesCoreAsync();
        else await RefreshAsync();
        return true;
    }

    public async Task InstallProjectDependenciesAsync()
    {
        // Same guard as CreateProjectEnvironmentAsync, with the flag released in finally.
        if (_environmentOperation) return;
        _environmentOperation = true;
        try { await InstallProjectDependenciesCoreAsync(); }
        finally { _environmentOperation = false; }
    }

    private async Task InstallProjectDependenciesCoreAsync()
    {
        if (!_model.EnsureProjectFolder()) return;
        _window.ShowDock("packages", focus: false);
        // Never dump the project into the bundled Python. Offer an environment first.
        if (_model.Project.State.InterpreterMode != InterpreterMode.Custom
            && _model.Interpreter.Mode != InterpreterMode.ProjectEnvironment
            && !await CreateProjectEnvironmentCoreAsync(false, true)) return;

        // Unless a custom interpreter or a project environment is already in use, the check above
        // first creates a project environment without dependencies, and stops if that fails. The
        // interpreter is then read again, because that step may have changed it.
        _model.RefreshInterpreter();
        var python = _model.Interpreter.Executable;
        if (python is null)
        {
            _log.AppendLine(_model.Interpreter.Problem ?? AppText.T("No interpreter is available."));
            return;
        }
        // The requirement is checked again because the interpreter may have been chosen without
        // this check.
        if (!await CheckPythonRequirementAsync(python)) return;

        _busy.IsActive = true;
        _log.AppendLine(AppText.F($"Installing project dependencies into {_model.Interpreter.Description}…"));
        try
        {
            // The plan and the install both work from the project root. On success with nothing
            // planned, an empty line is logged instead of the installed message.
            var plan = await ProjectDependencies.PlanAsync(_model.Project.Root, python);
            var result = await ProjectDependencies.InstallAsync(python, _model.Project.Root, plan);
            _log.Append(result.CombinedOutput);
            _log.AppendLine(result.Succeeded
                ? (plan.HasDependencies ? AppText.T("✓ Project dependencies installed.") : "")
                : AppText.F($"pip exited with code {result.ExitCode}."));
        }
        catch (InvalidOperationException ex) { _log.AppendLine(ex.Message); }
        finally { _busy.IsActive = false; }
        // The refresh and the window's dependency check run even after a failed install.
        await RefreshAsync();
        await _window.CheckDependenciesAsync();
    }

    private async Task LookupAsync()
    {
        // The name is the text before the first version, extra or space character. For example,
        // "numpy==2.3.*" gives "numpy" and "requests[socks] >=2" gives "requests". Lookup errors
        // of the three caught types are shown in _info, and other exceptions are not caught.
        var name = _requirement.Text.Trim().Split(['=', '<', '>', '~', '!', '[', ' '])[0];
        if (name.Length == 0) return;
        try
        {
            var info = await _pypi.LookupAsync(name);
            // A null result means the name is not on PyPI. Otherwise the name, version and summary
            // are shown, plus the supported Python range when one is given.
            _info.Text = info == null ? AppText.F($"“{name}” is not on PyPI.")
                : $"{info.Name} {info.Version} — {info.Summary}" +
                  (info.RequiresPython == null ? "" : AppText.F($" (Python {info.RequiresPython})"));
        }
        catch (Exception ex) when (ex is HttpRequestException or ArgumentException or TaskCanceledException) { _info.Text = ex.Message; }
    }

    public async Task InstallAsync(string requirement, bool upgrade = false)
    {
        // The requirement is validated before any dialog or environment work, so a malformed entry
        // never prompts the user.
        if (requirement.Length == 0) return;
        try { PackageManager.ValidateRequirement(requirement); }
        catch (ArgumentException ex) { _info.Text = ex.Message; return; }
        var python = await TargetInterpreterAsync();
        if (python is null) return;
        // When Win32Wheels reports the target as a Win32 interpreter and lists the requirement as
        // unavailable, the install stops with its explanation and pip is never run.
        if (Win32Wheels.IsWin32Interpreter(python)
            && Win32Wheels.UnavailableIn([requirement]).Count > 0)
        {
            _info.Text = requirement + ": " + Win32Wheels.Explanation;
            return;
        }
        await RunPipAsync(AppText.F($"Installing {requirement}…"),
            PackageManager.InstallAsync(python, requirement, upgrade));
        // The input box is cleared only after pip finishes, whether or not it succeeded, and only
        // when it holds the requirement installed (not for an Upgrade from the list).
        if (_requirement.Text.Trim() == requirement) _requirement.Text = "";
    }

    /// <summary>
    /// Asks for confirmation first, then uses the current interpreter directly; unlike install, it
    /// never offers to create an environment.
    /// </summary>
    private async Task UninstallAsync(string name)
    {
        if (!await Dialogs.ConfirmAsync(XamlRoot, AppText.F($"Uninstall {name}?"),
            AppText.F($"Remove {name} from {_model.Interpreter.Description}?"),
            AppText.T("Uninstall"), destructive: true)) return;
        var python = _model.Interpreter.Executable;
        if (python is null) return;
        await RunPipAsync(AppText.F($"Uninstalling {name}…"), PackageManager.UninstallAsync(python, name));
    }

    private async Task InstallRequirementsAsync()
    {
        // Only the first discovered requirement file is used. Pip gets its full path and runs with
        // the project root as its working directory.
        var file = ProjectDiscovery.Discover(_model.Project.Root).RequirementFiles.FirstOrDefault();
        if (file == null)
        {
            await Dialogs.ShowMessageAsync(XamlRoot, AppText.T("No requirements file"), AppText.T("This project has no requirements.txt."));
            return;
        }
        var python = await TargetInterpreterAsync();
        if (python is null) return;
        await RunPipAsync(AppText.F($"Installing {file}…"),
            PackageManager.RunPipAsync(python, ["install", "-r", Path.Combine(_model.Project.Root, file)], _model.Project.Root));
    }

    private async Task FreezeAsync()
    {
        // Freezes the current interpreter as it stands, without going through
        // TargetInterpreterAsync.
        var python = _model.Interpreter.Executable;
        if (python is null) return;
        var result = await PackageManager.FreezeAsync(python);
        if (!result.Succeeded)
        {
            _log.AppendLine(result.CombinedOutput);
            if (PackageManager.IsPipMissing(result.CombinedOutput)) ShowPipMissing();
            return;
        }
        var path = Path.Combine(_model.Project.Root, "requirements.txt");
        // An existing requirements.txt is replaced only after confirmation. Pip's standard output
        // is written as-is, and the file is then opened in the editor.
        if (File.Exists(path) && !await Dialogs.ConfirmAsync(XamlRoot, AppText.T("Replace requirements.txt?"),
            AppText.T("requirements.txt already exists. Replace it with the installed packages?"), AppText.T("Replace"), false)) return;
        await File.WriteAllTextAsync(path, result.StandardOutput);
        await _model.OpenFileAsync(path);
    }

    /// <summary>
    /// The pip call is already made by the caller when it builds the argument, so this method only
    /// logs, awaits the result, reports the exit code and refreshes the list.
    /// </summary>
    private async Task RunPipAsync(string message, Task<ProcessResult> operation)
    {
        _window.ShowDock("packages", focus: false);
        _busy.IsActive = true;
        _log.AppendLine(message);
        var result = await operation;
        _log.Append(result.CombinedOutput);
        // Pip-missing text in the output opens the pip warning whether or not the exit code shows
        // success.
        if (PackageManager.IsPipMissing(result.CombinedOutput)) ShowPipMissing();
        _log.AppendLine(result.Succeeded ? AppText.T("Done.") : AppText.F($"pip exited with code {result.ExitCode}."));
        _busy.IsActive = false;
        await RefreshAsync();
    }

    /// <summary>Invokes the same retry action exposed to users, without creating a second refresh path.</summary>
    public void InvokeRefreshRetry()
    {
        // Goes through the retry button's automation invoke pattern, so it runs the same click
        // handler as the button.
        if (FrameworkElementAutomationPeer.CreatePeerForElement(_retryRefresh)?.GetPattern(
            PatternInterface.Invoke) is IInvokeProvider invoke) invoke.Invoke();
    }

    /// <summary>
    /// Snapshot as an anonymous object. The status is the refresh error text while that warning is
    /// open, and _info otherwise. Packages come from the unfiltered _packages list.
    /// </summary>
    public object RefreshState => new
    {
        InterpreterText = _interpreter.Text,
        InterpreterMode = _model.Interpreter.Mode.ToString(),
        InterpreterExecutable = _model.Interpreter.Executable,
        StatusText = _refreshWarning.IsOpen ? _refreshErrorText.Text : _info.Text,
        _environmentOperation,
        CreateActionName = AutomationProperties.GetName(_createEnvironment),
        PipRepairVisible = _pipWarning.IsOpen,
        PipRepairMessage = _pipWarning.Message,
        RefreshWarningVisible = _refreshWarning.IsOpen,
        RetryActionName = AutomationProperties.GetName(_retryRefresh),
        _busy.IsActive,
        Packages = _packages.Select(p => new { p.Name, p.Version, p.LatestVersion }),
    };

    /// <summary>
    /// Joins the interpreter line, the status, the filtered rows and the full log with newlines.
    /// Unlike RefreshState, it lists only the rows that pass the current filter.
    /// </summary>
    public string SummaryText => _interpreter.Text + "\n" + (_refreshWarning.IsOpen
        ? _refreshErrorText.Text : _info.Text) + "\n"
        + string.Join(", ", _rows.Select(r => r.Name + " " + r.Version)) + "\n" + _log.Text;
}
