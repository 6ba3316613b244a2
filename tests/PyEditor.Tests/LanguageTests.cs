/*
 * Runs language features through a Workspace against the app's bundled toolchain, which the
 * constructor assembles before each test. Each test writes Python files, opens one in the editor,
 * asks for a feature at a line and column with Editor.Ask, and waits with Workspace.Until for the
 * editor content, selection or status to change. The last test points a LanguageService at an
 * empty folder to check the error it gives when no server is there.
 */
using PyEditor.Core.Tools;
using PyEditor.Desktop;

namespace PyEditor.Tests;

public sealed class LanguageTests
{
    public LanguageTests() => TestToolchain.AssembleAppToolchain();

    [Fact]
    public async Task Completion_and_go_to_definition_come_from_pyright()
    {
        using var workspace = new Workspace();
        workspace.Folder.Write("helper.py", "def greet(name):\n    return name\n");
        await workspace.OpenAsync("main.py", "import helper\n\nhelper.gre\n");

        workspace.Editor.Ask("completion", 3, 11);
        var items = await workspace.Editor.Completions.Task.WaitAsync(TimeSpan.FromSeconds(90));
        Assert.Contains(items, item => item.Label == "greet");

        workspace.Editor.Type("import helper\n\nhelper.greet('x')\n");
        // Column 9 falls inside "greet", and going to the definition selects helper.py.
        workspace.Editor.Ask("definition", 3, 9);
        await Workspace.Until(() => workspace.Model.Selected?.Name == "helper.py");
    }

    [Fact]
    public async Task Rename_rewrites_every_use_through_rope()
    {
        using var workspace = new Workspace();
        var helper = workspace.Folder.Write("helper.py", "def greet(name):\n    return name\n");
        await workspace.OpenAsync("main.py", "import helper\n\nhelper.greet('x')\n");
        // An unsaved line moves the code down: the rename acts on the text the editor shows.
        workspace.Editor.Type("# note\nimport helper\n\nhelper.greet('x')\n");

        workspace.Editor.Ask("rename", 4, 9, "welcome");

        await Workspace.Until(() => workspace.Editor.Content == "# note\nimport helper\n\nhelper.welcome('x')\n");
        Assert.Equal("def welcome(name):\n    return name\n", File.ReadAllText(helper));
        Assert.False(workspace.Model.Selected!.IsDirty);

        // A module's rename moves its file, and the move counts as one edit.
        workspace.Editor.Ask("rename", 2, 9, "tools");

        await Workspace.Until(() => workspace.Editor.Content == "# note\nimport tools\n\ntools.welcome('x')\n");
        Assert.True(File.Exists(Path.Combine(workspace.Root, "tools.py")));
        await Workspace.Until(() => workspace.Model.StatusText == "Renamed to tools: 3 edits across 2 files");
    }

    [Fact]
    public async Task Without_the_bundled_server_a_request_says_so()
    {
        using var empty = new TempFolder();
        // A BundledToolchain pointed at an empty folder has no server, so the request fails with
        // "not installed" in Stderr.
        var result = await new LanguageService(new BundledToolchain(empty.Path)).RequestAsync("hover", empty.Path, "a.py", "", 1, 1);
        Assert.False(result.Ok);
        Assert.Contains("not installed", result.Stderr);
    }
}
