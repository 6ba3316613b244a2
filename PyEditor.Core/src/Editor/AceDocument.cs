namespace PyEditor.Core.Editor;

/// <summary>
/// One document as the editor page opens it. ViewState is the page's own view state JSON in
/// base64, so the stored text reaches the page byte for byte.
/// </summary>
public sealed record AceDocument
{
    public required string Id { get; init; }
    public required string Path { get; init; }
    public required string Contents { get; init; }
    public string? ViewState { get; init; }
    /// <summary>The lower-case extension without its dot; the page picks the Ace mode from it.</summary>
    public required string FileType { get; init; }
}
