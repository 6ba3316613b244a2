using System.Text.Json;
using PyEditor.Core.Settings;

namespace PyEditor.Desktop;

/// <summary>
/// The user's settings, loaded once and written back on every change, so every window sees one
/// copy and a change reaches the open editors through <see cref="Changed"/>.
/// </summary>
public sealed class SettingsService(string file)
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public string File { get; } = file;

    public AppSettings Current { get; } = Load(file);

    public event EventHandler<AppSettings>? Changed;

    /// <summary>Applies a change, saves it and tells every listener.</summary>
    public void Update(Action<AppSettings> change)
    {
        change(Current);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(File)!);
            // Written beside the file first, so a failed write never leaves half a settings file.
            var temporary = File + ".tmp";
            System.IO.File.WriteAllText(temporary, JsonSerializer.Serialize(Current, Json));
            System.IO.File.Move(temporary, File, true);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // The change still applies for this session; only its persistence is lost.
            Log.Error("Settings could not be saved", error);
        }
        Changed?.Invoke(this, Current);
    }

    /// <summary>A missing or unreadable file gives the defaults rather than stopping the app.</summary>
    private static AppSettings Load(string file)
    {
        try
        {
            return System.IO.File.Exists(file)
                ? JsonSerializer.Deserialize<AppSettings>(System.IO.File.ReadAllText(file), Json) ?? new AppSettings()
                : new AppSettings();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
        {
            Log.Error("Settings could not be read; the defaults are used", error);
            return new AppSettings();
        }
    }
}
