using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using PyEditor.Core.Localization;
using PyEditor.Core.Python;
using PyEditor.Core.Settings;

namespace PyEditor.Desktop;

/// <summary>
/// What the integrated terminal runs and with which environment.
/// The default shell is PowerShell 7 when installed, otherwise Windows
/// PowerShell, then cmd.
/// </summary>
public static class TerminalLaunch
{
    /// <summary>Host the terminal page is served from.</summary>
    public const string VirtualHost = "pyeditor-terminal.local";

    public static string PageUri => $"https://{VirtualHost}/terminal.html";

    public static string AssetsDirectory => Path.Combine(AppContext.BaseDirectory, "Assets", "terminal");

    /// <summary>Executable and a display name; a non-empty setting overrides the default.</summary>
    public static (string Executable, string Name) Shell()
    {
        string custom = AppServices.Settings.Current.TerminalShell;
        if (custom is { Length: > 0 })
        {
            // Only the first space-separated token, with surrounding quotes trimmed, is taken for
            // the display name; a quoted path containing spaces gets cut at its first space.
            string exe = custom.Trim('"').Split(' ')[0];
            // The whole setting is returned as the command line, so any arguments in it are kept.
            return (custom, Path.GetFileNameWithoutExtension(exe));
        }
        string pwsh = new[]{Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"PowerShell","7","pwsh.exe")}.FirstOrDefault(File.Exists);
        if (pwsh!=null)return ($"\"{pwsh}\" -NoLogo","PowerShell");
        string legacy=Path.Combine(Environment.SystemDirectory,"WindowsPowerShell","v1.0","powershell.exe");
        if (File.Exists(legacy))return ($"\"{legacy}\" -NoLogo",AppText.T("Windows PowerShell"));
        return ($"\"{Path.Combine(Environment.SystemDirectory,"cmd.exe")}\"",AppText.T("Command Prompt"));
    }

    /// <summary>
    /// The launched shell's environment. VIRTUAL_ENV inherited from the parent is
    /// removed first; then the resolved interpreter's folder and its Scripts folder
    /// are put in front of PATH, and for a venv VIRTUAL_ENV is set as its activate
    /// script would set it.
    /// </summary>
    public static Dictionary<string,string> EnvironmentFor(InterpreterResolution interpreter)
    {
        // Keys compare case-insensitively because Windows variable names do, so "Path" and "PATH"
        // end up as one entry.
        Dictionary<string,string> env=Environment.GetEnvironmentVariables().Cast<System.Collections.DictionaryEntry>().ToDictionary(e=>(string)e.Key,e=>(string?)e.Value??"",StringComparer.OrdinalIgnoreCase);
        // Removed before anything else so an activated venv in the editor's own environment never
        // leaks into a session using another interpreter.
        env.Remove("VIRTUAL_ENV");
        if (interpreter.Executable is {} exe)
        {
            string? dir=Path.GetDirectoryName(exe);
            List<string> pathParts=[dir!];
            string scripts=Path.Combine(dir!,"Scripts");
            if (Directory.Exists(scripts))pathParts.Add(scripts);
            // The interpreter folder comes first, then Scripts, then the inherited PATH, so its
            // python and pip win over any others.
            env["PATH"]=string.Join(';',pathParts)+";"+env.GetValueOrDefault("PATH","");
            // A venv interpreter sits in <venv>\Scripts, so the parent of that folder is the venv
            // root.
            if (interpreter.Mode==InterpreterMode.ProjectEnvironment)env["VIRTUAL_ENV"]=Path.GetDirectoryName(dir!)!;
        }
        // Set on every launch so Python output into the terminal is UTF-8 whatever the console
        // code page is.
        env["PYTHONIOENCODING"]="utf-8";
        env["TERM_PROGRAM"]="PyEditor";
        return env;
    }

    /// <summary>Theme colors for the page - the same numbers xterm renders with.</summary>
    public static string ThemeScript(ThemePalette palette)
    {
        object colors=new{bg=palette.Panel,fg="#E6EDF3",cursor=palette.Gold,selection=palette.Accent+"66",
            black="#1B1F23",red="#F2706B",green="#5CC98A",yellow="#E5B454",blue="#58A6FF",magenta="#BC8CFF",cyan="#39C5CF",white="#C9D1D9",
            brightBlack="#6E7681",brightRed="#FF938A",brightGreen="#7EE2A8",brightYellow="#F2CC60",brightBlue="#79C0FF",brightMagenta="#D2A8FF",brightCyan="#56D4DD",brightWhite="#F0F6FC"};
        // Serialized twice: the inner call makes the JSON text, the outer turns that text into a
        // quoted JavaScript string literal, so the page receives a string.
        return $"pyTerminal.theme({JsonSerializer.Serialize(JsonSerializer.Serialize(colors))})";
    }

    /// <summary>
    /// Text is sent as base64 inside a quoted JavaScript string - xterm writes raw
    /// bytes, so embedding the text directly would put any control character in
    /// the source literally. Base64 carries everything unambiguously and the
    /// receiving side decodes into exactly the bytes that arrived, including any
    /// multi-byte UTF-8 sequence that straddles a read boundary.
    /// </summary>
    public static string WriteScript(string text) => WriteScript(Encoding.UTF8.GetBytes(text));

    /// <summary>
    /// Base64 uses only letters, digits, '+', '/' and '=', so it can sit inside single quotes
    /// without escaping.
    /// </summary>
    public static string WriteScript(byte[] bytes) => $"pyTerminal.write('{Convert.ToBase64String(bytes)}')";

    /// <summary>
    /// ESC[90m is bright-black (grey) text and ESC[0m resets it; the leading CRLF keeps the note
    /// off the last line of output.
    /// </summary>
    public static string ExitedMessage(int code) => $"\r\n\x1b[90m[{AppText.F($"Process exited with code {code}. Click + for a new session.")}]\x1b[0m\r\n";
}
