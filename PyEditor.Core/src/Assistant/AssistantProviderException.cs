namespace PyEditor.Core.Assistant;

/// <summary>
/// A provider failure whose message is fit to show the user as is, so panels can print it
/// without knowing which service or status code it came from.
/// </summary>
public sealed class AssistantProviderException(string message) : Exception(message);
