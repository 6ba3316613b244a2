/*
 * Tests run against the process-wide AppServices statics and throwaway folders: settings written
 * through Update are read back from the same file and announced through Changed, a damaged file
 * falls back to defaults, an opened project shows on the start screen, and interpreter resolution
 * follows the project's mode. Because AppServices is shared by every test, the first test removes
 * its listener in finally.
 */
using PyEditor.Core.Python;
using PyEditor.Desktop;

namespace PyEditor.Tests;

public sealed class AppServicesTests
{
    [Fact]
    public void Settings_are_saved_and_read_back_and_listeners_hear_of_the_change()
    {
        var heard = 0;
        // heard is taken from the event's argument, not from Current, so the later assert proves
        // Changed fired and carried the new value.
        EventHandler<PyEditor.Core.Settings.AppSettings> listener = (_, settings) => heard = settings.FontSize;
        AppServices.Settings.Changed += listener;
        try
        {
            AppServices.Settings.Update(s => s.FontSize = 17);
        }
        finally
        {
            AppServices.Settings.Changed -= listener;
        }
        Assert.Equal(17, heard);
        // A second SettingsService reads the file from disk, so 17 here means the value was
        // persisted, not just held in memory.
        Assert.Equal(17, new SettingsService(AppServices.Settings.File).Current.FontSize);
    }

    [Fact]
    public void A_damaged_settings_file_gives_the_defaults()
    {
        using var folder = new TempFolder();
        // "{ not json" makes deserialization throw JsonException, which Load catches and answers
        // with a new AppSettings.
        var settings = new SettingsService(folder.Write("settings.json", "{ not json"));
        Assert.Equal(new PyEditor.Core.Settings.AppSettings().FontSize, settings.Current.FontSize);
    }

    [Fact]
    public void An_opened_project_is_listed_on_the_start_screen()
    {
        using var workspace = new Workspace();

        Assert.Contains(ProjectCard.Load(), card => card.Path == workspace.Root && !card.IsStarter);
    }

    [Fact]
    public void The_interpreter_follows_the_project_mode()
    {
        using var workspace = new Workspace(InterpreterMode.ProjectEnvironment);
        // Before .venv exists, project-environment mode has no interpreter to offer.
        Assert.False(workspace.Model.Interpreter.IsAvailable);

        var venv = System.Diagnostics.Process.Start(TestMachine.Python, ["-m", "venv", "--without-pip", Path.Combine(workspace.Root, ".venv")]);
        venv.WaitForExit();
        workspace.Model.RefreshInterpreter();

        Assert.Equal(InterpreterMode.ProjectEnvironment, workspace.Model.Interpreter.Mode);
        // The expected path uses the bin/python layout of a venv.
        Assert.Equal(Path.Combine(workspace.Root, ".venv", "bin", "python"), workspace.Model.Interpreter.Executable);
        workspace.Model.Project.State.InterpreterMode = InterpreterMode.Custom;
        // After the mode is switched to Custom, the shared resolver returns TestMachine.Python
        // instead of the venv.
        Assert.Equal(TestMachine.Python, AppServices.Interpreters.Resolve(workspace.Model.Project).Executable);
    }
}
