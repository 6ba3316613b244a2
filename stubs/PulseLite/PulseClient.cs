// Stand-in for the PulseLite telemetry SDK, which can't be had here: only the members Py Editor's
// Telemetry calls, compiled into PyEditor.Desktop by its csproj. It keeps the install's random
// identifier, the sharing choice and the queued usage events in a folder on this machine and
// sends nothing anywhere.
using System.Text.Json;

namespace PulseLite;

/// <summary>A telemetry call that failed; the app shows its own message for it.</summary>
public sealed class PulseException(string message, Exception? inner = null) : Exception(message, inner);

/// <summary>One install's usage-data client: the sharing choice and the events queued while sharing is on.</summary>
public sealed class PulseClient
{
    private sealed record State(Guid InstallId, bool Sharing);

    private readonly string _statePath;
    private readonly string _eventsPath;
    private State _state;

    private PulseClient(string directory, State state)
    {
        _statePath = Path.Combine(directory, "pulse.json");
        _eventsPath = Path.Combine(directory, "events.jsonl");
        _state = state;
    }

    /// <summary>Loads the install's state from the folder, making a new random identifier on the first start.</summary>
    public static PulseClient Start(string directory)
    {
        var path = Path.Combine(directory, "pulse.json");
        try
        {
            Directory.CreateDirectory(directory);
            var state = File.Exists(path)
                ? JsonSerializer.Deserialize<State>(File.ReadAllText(path)) ?? throw new JsonException("Empty state.")
                : new State(Guid.NewGuid(), Sharing: false);
            var client = new PulseClient(directory, state);
            client.Save(state);
            return client;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            throw new PulseException($"PulseLite could not start in {directory}.", e);
        }
    }

    public bool IsSharing => _state.Sharing;

    public void OptIn() => Save(_state with { Sharing = true });

    /// <summary>Turns sharing off and drops the events not sent yet, which must not leave after the user said no.</summary>
    public Task OptOutAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        Save(_state with { Sharing = false });
        File.Delete(_eventsPath);
        return Task.CompletedTask;
    }

    /// <summary>Queues an event under the install's random identifier; nothing is kept while sharing is off.</summary>
    public void Track(string name)
    {
        if (!_state.Sharing) return;
        try
        {
            File.AppendAllText(_eventsPath, JsonSerializer.Serialize(new { install = _state.InstallId, name, at = DateTimeOffset.UtcNow }) + "\n");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            throw new PulseException("PulseLite could not queue the event.", e);
        }
    }

    private void Save(State state)
    {
        try
        {
            File.WriteAllText(_statePath, JsonSerializer.Serialize(state));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            throw new PulseException("PulseLite could not save the sharing choice.", e);
        }
        // The choice changes only once it is stored, so a failed save leaves the old one in force.
        _state = state;
    }
}
