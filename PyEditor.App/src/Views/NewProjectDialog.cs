/*
 * Collects a project name, a location, a template and the virtual environment and Git choices,
 * then creates the project when Create is pressed. OnCreate first resolves a Python interpreter,
 * then writes the template files. It then optionally builds a .venv and runs git init, and finally
 * sets CreatedProject and FileToOpen for the caller. IO, argument and access errors show their
 * message and keep the dialog open. The location box is read-only and changes only through the
 * folder picker.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PyEditor.App.Controls;
using PyEditor.App.Services;
using PyEditor.Core.Git;
using PyEditor.Core.Localization;
using PyEditor.Core.Projects;
using PyEditor.Desktop;

namespace PyEditor.App.Views;

/// <summary>
/// New project: a location, a name, a template, and whether to create a virtual
/// environment and initialize Git. The dialog creates the project; the host then opens it.
/// </summary>
public sealed class NewProjectDialog : ContentDialog
{
    private readonly Window _owner;
    private readonly TextBox _name;
    private readonly TextBox _location;
    private readonly RadioButtons _template;
    private readonly CheckBox _venv;
    private readonly CheckBox _git;
    private readonly TextBlock _status;
    private readonly ProgressBar _progress;

    /// <summary>
    /// Stays null unless every creation step in OnCreate finished.
    /// </summary>
    public string? CreatedProject { get; private set; }
    /// <summary>The entry point of the created project.</summary>
    public string? FileToOpen { get; private set; }

    public NewProjectDialog(Window owner)
    {
        _name = new LiteralTextBox { Header = AppText.T("Name"), Text = AppText.T("My Project") };
        _location = new LiteralTextBox { Header = AppText.T("Location"), IsReadOnly = true };
        _template = new RadioButtons { Header = AppText.T("Template") };
        _venv = new CheckBox { Content = AppText.T("Create a virtual environment (.venv)"), IsChecked = true };
        // With no Git found, the box is unchecked and disabled, so no init is attempted.
        _git = new CheckBox { Content = AppText.T("Initialize a Git repository"),
            IsChecked = GitClient.FindGit() is not null, IsEnabled = GitClient.FindGit() is not null };
        _status = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12 };
        _progress = new ProgressBar { IsIndeterminate = true, Visibility = Visibility.Collapsed };
        _owner = owner;

        Title = AppText.T("New Python Project");
        PrimaryButtonText = AppText.T("Create");
        CloseButtonText = AppText.T("Cancel");
        DefaultButton = ContentDialogButton.Primary;

        _location.Text = AppServices.DefaultProjectsFolder;
        _template.Items.Add(AppText.T("Script — a main.py to start from"));
        _template.Items.Add(AppText.T("Application — main.py, tests and requirements.txt"));
        _template.Items.Add(AppText.T("Package — src layout with pyproject.toml"));
        // OnCreate casts the selected index to ProjectTemplateKind, so the item order must match
        // that enum's values. Index 1 selects the Application template.
        _template.SelectedIndex = 1;

        Button browse = new() { Content = AppText.T("Browse…"), VerticalAlignment = VerticalAlignment.Bottom };
        browse.Click += async (_, _) =>
        {
            // A cancelled picker returns null and leaves the location unchanged.
            if (await Dialogs.PickFolderAsync(_owner) is { } folder)
                _location.Text = folder;
        };
        Grid locationRow = new() { ColumnSpacing = 8 };
        locationRow.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        locationRow.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        locationRow.Children.Add(_location);
        Grid.SetColumn(browse, 1);
        locationRow.Children.Add(browse);

        StackPanel body = new() { Spacing = 12, MinWidth = 460 };
        body.Children.Add(_name);
        body.Children.Add(locationRow);
        body.Children.Add(_template);
        body.Children.Add(_venv);
        body.Children.Add(_git);
        body.Children.Add(_progress);
        body.Children.Add(_status);
        Content = body;

        // Selecting the default name lets typing replace it at once.
        _name.Loaded += (_, _) => { _name.Focus(FocusState.Programmatic); _name.SelectAll(); };
        PrimaryButtonClick += OnCreate;
    }

    private async void OnCreate(ContentDialog sender, ContentDialogButtonClickEventArgs args)
    {
        // The deferral holds the dialog open across the awaits below, and args.Cancel can still
        // keep it open after an error.
        var deferral = args.GetDeferral();
        IsPrimaryButtonEnabled = false;
        _progress.Visibility = Visibility.Visible;
        try
        {
            // Math.Max maps "no selection" (-1) to the first template.
            var kind = (ProjectTemplateKind)Math.Max(_template.SelectedIndex, 0);
            // Resolve the interpreter before creating anything, so a template that declares a
            // Python requirement fails early when no installed interpreter satisfies it.
            string? interpreter = null;
            if (_venv.IsChecked == true)
            {
                var requirement = new Core.Python.ProjectPythonRequirement(ProjectTemplates.PythonRequirement(kind), null);
                if (requirement.HasDeclarations)
                {
                    var selection = await requirement.SelectInstalledAsync(await AppServices.Interpreters.InstalledCandidatesAsync());
                    // An unsatisfied requirement becomes an IOException, which the catch below
                    // shows, and no files have been written yet.
                    interpreter = selection.Interpreter ?? throw new IOException(selection.Problem);
                }
                else
                {
                    // With no declared requirement the base interpreter is used. If it is null,
                    // the environment step below is skipped.
                    interpreter = AppServices.Interpreters.BaseInterpreter();
                }
            }
            // The returned root is the base for the .venv, Git and entry-point paths.
            string root = ProjectTemplates.CreateProject(_location.Text, _name.Text, kind);
            if (_venv.IsChecked == true)
            {
                _status.Text = AppText.T("Creating the virtual environment…");
                if (interpreter is not null)
                {
                    var result = await Core.Python.VirtualEnvironmentManager.CreateAsync(
                        interpreter, Path.Combine(root, ".venv"));
                    // An environment failure is only reported, and the dialog still closes with
                    // the project created.
                    if (!result.Succeeded) _status.Text = AppText.T("The project was created, but the environment failed: ")
                        + result.StandardError.Trim();
                }
            }
            if (_git.IsChecked == true)
            {
                _status.Text = AppText.T("Initializing Git…");
                // The result of git init is not inspected.
                await new GitClient(root).InitAsync();
            }
            CreatedProject = root;
            // The Package template's entry point is src/<module name>/__main__.py, and the other
            // templates use main.py in the root.
            FileToOpen = kind == ProjectTemplateKind.Package
                ? Path.Combine(root, "src", ProjectTemplates.ModuleName(_name.Text), "__main__.py")
                : Path.Combine(root, "main.py");
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException)
        {
            _status.Text = ex.Message;
            _status.Foreground = ThemeService.Brush("PyErrorBrush");
            // Cancel keeps the dialog open for a retry. If the error came after CreateProject, the
            // folder already exists but CreatedProject stays null.
            args.Cancel = true;
        }
        finally
        {
            _progress.Visibility = Visibility.Collapsed;
            // Re-enabled on success and on failure alike, so a cancelled attempt can be retried.
            IsPrimaryButtonEnabled = true;
            deferral.Complete();
        }
    }
}
