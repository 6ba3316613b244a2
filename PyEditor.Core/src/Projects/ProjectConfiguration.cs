/*
 * Describes a project's shared configuration as immutable records whose properties fall back to
 * built-in defaults when an object initializer leaves them unset. It also defines the exception
 * for configuration problems, whose two factories build the message text through AppText.F for an
 * unsupported schema version or an invalid relative path.
 */
using PyEditor.Core.Localization;

namespace PyEditor.Core.Projects;

public sealed record ProjectConfiguration
{
    /// <summary>
    /// New configurations get this value as SchemaVersion unless an initializer supplies a
    /// different number.
    /// </summary>
    public const int CurrentSchemaVersion = 1;

    public int SchemaVersion { get; init; } = CurrentSchemaVersion;

    public required ProjectMetadata Project { get; init; }

    /// <summary>
    /// Starts as an empty list, so a configuration with no run entries still has a collection to
    /// enumerate.
    /// </summary>
    public List<SharedRunConfiguration> RunConfigurations { get; init; } = [];

    public ToolSettings Tools { get; init; } = new();

    public sealed record ProjectMetadata
    {
        public required string Id { get; init; }

        public required string Name { get; init; }

        public PythonSettings Python { get; init; } = new();

        /// <summary>
        /// Unless replaced, this holds a single "." entry, so one relative source root is always
        /// present by default.
        /// </summary>
        public List<string> SourceRoots { get; init; } = ["."];

        public List<string> TestRoots { get; init; } = [];
    }

    public sealed record PythonSettings
    {
        public string? Requires { get; init; }

        /// <summary>
        /// Defaults to ".venv" but is nullable, so an initializer can clear it explicitly.
        /// </summary>
        public string? Environment { get; init; } = ".venv";
    }

    public sealed record SharedRunConfiguration
    {
        public required string Id { get; init; }

        public required string Name { get; init; }

        /// <summary>
        /// Script and Module are both optional here, and nothing in this record requires exactly
        /// one of them.
        /// </summary>
        public string? Script { get; init; }

        public string? Module { get; init; }

        public string WorkingDirectory { get; init; } = ".";

        public List<string> Arguments { get; init; } = [];
    }

    public sealed record ToolSettings
    {
        public bool LanguageServer { get; init; } = true;
    }
}

public sealed class ProjectConfigurationException : Exception
{
    public ProjectConfigurationException(string message)
        : base(message)
    {
    }

    public static ProjectConfigurationException UnsupportedSchema(int version)
    {
        return new ProjectConfigurationException(
            AppText.F($"This project uses PyEditor project schema version {version}, which this version of PyEditor does not support."));
    }

    public static ProjectConfigurationException InvalidRelativePath(string path)
    {
        return new ProjectConfigurationException(
            AppText.F($"The project configuration contains an invalid relative path: {path}"));
    }
}
