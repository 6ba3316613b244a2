using System.Text.Json;
using System.Text.Json.Serialization;
namespace PyEditor.Core.Settings;

/// <summary>
/// Midnight is the zero value, so an unset theme falls back to it.
/// </summary>
public enum AppTheme { Midnight, Obsidian, PythonBlue, WarmGraphite }
/// <summary>
/// Ollama is the zero value and therefore the default provider when none is chosen.
/// </summary>
public enum AssistantProviderId { Ollama, Anthropic, Gemini }
