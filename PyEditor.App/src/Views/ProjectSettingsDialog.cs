/*
 * Builds a dialog that edits a project's interpreter choice and its saved run configurations. Each
 * change is written straight into the project's workspace state as the user makes it. The
 * constructor builds a two-tab pivot, and a separate method builds each tab. Those methods wire
 * local event handlers to the controls they capture, and text fields commit on LostFocus, so input
 * is checked when focus leaves the field. AutomationRunCommand drives the run configuration tab
 * through controls that are stored in fields while that tab is built.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using PyEditor.App.Controls;
using PyEditor.App.Services;
using PyEditor.Core.Python;
using PyEditor.Core.Projects;
using PyEditor.Desktop;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Pickers;
using static PyEditor.Core.Localization.AppText;

namespace PyEditor.App.Views;

/// <summary>
/// Edits are applied as they happen, so the Done button only dismisses the dialog and reverts
/// nothing.
/// </summary>
public sealed class ProjectSettingsDialog : ContentDialog
{
    /// <summary>
    /// Parent window for the file picker opened by the Browse button.
    /// </summary>
    private readonly Window _owner;
    private readonly WorkspaceModel _model;
    /// <summary>
    /// Captured once in the constructor, and every handler in the dialog changes this same object
    /// in place.
    /// </summary>
    private readonly ProjectWorkspaceState _state;
    /// <summary>
    /// These four are assigned while the run configuration tab is built, so the automation hook
    /// works on the same controls the user sees.
    /// </summary>
    private ListView? _runList;
    private TextBox? _runName;
    private Button? _runAdd;
    private TextBlock? _runError;

    /// <summary>
    /// Accepts "run-add", "run-select|N" or "run-name|text". An unknown command changes nothing but
    /// still returns the snapshot. "run-add" invokes the button through its automation peer, so the
    /// Click handler runs as it would for a real click.
    /// </summary>
    public object AutomationRunCommand(string command)
    {
        if(command == "run-add")
        {
            if(_runAdd is not null)
                (FrameworkElementAutomationPeer.CreatePeerForElement(_runAdd)?.GetPattern(PatternInterface.Invoke)
                 as Microsoft.UI.Xaml.Automation.Provider.IInvokeProvider)?.Invoke();
        }
        else if(command.StartsWith("run-select|", StringComparison.Ordinal))
        {
            // N counts only saved configurations, in list order, because the list leaves out the
            // current-editor entry.
            if(_runList is not null) _runList.SelectedIndex = int.Parse(command["run-select|".Length..]);
        }
        else if(command.StartsWith("run-name|", StringComparison.Ordinal) && _runName is not null)
        {
            // Focus goes to the name box, the text is set, and then focus moves to Add. The name
            // box then loses focus, which runs Save and commits the name the same way a typed edit
            // would.
            _runName.Focus(FocusState.Programmatic);
            _runName.Text = command["run-name|".Length..];
            _runAdd?.Focus(FocusState.Programmatic);
        }
        // Reports the saved names without the current-editor entry, along with the current error
        // and name text.
        return new
        {
            runs = _state.RunConfigurations.Where(c => !c.IsCurrentEditor).Select(c => c.Name).ToArray(),
            runError = _runError?.Text,
            runName = _runName?.Text
        };
    }

    public ProjectSettingsDialog(Window owner, WorkspaceModel model, bool showRunConfigurations)
    {
        _owner = owner;
        _model = model;
        _state = model.Project.State;
        Title = F($"Project Settings — {model.Project.Name}");
        CloseButtonText = T("Done");
        DefaultButton = ContentDialogButton.Close;
        // Raises the dialog's width cap to 820 so the two-column run configuration tab fits.
        Resources["ContentDialogMaxWidth"] = 820d;

        var pivot = new Pivot { MinWidth = 640, MinHeight = 440 };
        pivot.Items.Add(new PivotItem
        {
            Header = new TextBlock { Text = T("Interpreter"), FontSize = 15 },
            Content = new ScrollViewer { Content = Interpreter() }
        });
        pivot.Items.Add(new PivotItem
        {
            Header = new TextBlock { Text = T("Run Configurations"), FontSize = 15 },
            Content = RunConfigurations()
        });
        // Opens on the second tab when the caller asks for run configurations.
        if(showRunConfigurations) pivot.SelectedIndex = 1;
        Content = pivot;
    }

    private UIElement Interpreter()
    {
        var modes = new RadioButtons { Header = T("Run this project with") };
        foreach(var mode in Enum.GetValues<InterpreterMode>())
            modes.Items.Add(new RadioButton { Content = Describe(mode), Tag = mode });
        // This works only if the enum values run 0, 1, 2 in value order, because Enum.GetValues
        // returns them sorted and the buttons were added in that order. It is set before the
        // handler is attached, so no SelectionChanged fires and UpdateState is called explicitly
        // further down.
        modes.SelectedIndex = (int)_state.InterpreterMode;

        var custom = new LiteralTextBox
        {
            Header = T("Custom python.exe"), Text = _state.CustomInterpreterPath ?? "",
            MinWidth = 420, PlaceholderText = @"C:\Python313\python.exe"
        };
        var browse = new Button { Content = T("Browse…"), VerticalAlignment = VerticalAlignment.Bottom };
        var environment = new LiteralTextBox
        {
            Header = T("Environment folder (relative to the project)"), Text = _state.EnvironmentDirectory,
            MinWidth = 240
        };
        var status = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap };
        var language = new ToggleSwitch
        {
            Header = T("Language intelligence (completion, hover, go to definition with Pyright)"),
            IsOn = _state.LanguageServerEnabled
        };

        void UpdateState()
        {
            // The custom path and Browse are only usable in Custom mode. The status line
            // re-resolves the interpreter after every change to mode, path or environment folder.
            custom.IsEnabled = browse.IsEnabled = _state.InterpreterMode == InterpreterMode.Custom;
            var resolved = AppServices.Interpreters.Resolve(
                _state.InterpreterMode, _model.Project.EnvironmentPath, _state.CustomInterpreterPath);
            status.Text = resolved.IsAvailable ? "✓ " + resolved.Executable : "⚠ " + resolved.Problem;
            status.Foreground = ThemeService.Brush(resolved.IsAvailable ? "PySuccessBrush" : "PyWarningBrush");
        }

        modes.SelectionChanged += (_, _) =>
        {
            // Only a radio button tagged with a mode changes the state, but the status is
            // refreshed in every case.
            if(modes.SelectedItem is RadioButton { Tag: InterpreterMode mode }) _state.InterpreterMode = mode;
            UpdateState();
        };
        // Trims spaces and then quotes at both ends, so a pasted " "C:\Py\python.exe" " is stored
        // as C:\Py\python.exe.
        custom.LostFocus += (_, _) => { _state.CustomInterpreterPath = custom.Text.Trim().Trim('"'); UpdateState(); };
        browse.Click += async (_, _) =>
        {
            // Cancelling returns null and leaves the path as it was. Setting Text does not raise
            // LostFocus, so the state is written here as well.
            var picked = await Dialogs.PickFileAsync(_owner, ".exe");
            if(picked is null) return;
            custom.Text = picked;
            _state.CustomInterpreterPath = picked;
            UpdateState();
        };
        environment.LostFocus += (_, _) =>
        {
            // Normalizes separators, so envs\dev becomes envs/dev. If ValidateRelative rejects the
            // value, the box reverts to the stored folder. Other exception types are not caught
            // here.
            var value = environment.Text.Trim().Replace('\\', '/');
            try
            {
                ProjectPaths.ValidateRelative(value);
                _state.EnvironmentDirectory = value;
            }
            catch(ProjectConfigurationException) { environment.Text = _state.EnvironmentDirectory; }
            UpdateState();
        };
        // The toggle does not change which interpreter resolves, so the status is not refreshed.
        language.Toggled += (_, _) => _state.LanguageServerEnabled = language.IsOn;
        UpdateState();

        return new StackPanel
        {
            Spacing = 14,
            Padding = new Thickness(0, 8, 12, 8),
            Children =
            {
                modes,
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { custom, browse } },
                environment, status, language
            }
        };
    }

    /// <summary>
    /// Any mode other than the two named ones gets the custom-interpreter label.
    /// </summary>
    private static string Describe(InterpreterMode mode) => mode switch
    {
        InterpreterMode.Bundled => T("Bundled Python — works offline with no setup"),
        InterpreterMode.ProjectEnvironment => T("Project virtual environment (.venv) — isolated packages"),
        _ => T("Custom interpreter — any python.exe on this PC")
    };

    /// <summary>
    /// The left list shows saved configuration names and leaves out the current-editor entry.
    /// Selecting a name fills the form on the right, and leaving any field saves the whole form
    /// back over that entry.
    /// </summary>
    private UIElement RunConfigurations()
    {
        var list = new ListView { SelectionMode = ListViewSelectionMode.Single, MinWidth = 200, MaxHeight = 380 };
        var editor = new StackPanel { Spacing = 8 };
        // Holds the record shown in the form. A save replaces the record with a with-copy, so this
        // is updated too, keeping later IndexOf lookups pointed at the live entry.
        RunConfiguration? editing = null;
        var name = new TextBox { Header = T("Name") };
        var script = new LiteralTextBox { Header = T("Script (relative to the project)"), PlaceholderText = "main.py" };
        var module = new LiteralTextBox { Header = T("or Module"), PlaceholderText = "package.cli" };
        var arguments = new LiteralTextBox { Header = T("Arguments"), PlaceholderText = "--verbose input.csv" };
        var working = new LiteralTextBox { Header = T("Working directory (relative)"), PlaceholderText = "." };
        var environment = new LiteralTextBox
        {
            Header = T("Environment variables (KEY=value, one per line; kept on this PC only)"),
            AcceptsReturn = true, MinHeight = 70, TextWrapping = TextWrapping.Wrap
        };
        var error = new TextBlock
        {
            Foreground = ThemeService.Brush("PyErrorBrush"), FontSize = 12, TextWrapping = TextWrapping.Wrap
        };
        editor.Children.Add(name);
        editor.Children.Add(script);
        editor.Children.Add(module);
        editor.Children.Add(arguments);
        editor.Children.Add(working);
        editor.Children.Add(environment);
        editor.Children.Add(error);
        _runList = list;
        _runName = name;

        // Replacing ItemsSource drops the selection, so the form is hidden until a name is
        // selected again.
        void Load()
        {
            list.ItemsSource = _state.RunConfigurations.Where(r => !r.IsCurrentEditor).Select(r => r.Name).ToList();
            editor.Visibility = Visibility.Collapsed;
        }

        list.SelectionChanged += (_, _) =>
        {
            // Filtered again on every change so that list positions match the names Load showed.
            var saved = _state.RunConfigurations.Where(r => !r.IsCurrentEditor).ToList();
            if(list.SelectedIndex < 0 || list.SelectedIndex >= saved.Count) { editor.Visibility = Visibility.Collapsed; return; }
            editing = saved[list.SelectedIndex];
            name.Text = editing.Name;
            script.Text = editing.ScriptRelativePath ?? "";
            module.Text = editing.ModuleName ?? "";
            // Each argument passes through ProcessCommand.Quote before the arguments are joined
            // with spaces, so Save can split the text back into a list.
            arguments.Text = string.Join(' ', editing.Arguments.Select(PyEditor.Core.Processes.ProcessCommand.Quote));
            // A missing working directory, or one that Relative cannot express, is shown as "."
            // for the project root.
            working.Text = editing.WorkingDirectoryPath is null
                ? "." : ProjectPaths.Relative(editing.WorkingDirectoryPath, _model.Project.Root) ?? ".";
            // Lines are joined with \r, and Save splits on both \r and \n, so either kind of line
            // break reads back the same way.
            environment.Text = string.Join("\r", editing.EnvironmentVariables.Select(e => e.Key + "=" + e.Value));
            error.Text = "";
            editor.Visibility = Visibility.Visible;
        };
        void Save()
        {
            // Nothing is shown, which happens after Remove or before any selection, so there is
            // nothing to save.
            if(editing is null) return;
            try
            {
                // A blank module is allowed. Any other module text must pass the name check before
                // the record is built.
                if(!string.IsNullOrWhiteSpace(module.Text) && !RunConfiguration.IsValidModuleName(module.Text.Trim()))
                    throw new ProjectConfigurationException(T("Enter a dotted Python module name, up to 120 characters (for example, package.main)."));
                var scriptText = script.Text.Trim().Replace('\\', '/');
                // A blank working directory is saved as the project root.
                var workingText = string.IsNullOrWhiteSpace(working.Text) ? "." : working.Text.Trim().Replace('\\', '/');
                // Environment lines split at the first "=", so A=b=c gives key A and value b=c.
                // Keys are trimmed and values are not. Lines with no "=" or an empty key are
                // dropped.
                var updated = editing with
                {
                    Name = name.Text.Trim(),
                    ScriptRelativePath = scriptText.Length == 0 ? null : scriptText,
                    ScriptPath = scriptText.Length == 0 ? null : ProjectPaths.Resolve(scriptText, _model.Project.Root),
                    ModuleName = string.IsNullOrWhiteSpace(module.Text) ? null : module.Text.Trim(),
                    WorkingDirectoryPath = ProjectPaths.Resolve(workingText, _model.Project.Root),
                    Arguments = CommandLine.Split(arguments.Text).ToList(),
                    EnvironmentVariables = environment.Text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(l => l.Split('=', 2))
                        .Where(p => p.Length == 2 && p[0].Trim().Length > 0)
                        .ToDictionary(p => p[0].Trim(), p => p[1])
                };
                // Names are checked over the whole list with only this entry swapped for the
                // update, so a failed check leaves the state untouched.
                var index = _state.RunConfigurations.IndexOf(editing);
                var validation = RunConfiguration.ValidateNames(
                    _state.RunConfigurations.Select((c, i) => i == index ? updated : c));
                if(validation is not null) throw new ProjectConfigurationException(validation);
                var renamed = updated.Name != editing.Name;
                _state.RunConfigurations[index] = updated;
                editing = updated;
                error.Text = "";
                // The list holds a snapshot of the names, so a new name is listed again.
                if(renamed) { var selected = list.SelectedIndex; Load(); list.SelectedIndex = selected; }
            }
            // A key given on two environment lines fails ToDictionary with an ArgumentException.
            catch(Exception exception) when (exception is ProjectConfigurationException or ArgumentException) { error.Text = exception.Message; }
        }
        // One shared handler, so leaving any of the six fields saves the whole form.
        RoutedEventHandler? save = (_, _) => Save();
        foreach(var textBox in new[] { name, script, module, arguments, working, environment })
            textBox.LostFocus += save;

        var add = new Button { Content = T("Add") };
        add.Click += (_, _) =>
        {
            // If the selected document is a Python file, the new configuration is built from it.
            // Otherwise it starts blank, with the project root as its working directory.
            var path = _model.Selected is { IsPython: true } document ? document.Path : null;
            var config = path is null
                ? new RunConfiguration { Id = Guid.NewGuid().ToString("D"), Name = "New Configuration", WorkingDirectoryPath = _model.Project.Root }
                : RunConfiguration.ForScript(path, _model.Project.Root);
            // UniqueName gives the name a variant that the existing configurations do not already
            // use.
            config = config with { Name = RunConfiguration.UniqueName(
                config.Name, _state.RunConfigurations) };
            _state.RunConfigurations.Add(config);
            Load();
            // The new entry was appended, so it is last among the saved ones, and selecting it
            // opens it in the form.
            list.SelectedIndex = _state.RunConfigurations.Count(r => !r.IsCurrentEditor) - 1;
        };
        var remove = new Button { Content = T("Remove") };
        remove.Click += (_, _) =>
        {
            if(editing is null) return;
            // If the removed entry was the selected run target, the selection falls back to the
            // current-editor configuration.
            _state.RunConfigurations.Remove(editing);
            if(_state.SelectedRunConfigurationId == editing.Id)
                _state.SelectedRunConfigurationId = RunConfiguration.CurrentEditorId;
            // Cleared so that a Save triggered by a late LostFocus returns early instead of
            // writing a removed entry back.
            editing = null;
            Load();
        }
        ;
        _runAdd = add;
        _runError = error;
        Load();

        var left = new StackPanel { Spacing = 8, Width = 220, Children = { list,
            new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { add, remove } },
            new TextBlock
            {
                Text = T("Shared fields are written to .pyeditor/project.json when you create the project configuration; environment values never are."),
                TextWrapping = TextWrapping.Wrap, FontSize = 11, Foreground = ThemeService.Brush("PyMutedTextBrush")
            }
        }};
        var grid = new Grid
        {
            ColumnSpacing = 16, Padding = new Thickness(0, 8, 0, 0),
            ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Auto },
                                  new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) } }
        };
        grid.Children.Add(left);
        var right = new ScrollViewer { Content = editor };
        Grid.SetColumn(right, 1);
        grid.Children.Add(right);
        // The banner is shown only when EnvironmentFileNotice returns text for the project root.
        var notice = ProjectDiscovery.EnvironmentFileNotice(_model.Project.Root);
        var banner = new TextBlock { Text = notice ?? "", TextWrapping = TextWrapping.Wrap,
            Visibility = notice is null ? Visibility.Collapsed : Visibility.Visible,
            Margin = new Thickness(0, 6, 0, 6) };
        return Ui.Panel(banner, grid);
    }
}
