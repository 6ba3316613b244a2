/*
 * Holds a project's detected layout, Python requirements, tooling flags and file count as one
 * immutable record.
 */
namespace PyEditor.Core.Projects;

public sealed record ProjectStructure
{
    /// <summary>
    /// These three strings have no initializer and are not required, so they stay null unless set.
    /// </summary>
    public string SourcePath { get; init; }
    
    public string TestsPath { get; init; }
    
    public string RequiredPythonVersion { get; init; }
    
    public List<string> RequirementFiles { get; init; } = [];
    
    public List<string> EntryPoints { get; init; } = [];
    
    public bool HasPyproject { get; init; }
    
    public bool UsesPytest { get; init; }
    
    public bool IsGitRepository { get; init; }
    
    public int PythonFileCount { get; init; }
}
