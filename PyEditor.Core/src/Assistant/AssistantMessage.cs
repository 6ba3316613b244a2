namespace PyEditor.Core.Assistant;

/// <summary>Who said a message; the providers map it onto each service's own role names.</summary>
public enum AssistantRole { System, User, Assistant }

/// <summary>One turn of a conversation, kept provider-neutral so a chat can switch providers mid-way.</summary>
public sealed record AssistantMessage(AssistantRole Role, string Content);
