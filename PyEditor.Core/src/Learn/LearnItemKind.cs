namespace PyEditor.Core.Learn;

/// <summary>The Learn panel's pages, in the order they are shown. The names are also the pages' row labels.</summary>
public enum LearnItemKind
{
    Lesson,
    Example,
    Starter,
    AiGuide,
}
