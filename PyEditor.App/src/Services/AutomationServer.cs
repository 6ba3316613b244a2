/*
 * Routes automation requests, each a verb plus one argument string arriving through
 * PyEditor.Desktop.AutomationPipe, to the active project window, the launcher, the settings window
 * or the project catalog, and returns an object describing the resulting state. StartIfEnabled
 * hands HandleAsync to the pipe as its callback, and HandleAsync reads WindowManager.ActiveProject
 * once per request; most verbs return an Error object when there is no active window. Arguments
 * pack several fields with '|' (a space for a few verbs), often split with a maximum count so the
 * last field may itself contain separators. Some verbs start work without awaiting it and then
 * wait a fixed delay before reading state back. Dialog handling walks the visual tree
 * breadth-first with a queue, the same walk DialogBounds and DialogTexts use.
 */
using System.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;

namespace PyEditor.App.Services;

public static class AutomationServer
{
    /// <summary>
    /// Whether anything starts is decided inside AutomationPipe.StartIfEnabled; this class only
    /// supplies the handler it calls for each request.
    /// </summary>
    public static void StartIfEnabled() => PyEditor.Desktop.AutomationPipe.StartIfEnabled(HandleAsync);

    /// <summary>
    /// Parse failures, such as a missing '|' field, a non-numeric index or an unknown enum name,
    /// throw out of this method; only the import verb catches an exception itself.
    /// </summary>
    static async Task<object?> HandleAsync(string verb, string argument)
    {
        // Captured once, so verbs that open or close windows keep acting on the window that was
        // active when the request arrived.
        var window = WindowManager.ActiveProject;
        switch (verb)
        {
            case "quit-state": return WindowManager.QuitState;
            case "open":
                // An existing file under the active project's root opens as a tab in that window;
                // anything else, such as a folder or a file outside the root, goes to
                // WindowManager.Open.
                if (window != null && File.Exists(argument) && PyEditor.Core.Projects.ProjectPaths.IsInside(argument, window.Workspace.Project.Root))
                    await window.Workspace.OpenFileAsync(argument);
                else WindowManager.Open(new[] { argument });
                // The reply is Accepted in both branches and does not report whether anything
                // actually opened.
                return new { Accepted = true };
            case "open-close":
				// Opens a project and issues file.closeWindow after only 10 ms; BeforeReady
				// records whether the editor was still not ready at that moment, and Closed checks
				// after 1.5 s that the window is gone from OpenProjects.
				var closingWindow = WindowManager.OpenProject(argument);
				if (closingWindow == null) return new { Error = "project did not open" };
				await Task.Delay(10);
				bool beforeReady = !closingWindow.Workspace.Editor.IsReady;
				await closingWindow.ExecuteAsync("file.closeWindow");
				await Task.Delay(1500);
				return new { Closed = !WindowManager.OpenProjects.Contains(closingWindow), BeforeReady = beforeReady };
			case "project-location":
				// At most two pieces, so a path in the second field may contain '|'; an argument
				// such as "open" with no '|' makes locationParts[1] throw.
				string[] locationParts = argument.Split('|', 2);
				if (locationParts[0] == "open")
				{
					// The open subcommand is handled before the window check because it needs no
					// active project window.
					return new { Accepted = WindowManager.OpenProject(locationParts[1]) != null, Windows = WindowManager.OpenProjects.Count };
				}
				if (window == null) return new { Error = "no project window" };
				// Only pin, locate and stop act; any other subcommand falls through and just
				// reports ProjectLocationState. Locate is started without awaiting and given 300
				// ms before the state is read.
				if (locationParts[0] == "pin") window.Panel<PyEditor.App.Panels.PinsPanel>("pins").Pin(locationParts[1]);
				else if (locationParts[0] == "locate") { _ = window.LocateMissingProjectAsync(locationParts[1]); await Task.Delay(300); }
				else if (locationParts[0] == "stop") await window.ExecuteAsync("run.stop");
				return window.ProjectLocationState;
			case "window":
				if (window == null) return new { Error = "no project window" };
				// Split without a limit; resize expects x|y|width|height, so
				// "resize|100|50|1280|800" becomes RectInt32(100, 50, 1280, 800), and columns
				// expects two doubles.
				string[] windowParts = argument.Split('|');
				if (windowParts[0] == "resize")
					window.AppWindow.MoveAndResize(new Windows.Graphics.RectInt32(int.Parse(windowParts[1]), int.Parse(windowParts[2]), int.Parse(windowParts[3]), int.Parse(windowParts[4])));
                else if (windowParts[0] == "columns") window.ResizeSideColumns(double.Parse(windowParts[1]), double.Parse(windowParts[2]));
				else if (window.AppWindow.Presenter is Microsoft.UI.Windowing.OverlappedPresenter overlapped)
				{
					// Maximize and restore apply only when the presenter is an
					// OverlappedPresenter; otherwise the request just returns the layout state.
					if (windowParts[0] == "maximize") overlapped.Maximize();
					else if (windowParts[0] == "restore") overlapped.Restore();
				}
				return window.WindowLayoutState;
			case "launcher":
				// ShowLauncher runs before Launcher is read, and every launcher subcommand acts on
				// that instance.
				WindowManager.ShowLauncher();
                var launcher = WindowManager.Launcher;
				string[] launcherParts = argument.Split('|', 2);
				// A bare "query" with no '|' clears the search by passing an empty string.
				if (launcherParts[0] == "query") launcher.SetSearchQuery(launcherParts.Length > 1 ? launcherParts[1] : "");
				else if (launcherParts[0] == "up") launcher.MoveSearchSelection(-1);
				else if (launcherParts[0] == "down") launcher.MoveSearchSelection(1);
				else if (launcherParts[0] == "clear") launcher.InvokeClearRecent();
				else if (launcherParts[0] == "enter") { launcher.OpenSearchSelection(); return new { Accepted = true }; }
				else if (launcherParts[0] == "new-project") { _ = launcher.ShowNewProjectAsync(); await Task.Delay(300); }
				else if (launcherParts[0] == "clone")
				{
					// The argument is "clone|first|second"; the second split also stops at two
					// pieces, so the second field may contain '|', and a missing second field
					// throws.
					string[] cloneRequest = launcherParts[1].Split('|', 2);
					// Started without awaiting; the 300 ms wait lets the launcher react before
					// SearchState is read.
					_ = launcher.CloneRepositoryAsync(cloneRequest[0], cloneRequest[1]);
					await Task.Delay(300);
				}
				return launcher.SearchState;
			case "catalog":
				string[] catalogParts = argument.Split('|', 2);
				// Register and starter add to the catalog; any other subcommand only reads
				// RecentProjects.
				if (catalogParts[0] == "register")
					PyEditor.Desktop.AppServices.Catalog.Register(catalogParts[1]);
				else if (catalogParts[0] == "starter")
					PyEditor.Desktop.AppServices.Catalog.RegisterStarters(new[] { catalogParts[1] });
				return PyEditor.Desktop.AppServices.Catalog.RecentProjects;
			case "import":
				if (window == null) return new { Error = "no project window" };
                // "source" or "source|extra"; the second field is passed as null when absent.
                string[] parameters = argument.Split('|', 2);
				try
				{
					var items = await window.Panel<PyEditor.App.Panels.ProjectTreePanel>("project").ImportForAutomationAsync(parameters[0], parameters.Length > 1 ? parameters[1] : null);
					return new { Accepted = true, Items = items };
				}
				catch (IOException exception) { return new { Accepted = false, exception.Message }; }
			case "command":
                if (window == null) return new { Error = "no project window" };
				// Not awaited: Accepted after the 300 ms wait means the command was started, not
				// that it finished or succeeded.
				_ = window.ExecuteAsync(argument);
				await Task.Delay(300);
				return new { Accepted = true };
			case "console":
				if (window == null) return new { Error = "no project window" };
				window.ShowDock("console");
				// Literal backslash-n pairs become newlines so multi-line code fits in one
				// argument, e.g. "x = 1\nprint(x)" is sent as two lines.
				await window.Panel<PyEditor.App.Panels.ConsolePanel>("console").SendCodeAsync(argument.Replace("\\n", "\n"));
				return new { Accepted = true };
			case "input":
				if (window == null) return new { Error = "no project window" };
				await window.Panel<PyEditor.App.Panels.RunPanel>("run").SendInputAsync(argument);
				return new { Accepted = true };
			case "panel":
				if (window == null) return new { Error = "no project window" };
				return new { Text = window.PanelText(argument) };
			case "state":
                // The only field returned when no project window is active.
                if (window == null) return new { Running = true };
                var workspace = window.Workspace;
				// Per-document fields come out null when nothing is selected because of the ?.
				// chains. OpenFiles and EditorViewStates are copied here, while Breakpoints,
				// Pinned, ViewStateKeys, DocumentPaths and Problems are handed over as references
				// or lazy LINQ queries that are read whenever the reply is enumerated.
				return new
                {
                    window.Title, Selected = workspace.Selected?.Path, Dirty = workspace.Selected?.IsDirty,
                    Encoding = workspace.Selected?.EncodingName, Editable = workspace.Selected?.IsEditable,
                    PreviewOnly = workspace.Selected?.IsPreviewOnly, PreviewNotice = window.PreviewOnlyNotice,
                    OriginalBytes = workspace.Selected?.OriginalBytes?.Length, HasWorkingCopy = workspace.Selected?.Buffer != null,
                    HasSavedCopy = workspace.Selected?.SavedText != null, workspace.Editor.LoadedPath, Missing = workspace.Selected?.IsMissing,
                    workspace.ProjectFolderMissing, workspace.Project.Root, workspace.Project.InstanceId, OpenFiles = workspace.Project.State.OpenFiles.ToArray(),
                    workspace.Project.State.SelectedFile, EditorViewStates = workspace.Project.State.EditorViewStates.ToDictionary(p => p.Key, p => p.Value),
                    Breakpoints = workspace.Project.State.Breakpoints, Pinned = workspace.Project.State.PinnedFiles,
                    ViewStateKeys = workspace.Project.State.EditorViewStates.Keys, DocumentPaths = workspace.Documents.Select(d => d.Path),
                    Interpreter = workspace.Interpreter.Executable,
                    Problems = workspace.Problems.Select(p => $"{p.Source} {Path.GetFileName(p.File)}:{p.Line}:{p.Column} {p.Severity}: {p.Message}"),
                    Git = workspace.GitStatus.Branch, Changes = workspace.GitStatus.Changes.Count, workspace.StatusText,
                    DependencyPrompt = window.DependencyPrompt,
					RunError = window.Panel<PyEditor.App.Panels.RunPanel>("run").ErrorText
                };
            case "debug-breakpoints":
                if (window == null) return new { Error = "no project window" };
                return window.Panel<PyEditor.App.Panels.DebugPanel>("debug").BreakpointResponses;
            case "breakpoint":
                if (window == null) return new { Error = "no project window" };
                var parts = argument.Split('|');
                // Fields are path|line|flag|extra; the flag defaults to true when absent and the
                // last value to null, so "a.py|12" yields (12, true, null) and "a.py|12|false|x>3"
                // yields (12, false, "x>3").
                await window.Workspace.SetBreakpointAsync(parts[0], new PyEditor.Core.Debugging.BreakpointSpec(int.Parse(parts[1]), parts.Length < 3 || bool.Parse(parts[2]), parts.Length < 4 ? null : parts[3]));
                // Echoes the breakpoints now stored for that path so the caller can confirm the
                // change.
                return new { Accepted = true, Breakpoints = window.Workspace.BreakpointSpecsFor(parts[0]) };
            case "interpreter":
                if (window == null) return new { Error = "no project window" };
				var interpreterArguments = argument.Split('|', 2);
				// Enum.Parse ignores case here; an unknown mode name throws before anything is
				// saved.
				window.Workspace.Project.State.InterpreterMode = Enum.Parse<PyEditor.Core.Python.InterpreterMode>(interpreterArguments[0], true);
				if (interpreterArguments.Length > 1)
					window.Workspace.Project.State.CustomInterpreterPath = interpreterArguments[1];
				// The state is saved before RefreshInterpreter so the reply reflects the newly
				// resolved interpreter.
				window.Workspace.Project.Save(); window.Workspace.RefreshInterpreter();
                return new { Mode = window.Workspace.Interpreter.Mode.ToString(), window.Workspace.Interpreter.Executable };
			case "language":
				// A null selected document also covers a missing window, so the window! below is
				// reached only when a window exists.
				var selectedDocument = window?.Workspace.Selected;
				if (selectedDocument == null) return new { Error = "no selected document" };
				var workspaceForLanguage = window!.Workspace;
				var languageArguments = argument.Split('|');
				string languageFeature = languageArguments[0];
				// Line and column default to 1 when omitted, so "hover" alone asks about the first
				// character.
				int languageLine = languageArguments.Length > 1 ? int.Parse(languageArguments[1]) : 1;
				int languageColumn = languageArguments.Length > 2 ? int.Parse(languageArguments[2]) : 1;
				// A null text result is treated as an empty document.
				string content = await workspaceForLanguage.TextOfAsync(selectedDocument) ?? "";
				// BuildRequest is used only to report its "extraPaths" entry; the actual request
				// goes through Language.RequestAsync with the same feature, root, path, content,
				// position and interpreter.
				var request = PyEditor.Core.Tools.LanguageServerClient.BuildRequest(
					PyEditor.Desktop.AppServices.Toolchain, languageFeature, workspaceForLanguage.Project.Root,
					selectedDocument.Path, content, languageLine, languageColumn, null, workspaceForLanguage.Interpreter.Executable,
					workspaceForLanguage.Interpreter.UsesBundledRuntime);
				var response = await PyEditor.Desktop.AppServices.Language.RequestAsync(
					languageFeature, workspaceForLanguage.Project.Root, selectedDocument.Path, content,
					languageLine, languageColumn, executable: workspaceForLanguage.Interpreter.Executable,
					usesBundledRuntime: workspaceForLanguage.Interpreter.UsesBundledRuntime);
				return new { ExtraPaths = request["extraPaths"], Result = response };
			case "tests":
				if (window == null) return new { Error = "no project window" };
				var testsPanel = window.Panel<PyEditor.App.Panels.TestsPanel>("tests");
				// "filter true" and "open 3": the slices skip the seven-character "filter " and
				// the five-character "open " prefixes; any other argument just reads TestState.
				if (argument.StartsWith("filter ", StringComparison.Ordinal))
					testsPanel.SetFailedOnly(bool.Parse(argument[7..]));
				else if (argument.StartsWith("open ", StringComparison.Ordinal))
					await testsPanel.OpenTestAsync(int.Parse(argument[5..]));
				return testsPanel.TestState;
            case "environment":
				if (window == null) return new { Error = "no project window" };
				window.ShowRight("environment");
                var environmentPanel = window.Panel<PyEditor.App.Panels.EnvironmentPanel>("environment");
				// The panel is shown first and refreshed before its two fields are read, so the
				// reply reflects the current environment.
				await environmentPanel.RefreshAsync();
                return new { environmentPanel.RequirementWarning, environmentPanel.EnvironmentNotice };
            case "packages":
                if (window == null) return new { Error = "no project window" };
                window.ShowDock("packages");
                var packagePanel = window.Panel<PyEditor.App.Panels.PackagesPanel>("packages");
                // Each argument maps to one panel action; "prepare" awaits environment creation
                // while "prepare-start" only starts it and waits 300 ms. Anything else just reads
                // RefreshState.
                if (argument == "updates") await packagePanel.RefreshAsync(true);
                else if (argument == "refresh") await packagePanel.RefreshAsync(false);
				else if (argument == "add-pip") packagePanel.InvokePipRepair();
				else if (argument == "prepare") await packagePanel.CreateProjectEnvironmentAsync(false, true);
				else if (argument == "prepare-start") { _ = packagePanel.CreateProjectEnvironmentAsync(false, true); await Task.Delay(300); }
				else if (argument == "dependencies") await packagePanel.InstallProjectDependenciesAsync();
				else if (argument == "retry") packagePanel.InvokeRefreshRetry();
				return packagePanel.RefreshState;
			case "accessibility":
				// The pattern fails for a null window too, and binds the window's content as the
				// root that accessibility reads walk.
				if (window?.Content is not FrameworkElement accessibilityRoot) return new { Error = "no project window" };
				// Up to three fields: subcommand, target and, for select, a boolean; the third
				// piece may contain '|'.
				string[] accessibilityRequest = argument.Split('|', 3);
				switch (accessibilityRequest[0])
				{
					// These settings subcommands return the settings window's inspection instead
					// of the project window's tree.
					case "settings":
						Views.Settings.SettingsWindow.Show(accessibilityRequest[1]);
						await Task.Delay(300);
						return Views.Settings.SettingsWindow.InspectForAutomation();
					case "settings-language":
						Views.Settings.SettingsWindow.Show("general");
						return new { Selected = Views.Settings.SettingsWindow.SelectLanguageForAutomation(accessibilityRequest[1]), Settings = Views.Settings.SettingsWindow.InspectForAutomation() };
					case "credentials":
                        Views.Settings.SettingsWindow.Show("ai");
                        await Task.Delay(300);
						Views.Settings.SettingsWindow.SelectCredentialsForAutomation(int.Parse(accessibilityRequest[1]));
						await Task.Delay(200);
						return Views.Settings.SettingsWindow.InspectForAutomation();
					// This, tree-toggle, examples and any unknown subcommand break out and end in
					// the accessibility read below.
					case "close-settings":
						Views.Settings.SettingsWindow.CloseForAutomation();
						window.BringToFront();
						break;
					case "invoke":
						bool invoked = AccessibilityInspection.Invoke(accessibilityRoot, accessibilityRequest[1]);
						await Task.Delay(200);
						return new { Invoked = invoked };
					case "select":
						// Select needs the third field as a bool; without it
						// accessibilityRequest[2] throws.
						bool selected = AccessibilityInspection.Select(accessibilityRoot, accessibilityRequest[1], bool.Parse(accessibilityRequest[2]));
                        await Task.Delay(200);
						return new { Selected = selected };
					case "tree-toggle":
						window.Panel<PyEditor.App.Panels.ProjectTreePanel>("project").ToggleForAutomation(accessibilityRequest[1]);
						await Task.Delay(200);
						break;
					case "examples":
						window.ShowLeft("learn"); window.Panel<PyEditor.App.Panels.LearnPanel>("learn").ShowExamples(); await Task.Delay(200);
						break;
				}
				// Read after the action so the reply shows the tree as it now stands.
				return AccessibilityInspection.Read(accessibilityRoot, window.SelectionTools);
			case "assistant":
				if (window == null) return new { Error = "no project window" };
				window.ShowRight("assistant");
				var assistant = window.Panel<PyEditor.App.Panels.AssistantPanel>("assistant");
				// At most two pieces, so a message sent with "send" may itself contain '|'.
				string[] aiRequest = argument.Split('|', 2);
				switch (aiRequest[0])
				{
					case "send": assistant.InvokeSend(aiRequest[1]); break;
					case "stop": assistant.InvokeStop(); break;
					case "new": assistant.InvokeNewChat(); break;
					case "retry": assistant.InvokeRetry(int.Parse(aiRequest[1])); break;
					case "select-model": assistant.SelectModel(aiRequest[1]); break;
					case "refresh": await assistant.RefreshModelsAsync(background: false); break;
					case "background-refresh": await assistant.RefreshModelsAsync(background: true); break;
					case "activate": window.BringToFront(); break;
					// Only a loopback http URI is accepted; any other scheme or host returns an
					// error before settings change, and a malformed URI throws in the constructor.
					case "configure-fixture":
						var fixtureUri = new Uri(aiRequest[1]);
						if (!fixtureUri.IsLoopback || fixtureUri.Scheme != Uri.UriSchemeHttp) return new { Error = "fixture server must be loopback HTTP" };
                        // The stored model is cleared so ReloadModels picks from what the new
                        // server offers.
                        PyEditor.Desktop.AppServices.Settings.Update(settings => { settings.AssistantProvider = PyEditor.Core.Settings.AssistantProviderId.Ollama; settings.OllamaUrl = fixtureUri.AbsoluteUri; settings.AssistantModel = null; });
						assistant.ReloadModels();
						break;
					// Returns the settings result directly instead of the assistant state.
					case "context":
						Views.Settings.SettingsWindow.Show("ai");
                        await Task.Delay(250);
						return Views.Settings.SettingsWindow.SelectOllamaContext(int.Parse(aiRequest[1]));
					case "close-settings":
						Views.Settings.SettingsWindow.CloseForAutomation();
						window.BringToFront();
						break;
				}
				// Every subcommand that breaks, including unknown ones, ends with the assistant's
				// state.
				return assistant.NativeState;
			case "preview":
				if (window == null) return new { Error = "no project window" };
				window.ShowRight("preview");
				var preview = window.Panel<PyEditor.App.Panels.PreviewPanel>("preview");
				if (argument == "refresh") await preview.RefreshAsync();
				else if (argument.StartsWith("eval|", StringComparison.Ordinal)) return new { Value = await preview.InspectAsync(argument["eval|".Length..]) };
                return preview.State;
			case "search":
				if (window == null) return new { Error = "no project window" };
				// "query|text|second|third" with the last two optional and defaulting to empty;
				// the limit of four keeps any '|' in the final field.
				string[] searchParts = argument.Split('|', 4);
				var search = window.Panel<PyEditor.App.Panels.SearchPanel>("search");
				// "hide" switches the left side back to the project panel; every other subcommand
				// shows search first.
				if (searchParts[0] == "hide") window.ShowLeft("project"); else window.ShowLeft("search");
				if (searchParts[0] == "query") await search.SearchForAsync(searchParts[1], searchParts.Length > 2 ? searchParts[2] : "", searchParts.Length > 3 ? searchParts[3] : "");
				else if (searchParts[0] == "replace-start") search.InvokeReplaceAll();
				else if (searchParts[0] == "open") await search.OpenResultAsync(searchParts[1]);
				return search.AutomationState;
			case "tabs":
				if (window == null) return new { Error = "no project window" };
				string[] tabParts = argument.Split('|', 3);
				// "move|path|index" moves a tab to that position.
				if (tabParts[0] == "move") window.MoveTab(tabParts[1], int.Parse(tabParts[2]));
				else if (tabParts[0] == "open-menu") window.ShowOpenFilesMenu();
				else if (tabParts[0] == "select-menu" && !window.InvokeOpenFile(tabParts[1])) return new { Error = "menu item not found" };
				else if (tabParts[0] == "edit-switch")
				{
					// The third field is a JSON string, decoded and re-encoded as a JavaScript
					// literal so quotes and newlines survive inside setValue; the editor text is
					// replaced before switching to the file named in the second field.
					string? replacement = System.Text.Json.JsonSerializer.Deserialize<string>(tabParts[2]);
					await window.Workspace.Editor.EvaluateAsync(
						"void window.editor.setValue(" + System.Text.Json.JsonSerializer.Serialize(replacement) + ", -1)");
					await window.Workspace.OpenFileAsync(tabParts[1]);
				}
				return window.TabState;
			case "editor-menu":
				if (window == null) return new { Error = "no project window" };
				// "invoke|label" activates a menu item; any other argument opens the menu and
				// returns what it shows.
				if (argument.StartsWith("invoke|", StringComparison.Ordinal)) return new { Accepted = window.InvokeEditorMenu(argument["invoke|".Length..]) };
				return window.ShowEditorMenu();
			case "pip":
				if (window == null) return new { Error = "no project window" };
				window.ShowDock("packages");
				// The whole argument is passed to the install call.
				await window.Panel<PyEditor.App.Panels.PackagesPanel>("packages").InstallAsync(argument, false);
				return new { Accepted = true };
			case "commit":
				if (window == null) return new { Error = "no project window" };
				window.ShowDock("git");
				await window.Panel<PyEditor.App.Panels.GitPanel>("git").CommitAllAsync(argument);
				return new { Accepted = true };
			case "git":
				if (window == null) return new { Error = "no project window" };
				window.ShowDock("git");
				var gitPanel = window.Panel<PyEditor.App.Panels.GitPanel>("git");
				string[] gitParts = argument.Split('|', 3);
				switch (gitParts[0])
				{
					case "refresh": await gitPanel.RefreshAsync(); break;
					// The -start subcommands launch work without awaiting and return state after
					// 300 ms, while refresh, open and diff wait for completion. For diff, the
					// optional third field defaults to false.
					case "stage-start": _ = gitPanel.StageAsync([gitParts[1]]); await Task.Delay(300); break;
					case "commit-start": _ = gitPanel.CommitStagedAsync(gitParts[1]); await Task.Delay(300); break;
					case "commit-all-start": _ = gitPanel.CommitAllAsync(gitParts[1]); await Task.Delay(300); break;
					case "open": await gitPanel.OpenChangeAsync(gitParts[1]); break;
					case "diff": await gitPanel.ShowChangeDiffAsync(gitParts[1], gitParts.Length > 2 && bool.Parse(gitParts[2])); break;
					case "fetch-start": _ = gitPanel.FetchAsync(); await Task.Delay(300); break;
					case "identity-start": _ = gitPanel.AskIdentityAsync(); await Task.Delay(300); break;
				}
				return gitPanel.AutomationState;
			case "tree-markers":
				if (window == null) return new { Error = "no project window" };
				return window.Panel<PyEditor.App.Panels.ProjectTreePanel>("project").AutomationMarkers;
			case "clone":
				if (window == null) return new { Error = "no project window" };
				string[] cloneParts = argument.Split('|', 2);
				// The window is checked but not used; the clone runs with the two fields as given
				// and the reply carries the outcome and combined output.
				var clone = await PyEditor.Desktop.RepositoryCloner.CloneAsync(cloneParts[0], cloneParts[1]);
				return new { Success = clone.Result.Succeeded, clone.Folder, Output = clone.Result.CombinedOutput };
			case "terminal-new":
				if (window == null) return new { Error = "no project window" };
				window.ShowDock("terminal");
				// Not awaited, so Accepted returns before the session exists; session-state can be
				// polled for the new process id.
				window.Panel<PyEditor.App.Panels.TerminalPanel>("terminal").RequestNewSessionAsync();
				return new { Accepted = true };
			case "console-interrupt":
				if (window == null) return new { Error = "no project window" };
				await window.Panel<PyEditor.App.Panels.ConsolePanel>("console").InterruptAsync();
				return new { Accepted = true };
			case "console-new":
				if (window == null) return new { Error = "no project window" };
				window.ShowDock("console");
				window.Panel<PyEditor.App.Panels.ConsolePanel>("console").RequestNewSessionAsync();
				return new { Accepted = true };
			case "session-state":
				if (window == null) return new { Error = "no project window" };
				// Process ids of both sessions let a caller see whether a new session replaced the
				// old one.
				return new { Terminal = window.Panel<PyEditor.App.Panels.TerminalPanel>("terminal").SessionProcessId, Console = window.Panel<PyEditor.App.Panels.ConsolePanel>("console").SessionProcessId };
			case "terminal-text":
				if (window == null) return new { Error = "no project window" };
				return new { Text = await window.Panel<PyEditor.App.Panels.TerminalPanel>("terminal").BufferTextAsync() };
			case "terminal-eval":
				if (window == null) return new { Error = "no project window" };
				return new { Value = await window.Panel<PyEditor.App.Panels.TerminalPanel>("terminal").EvaluateAsync(argument) };
			case "run-output":
				if (window == null) return new { Error = "no project window" };
				var runOutputPanel = window.Panel<PyEditor.App.Panels.RunPanel>("run");
				// All '|'-separated fields go to the run panel before its viewport state is read.
				runOutputPanel.InspectOutput(argument.Split('|'));
				return runOutputPanel.OutputViewportState;
			case "terminal-send":
				if (window == null) return new { Error = "no project window" };
				// Literal backslash-r pairs become carriage returns so a sent line can be
				// submitted.
				window.Panel<PyEditor.App.Panels.TerminalPanel>("terminal").SendText(argument.Replace("\\r", "\r"));
				return new { Accepted = true };
			case "move":
			case "rename":
				if (window == null) return new { Error = "no project window" };
				string[] moveParts = argument.Split('|', 2);
				// Both verbs share parsing; the two-piece split lets the destination contain '|',
				// and a single field is rejected.
				if (moveParts.Length != 2) return new { Error = "expected source|destination" };
				if (verb == "rename") await window.Workspace.RenameAsync(moveParts[0], moveParts[1]);
				else await window.Workspace.MoveAsync(moveParts[0], moveParts[1]);
				return new { Accepted = true };
            case "select":
                if (window == null) return new { Error = "no project window" };
				// Only documents already open are matched, comparing paths with
				// ProjectPaths.PathsEqual.
				var document = window.Workspace.Documents.FirstOrDefault(d => PyEditor.Core.Projects.ProjectPaths.PathsEqual(d.Path, argument));
				if (document == null) return new { Error = "document not open" };
				await window.Workspace.SelectAsync(document);
		        return new { Accepted = true };
			case "save-as":
                var saveDocument = window?.Workspace.Selected;
				if (saveDocument == null) return new { Error = "no document" };
				// The window! is reached only when a selected document exists, which implies a
				// window.
				return new { Accepted = await window!.Workspace.SaveAsAsync(saveDocument, argument) };
			case "dialog":
				// Dialogs are gathered from every project window plus the launcher, not just the
				// active window.
				var windows = WindowManager.OpenProjects.Cast<Window>().ToList();
				if (WindowManager.Launcher is { } launcherWindow) windows.Add(launcherWindow);
                var visibleDialogs = new List<ContentDialog>();
				foreach (var candidate in windows)
				{
					var candidateRoot = candidate.Content?.XamlRoot;
					if (candidateRoot == null) continue;
					foreach (var popup in VisualTreeHelper.GetOpenPopupsForXamlRoot(candidateRoot))
						if (popup.Child is ContentDialog dialogCandidate) visibleDialogs.Add(dialogCandidate);
				}
				// Dialogs are tried in collection order and the first one matching the argument
				// answers.
				foreach (var dialog in visibleDialogs)
				{
					if (argument == "run-configurations" && dialog.Content is Pivot pivot)
					{
						// "run-configurations" selects the second pivot item of the first dialog
						// whose content is a Pivot.
						pivot.SelectedIndex = 1;
						return new { Accepted = true };
					}
					if (argument.StartsWith("run-", StringComparison.Ordinal) && dialog is Views.ProjectSettingsDialog settingsDialog)
                        return settingsDialog.AutomationRunCommand(argument);
					if (argument == "layout" && dialog is Views.LocalHistoryDialog historyDialog) return historyDialog.LayoutState;
					if (argument == "accessibility") return AccessibilityInspection.Read(dialog);
					// Returns the title, body text, every visible text block, the button captions
					// and button positions of the first dialog found.
					if (argument == "info") return new { Title = dialog.Title?.ToString(), Content = (dialog.Content as TextBlock)?.Text ?? dialog.Content?.ToString(), Texts = DialogTexts(dialog), dialog.PrimaryButtonText, dialog.SecondaryButtonText, dialog.CloseButtonText, Bounds = DialogBounds(dialog) };
                    // Unknown arguments map to no name, which matches no button, not even an unnamed
                    // one, so the search ends in "dialog button not found".
                    string? buttonName = argument switch { "primary" => "PrimaryButton", "secondary" => "SecondaryButton", "close" => "CloseButton", _ => null };
					// Breadth-first search for a button whose name matches. Pressing it through
					// the automation peer's Invoke pattern acts as an accessibility client would,
					// so the dialog's normal button handling runs.
					var queue = new Queue<DependencyObject>();
					queue.Enqueue(dialog);
					while (queue.TryDequeue(out DependencyObject? current))
					{
						if (current is Button button && button.Name == buttonName && FrameworkElementAutomationPeer.CreatePeerForElement(button)?.GetPattern(PatternInterface.Invoke) is Microsoft.UI.Xaml.Automation.Provider.IInvokeProvider provider)
						{
							provider.Invoke();
							return new { Accepted = true };
						}
						// Without a matching button, the search moves on to the next dialog.
						for (int index = 0; index < VisualTreeHelper.GetChildrenCount(current); index++)
							queue.Enqueue(VisualTreeHelper.GetChild(current, index));
					}
				}
				// Also the reply when no dialog is open at all.
				return new { Error = "dialog button not found" };
			case "capture":
				if (window == null) return new { Error = "no project window" };
				// Split on the first space, so "editor C:\out dir\shot.png" keeps a path
				// containing spaces; an unknown target still replies Accepted.
				string[] captureParts = argument.Split(' ', 2);
				switch (captureParts[0])
				{
					case "editor": await window.Workspace.Editor.CaptureAsync(captureParts[1]); break;
					case "terminal":
						await window.Panel<PyEditor.App.Panels.TerminalPanel>("terminal").CaptureAsync(captureParts[1]); break;
					case "preview":
						await window.Panel<PyEditor.App.Panels.PreviewPanel>("preview").CaptureAsync(captureParts[1]); break;
				}
				return new { Accepted = true };
            case "project-menu":
                if (window == null) return new { Error = "no project window" };
                // "invoke|label" activates a project menu item; otherwise the menu is shown and
                // its items returned.
                if (argument.StartsWith("invoke|", StringComparison.Ordinal))
                    return new { Accepted = window.InvokeProjectMenu(argument["invoke|".Length..]) };
                return new { Items = window.ShowProjectMenu() };
            case "feedback":
                // Opens the feedback window and reports whether telemetry is available.
                Views.FeedbackWindow.Open(); return new { Opened = true, Telemetry = PyEditor.Desktop.Telemetry.IsAvailable };
            case "settings":
                // An empty argument passes null so the window opens without naming a page.
                Views.Settings.SettingsWindow.Show(argument.Length == 0 ? null : argument); return new { Accepted = true };
            case "close-dialogs":
                // Unlike "dialog", only the active window's XamlRoot is searched; each open
                // ContentDialog is hidden and counted.
                var root = window?.Content?.XamlRoot;
                if (root == null) return new { Error = "no project window" };
                int closed = 0;
                foreach (var popup in VisualTreeHelper.GetOpenPopupsForXamlRoot(root)) if (popup.Child is ContentDialog dialog) { dialog.Hide(); closed++; }
                return new { Closed = closed };
            case "history":
                var historyDocument = window?.Workspace.Selected;
                if (historyDocument == null) return new { Error = "no document" };
                // Snapshots of the selected document within the project; "restore 2" restores the
                // third entry, and an index outside the list throws.
                var snapshots = PyEditor.Desktop.AppServices.History.Snapshots(historyDocument.Path, window!.Workspace.Project.Root);
                if (argument.StartsWith("restore ", StringComparison.Ordinal))
                    await window.Workspace.RestoreFromHistoryAsync(historyDocument, snapshots[int.Parse(argument["restore ".Length..])]);
                // Timestamps use the round-trip "o" format; IsDirty shows whether a restore left
                // unsaved changes.
                return new { historyDocument.Path, Snapshots = snapshots.Select(s => s.SavedAt.ToString("o")), historyDocument.IsDirty };
            case "editor":
                if (window == null) return new { Error = "no project window" };
                return new { Text = await window.Workspace.Editor.GetContentAsync() };
            case "eval":
                if (window == null) return new { Error = "no project window" };
                // The argument is run in the editor page and its value returned as the reply.
                return new { Value = await window.Workspace.Editor.EvaluateAsync(argument) };
            // Unknown verbs get the pipe's Unknown marker instead of an error object.
            default: return PyEditor.Desktop.AutomationPipe.Unknown;
        }
    }

