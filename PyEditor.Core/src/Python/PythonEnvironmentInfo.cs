namespace PyEditor.Core.Python;

/// <summary>What an interpreter reports about itself when probed; IsVirtualEnvironment is true inside a venv.</summary>
public sealed record PythonEnvironmentInfo(string Version, string Implementation, bool IsVirtualEnvironment);
