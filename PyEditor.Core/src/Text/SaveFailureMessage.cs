/*
 * Turns a failed save into a user-facing message that names the path's root volume when the disk
 * is unavailable or read-only.
 */
using static PyEditor.Core.Localization.AppText;

namespace PyEditor.Core.Text;

public static class SaveFailureMessage
{
    public static string Describe(string path, Exception error, bool driveAvailable)
    {
        var volume = Path.GetPathRoot(path) ?? path;
        if (!driveAvailable || error is DriveNotFoundException)
            return F($"The disk “{volume}” is not available. Reconnect it, or use Save As… to keep your edits on another disk.");
        // Only the low 16 bits of HResult are compared. Any other error falls through to the
        // exception's own message.
        if (error is IOException io && (io.HResult & 0xFFFF) == 19)
            return F($"The volume “{volume}” is read-only. Use Save As… to save your edits on a writable disk.");
        return error.Message;
    }
}
