// STUB
namespace SS.Compiler;
public sealed class DocumentationEntry(string name, SourceSpan declarationSpan, string? markdown)
{
    public string Name { get; } = name;
    public SourceSpan DeclarationSpan { get; } = declarationSpan;
    public string? Markdown { get; } = markdown;
}
public sealed record DocumentationResult(IReadOnlyList<DocumentationEntry> Entries);
public static class DocumentationCommentProcessor
{
    public static DocumentationResult Process(string text, string? sourceName = null) => throw new NotImplementedException();
}
