namespace PyEditor.Core.Python;
/// <summary>
/// Selects which interpreter runs project code; Bundled is the zero default when no value is set.
/// </summary>
public enum InterpreterMode { Bundled, ProjectEnvironment, Custom }
