using PulseLite;

namespace PyEditor.Desktop;

/// <summary>
/// Usage data (app launches and session lengths under random identifiers) through the PulseLite
/// SDK. It is off until the user turns it on in Settings, and an install where the SDK cannot
/// start simply has no usage data rather than failing to launch.
/// </summary>
public static class Telemetry
{
    private static PulseClient? _client;

    /// <summary>False when the SDK could not start; Settings then says usage data is unavailable.</summary>
    public static bool IsAvailable => _client is not null;

    public static bool SharesUsageData => _client?.IsSharing ?? false;

    /// <summary>Starts the SDK with its state under the data root and counts this launch.</summary>
    public static void Configure()
    {
        try
        {
            var client = PulseClient.Start(Path.Combine(AppServices.Paths.DataRoot, "Telemetry"));
            client.Track("launch");
            _client = client;
        }
        catch (PulseException e)
        {
            _client = null;
            Log.Error("Usage data is unavailable", e);
        }
    }

    /// <exception cref="PulseException">The choice could not be stored; sharing stays off.</exception>
    public static void EnableUsageDataSharing() => _client?.OptIn();

    /// <summary>Queues one usage event (the app's windows count their sessions); nothing while sharing is off.</summary>
    /// <exception cref="PulseException">The event could not be queued.</exception>
    public static void Track(string name) => _client?.Track(name);

    public static Task DisableUsageDataSharingAsync(CancellationToken cancellationToken) =>
        _client?.OptOutAsync(cancellationToken) ?? Task.CompletedTask;
}
