using System.Text.RegularExpressions;
using PyEditor.Core.Processes;

namespace PyEditor.Core.Git;

/// <summary>One account GitHub CLI knows. Verified is false when its stored token no longer works.</summary>
public sealed record GitHubAccount(string Host, string Login, bool Active, bool Verified, string? Protocol);

/// <summary>
/// GitHub accounts through the GitHub CLI (<c>gh</c>), which keeps the credentials and serves them
/// to Git, so the editor itself never holds a GitHub token.
/// </summary>
public static partial class GitHubCli
{
    /// <summary>gh on PATH, or else where its Windows installer puts it; null when it is not installed.</summary>
    public static string? Find() => GitClient.FindProgram("gh", "GitHub CLI");

    /// <summary>
    /// Reads <c>gh auth status</c>, which lists each host followed by its accounts:
    /// "✓ Logged in to github.com account octocat (keyring)" or "X Failed to log in to …", then
    /// "- Active account: true" and "- Git operations protocol: https". gh writes to stdout or
    /// stderr depending on its version and on failures, so both are read. Not signed in gives an
    /// empty list.
    /// </summary>
    public static async Task<IReadOnlyList<GitHubAccount>> AccountsAsync(string gh)
    {
        var result = await ProcessRunner.RunAsync(new ProcessCommand(gh, ["auth", "status"]), TimeSpan.FromSeconds(30));
        var accounts = new List<GitHubAccount>();
        foreach (var line in result.CombinedOutput.Split('\n').Select(l => l.Trim()))
        {
            if (AccountLine().Match(line) is { Success: true } account)
                accounts.Add(new GitHubAccount(account.Groups["host"].Value, account.Groups["login"].Value, false,
                    account.Groups["state"].Value == "Logged in to", null));
            else if (accounts.Count > 0 && line.StartsWith("- Active account:", StringComparison.Ordinal))
                accounts[^1] = accounts[^1] with { Active = line.EndsWith("true", StringComparison.Ordinal) };
            else if (accounts.Count > 0 && line.StartsWith("- Git operations protocol:", StringComparison.Ordinal))
                accounts[^1] = accounts[^1] with { Protocol = line["- Git operations protocol:".Length..].Trim() };
        }
        return accounts;
    }

    public static Task<ProcessResult> SwitchAsync(string gh, GitHubAccount account) =>
        ProcessRunner.RunAsync(new ProcessCommand(gh, ["auth", "switch", "--hostname", account.Host, "--user", account.Login]), TimeSpan.FromSeconds(30));

    public static Task<ProcessResult> SignOutAsync(string gh, GitHubAccount account) =>
        ProcessRunner.RunAsync(new ProcessCommand(gh, ["auth", "logout", "--hostname", account.Host, "--user", account.Login]), TimeSpan.FromSeconds(30));

    /// <summary>
    /// Starts the browser sign-in for github.com over HTTPS. gh prints a one-time code and then
    /// waits for GitHub; <paramref name="oneTimeCode"/> receives the code as soon as it appears so
    /// the user can paste it on the device page. The process ends when the sign-in completes or fails.
    /// </summary>
    public static InteractiveProcess StartSignIn(string gh, Action<string> oneTimeCode)
    {
        // Output arrives in pieces as it is read, so the code is looked for in all of it once its line has ended.
        var output = new System.Text.StringBuilder();
        var found = false;
        var process = InteractiveProcess.Start(new ProcessCommand(gh, ["auth", "login", "--hostname", "github.com", "--git-protocol", "https", "--web"]),
            text =>
            {
                lock (output)
                {
                    output.Append(text);
                    if (!found && CodeLine().Match(output.ToString()) is { Success: true } code)
                    {
                        found = true;
                        oneTimeCode(code.Groups[1].Value);
                    }
                }
            });
        // gh waits for Enter before it opens the browser; end of input lets it go on at once.
        process.CloseInput();
        return process;
    }

    [GeneratedRegex(@"^\S+ (?<state>Logged in to|Failed to log in to) (?<host>\S+) account (?<login>\S+)")]
    private static partial Regex AccountLine();

    [GeneratedRegex(@"one-time code: (\S+)\s")]
    private static partial Regex CodeLine();
}
