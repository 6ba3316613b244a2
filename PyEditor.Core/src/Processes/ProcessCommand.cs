using System.Diagnostics;
using System.Text;

namespace PyEditor.Core.Processes;

/// <summary>
/// An immutable description of one child process. Arguments go through
/// <see cref="ProcessStartInfo.ArgumentList"/>, so they are never re-parsed by a shell.
/// </summary>
public sealed record ProcessCommand(string FileName, IReadOnlyList<string> Arguments)
{
    public string? WorkingDirectory { get; init; }

    /// <summary>Variables to set; a null value removes the variable from the child's environment.</summary>
    public Dictionary<string, string?>? Environment { get; init; }

    /// <summary>Text written to stdin before it is closed; null closes stdin at once.</summary>
    public string? StandardInput { get; init; }

    /// <summary>The command line as a user would type it, quoted like <see cref="ArgumentText.Quote"/>.</summary>
    public string DisplayText => string.Join(" ", new[] { FileName }.Concat(Arguments).Select(Quote));

    public static string Quote(string value) => ArgumentText.Quote(value);

    public ProcessStartInfo ToStartInfo()
    {
        var info = new ProcessStartInfo(FileName)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
            StandardInputEncoding = new UTF8Encoding(false),
        };
        foreach (var argument in Arguments)
            info.ArgumentList.Add(argument);
        if (!string.IsNullOrEmpty(WorkingDirectory))
            info.WorkingDirectory = WorkingDirectory;
        if (Environment is not null)
            foreach (var (name, value) in Environment)
            {
                if (value is null)
                    info.Environment.Remove(name);
                else
                    info.Environment[name] = value;
            }
        return info;
    }
}
