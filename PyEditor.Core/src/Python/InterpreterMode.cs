using PyEditor.Core.Localization;

namespace PyEditor.Core.Python;
/// <summary>
/// Selects which interpreter runs project code; Bundled is the zero default when no value is set.
/// </summary>
public enum InterpreterMode { Bundled, ProjectEnvironment, Custom }

public static class InterpreterModeExtensions
{
    /// <summary>The name panels show for a mode; the enum name itself is kept for stored state and automation.</summary>
    public static string DisplayName(this InterpreterMode mode) => mode switch
    {
        InterpreterMode.Bundled => AppText.T("Bundled Python"),
        InterpreterMode.ProjectEnvironment => AppText.T("Project .venv"),
        _ => AppText.T("Custom interpreter"),
    };
}
