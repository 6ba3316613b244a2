namespace PyEditor.Core.Structure;

/// <summary>
/// One definition of a Python file. Signature is the parameter list (with the return annotation)
/// of a function, the base list of a class, and the annotation of a variable; Children are the
/// definitions nested in its body, in source order.
/// </summary>
public sealed record OutlineItem(string Name, string Signature, OutlineKind Kind, int Line, IReadOnlyList<OutlineItem> Children);