    /// <summary>Rectangles for the primary and close buttons, traversed iteratively
    /// so deeply nested dialog content cannot overflow the stack.</summary>
    static object DialogBounds(ContentDialog dialog)
    {
        var queue = new Queue<DependencyObject>();
        var buttons = new List<object>();
        queue.Enqueue(dialog);
        while (queue.TryDequeue(out DependencyObject? current))
        {
            // Only PrimaryButton and CloseButton are reported; a secondary button is left out.
            if (current is Button button && button.Name is "PrimaryButton" or "CloseButton")
            {
                // The button's top-left corner mapped into the root content's coordinates, so a
                // button drawn 300 px right and 420 px down from the window content's origin
                // reports X = 300, Y = 420.
                var point = button.TransformToVisual(dialog.XamlRoot!.Content).TransformPoint(new Windows.Foundation.Point(0, 0));
                buttons.Add(new { button.Name, point.X, point.Y, button.ActualWidth, button.ActualHeight });
            }
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(current); i++)
                queue.Enqueue(VisualTreeHelper.GetChild(current, i));
        }
        // The root size lets a caller relate button positions to the window's current size.
        return new { dialog.XamlRoot!.Size.Width, dialog.XamlRoot.Size.Height, Buttons = buttons };
    }

    /// <summary>
    /// Collects the text of every visible, non-empty TextBlock under root in breadth-first order.
    /// Only each block's own Visibility is checked, so text inside a collapsed parent can still
    /// appear.
    /// </summary>
    static IReadOnlyList<string> DialogTexts(DependencyObject root)
    {
        var texts = new List<string>();
        var queue = new Queue<DependencyObject>();
        queue.Enqueue(root);
        while (queue.TryDequeue(out DependencyObject? current))
        {
            if (current is TextBlock text && text.Visibility == Visibility.Visible && text.Text.Length > 0)
                texts.Add(text.Text);
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(current); i++)
                queue.Enqueue(VisualTreeHelper.GetChild(current, i));
        }
        return texts;
    }
}
