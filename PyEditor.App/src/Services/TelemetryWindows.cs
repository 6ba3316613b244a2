using Microsoft.UI.Xaml;
using PyEditor.Desktop;

namespace PyEditor.App.Services;

/// <summary>
/// Counts window sessions for usage data: an event when a window opens and when it closes, whose
/// times give the session length. Telemetry keeps nothing while the user has sharing off.
/// </summary>
public static class TelemetryWindows
{
    public static void Observe(Window window)
    {
        var kind = window.GetType().Name;
        Track($"window.open.{kind}");
        window.Closed += (_, _) => Track($"window.close.{kind}");
    }

    /// <summary>Usage data must never break a window, so a failed event is only logged.</summary>
    private static void Track(string name)
    {
        try { Telemetry.Track(name); }
        catch (PulseLite.PulseException e) { Log.Error("Usage event not recorded", e); }
    }
}
