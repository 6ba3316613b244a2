namespace PyEditor.Core.Debugging;

/// <summary>
/// Where a debug session is: Launching until the adapter has accepted the launch, Finished once
/// the program or the adapter has ended (a session never leaves Finished).
/// </summary>
public enum DebugState { Launching, Running, Paused, Finished }
