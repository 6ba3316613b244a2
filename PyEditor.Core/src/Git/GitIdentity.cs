using PyEditor.Core.Processes;

namespace PyEditor.Core.Git;

/// <summary>
/// The author name and email in the user's global Git settings, the ones every repository on this
/// PC uses for new commits unless it sets its own.
/// </summary>
public static class GitIdentity
{
    /// <summary>Unset values read as empty strings, so the settings page shows blank fields.</summary>
    public static async Task<(string Name, string Email)> ReadAsync(string git)
    {
        var name = await ProcessRunner.RunAsync(new ProcessCommand(git, ["config", "--global", "--get", "user.name"]));
        var email = await ProcessRunner.RunAsync(new ProcessCommand(git, ["config", "--global", "--get", "user.email"]));
        return (name.Succeeded ? name.StandardOutput.Trim() : "", email.Succeeded ? email.StandardOutput.Trim() : "");
    }

    /// <summary>Writes the name, then the email; the first failure is returned, else the email's result.</summary>
    public static async Task<ProcessResult> WriteAsync(string git, string name, string email)
    {
        var result = await ProcessRunner.RunAsync(new ProcessCommand(git, ["config", "--global", "user.name", name.Trim()]));
        return result.Succeeded
            ? await ProcessRunner.RunAsync(new ProcessCommand(git, ["config", "--global", "user.email", email.Trim()]))
            : result;
    }
}
