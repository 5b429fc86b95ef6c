/*
 * Source positions, spans, documents and diagnostics shared by every compiler phase. A position
 * carries a 0-based offset, a 1-based line and column and the name of its document (null for a
 * single text), so every token, node and diagnostic knows where it came from.
 */
namespace SS.Compiler;

public sealed record SourcePosition(int Offset, int Line, int Column, string? SourceName = null);

public readonly record struct SourceSpan(SourcePosition Start, SourcePosition End)
{
    public int Length => End.Offset - Start.Offset;

    /// <summary>
    /// Both ends count: a cursor just after the last character is still inside.
    /// </summary>
    public bool Contains(int offset) => Start.Offset <= offset && offset <= End.Offset;
}

/// <summary>
/// A document's text; the editor's version number is taken but not kept, since analysis reads only the text.
/// </summary>
public sealed class SourceText(string text, int version)
{
    public string Text { get; } = text;
}

public sealed class SourceDocument
{
    public SourceDocument(string path, string text) : this(path, new SourceText(text, 0)) { }
    public SourceDocument(string path, SourceText text) { Path = path; Text = text; }
    public string Path { get; }
    public SourceText Text { get; }
}

public enum DiagnosticSeverity { Error, Warning, Advice }

public sealed record Diagnostic(string Code, DiagnosticSeverity Severity, string Message, SourceSpan Span)
{
    public string? SourceName => Span.Start.SourceName;
}
