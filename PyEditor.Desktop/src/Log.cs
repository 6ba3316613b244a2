
namespace PyEditor.Desktop;

/// <summary>
/// The app's diagnostic log: one file a day under <see cref="AppServices.Paths"/>, so a report of a
/// fault can carry what happened without the app ever showing these lines to the user.
/// </summary>
public static class Log
{
    private static readonly object Gate = new();

    public static void Info(string message) => Write("INFO", message);

    public static void Error(string message, Exception? error = null) =>
        Write("ERROR", error is null ? message : message + Environment.NewLine + error);

    private static void Write(string level, string message)
    {
        // A log that cannot be written must never take down the work that was being logged.
        try
        {
            var directory = AppServices.Paths.LogsDirectory;
            Directory.CreateDirectory(directory);
            var file = Path.Combine(directory, $"pyeditor-{DateTime.Now:yyyyMMdd}.log");
            lock (Gate)
            {
                File.AppendAllText(file, $"{DateTimeOffset.Now:o} {level} {message}{Environment.NewLine}");
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
        }
    }
}
