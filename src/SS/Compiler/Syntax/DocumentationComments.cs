/*
 * Documentation comments: a run of `///` lines directly above a declaration (function, variable,
 * type, unit or type member, at any nesting level) documents it. The declarations come from the
 * parser; the comment lines from the lexer, which keeps `///` comments aside.
 */
namespace SS.Compiler;

/// <summary>
/// One documented declaration: its name, its full declaration span, and its comment lines joined
/// with "\n".
/// </summary>
public sealed record DocumentationEntry(string Name, SourceSpan DeclarationSpan, string? Markdown);

public sealed record DocumentationResult(IReadOnlyList<DocumentationEntry> Entries);

public static class DocumentationCommentProcessor
{
    /// <summary>
    /// Lexes and parses the text on its own. A comment run documents a declaration only when the
    /// run's `///` lines each begin their line and the declaration begins the line right after the
    /// run.
    /// </summary>
    public static DocumentationResult Process(string text, string? sourceName = null)
    {
        // A null text is treated as empty.
        text ??= "";
        var lexer = new Lexer(text, sourceName);
        LexResult lexed = lexer.Lex();
        // Markdown of each comment run, keyed by the line just below the run.
        Dictionary<int, List<string>> runs = [];
        int previousLine = -1;
        List<string>? run = null;
        foreach (SyntaxToken comment in lexer.DocumentationComments)
        {
            // A `///` that follows code on the same line is skipped and does not touch the current
            // run.
            if (!StartsLine(text, comment.Span.Start.Offset)) continue;
            // Drops the three slashes and at most one following space, so "///  x" becomes " x"
            // and deeper indentation survives.
            string line = comment.Text[3..];
            if (line.StartsWith(' ')) line = line[1..];
            if (run is null || comment.Span.Start.Line != previousLine + 1) run = [];
            else runs.Remove(comment.Span.Start.Line);
            run.Add(line);
            runs[comment.Span.Start.Line + 1] = run;
            previousLine = comment.Span.Start.Line;
        }
        List<DocumentationEntry> entries = [];
        // With no comment run there is nothing to attach, so parsing is skipped entirely.
        if (runs.Count == 0) return new DocumentationResult(entries);
        List<(string Name, SourceSpan Span)> declarations = [];
        // The tokens are parsed only to obtain declaration spans; the parser's diagnostics are
        // discarded.
        foreach (StatementSyntax statement in new Parser(lexed).Parse().Root.Statements) Collect(statement, declarations);
        HashSet<int> documentedLines = [];
        foreach (var (name, span) in declarations)
        {
            // A run matches only a declaration that starts on the run's key line and begins that
            // line, so a blank line between comment and declaration loses the comment.
            // documentedLines hands each run to the first declaration collected on that line,
            // which is the outer one, as in `function f() { let x = 1 }`.
            if (runs.TryGetValue(span.Start.Line, out List<string>? lines) && StartsLine(text, span.Start.Offset) && documentedLines.Add(span.Start.Line))
                entries.Add(new DocumentationEntry(name, span, string.Join("\n", lines)));
        }
        return new DocumentationResult(entries);
    }

    /// <summary>
    /// True when only whitespace precedes the offset on its line.
    /// </summary>
    private static bool StartsLine(string text, int offset)
    {
        // LastIndexOf gives -1 when no earlier '\n' exists, so the line starts at 0. An offset of
        // 0 gives an empty prefix, which counts as whitespace.
        int lineStart = offset == 0 ? 0 : text.LastIndexOf('\n', offset - 1) + 1;
        return string.IsNullOrWhiteSpace(text[lineStart..offset]);
    }

    /// <summary>
    /// Every declaration in and under a statement, outer ones first.
    /// </summary>
    private static void Collect(StatementSyntax? statement, List<(string, SourceSpan)> declarations)
    {
        // Each declaration is added before its contents are searched. Statement kinds not matched
        // below add nothing.
        switch (statement)
        {
            case FunctionDeclarationSyntax function:
                declarations.Add((function.Identifier.Text, function.Span));
                Collect(function.Body, declarations);
                break;
            case VariableDeclarationSyntax variable:
                declarations.Add((variable.Identifier.Text, variable.Span));
                break;
            case UnitDeclarationSyntax unit:
                declarations.Add((unit.Identifier.Text, unit.Span));
                break;
            case TypeDeclarationSyntax type:
                declarations.Add((type.Name.Text, type.Span));
                // Members are sorted by start offset so they are listed in source order whatever
                // their kind. Only methods have a body to descend into; fields, interface members
                // and enum members have none.
                var members = type.Fields.Select(field => (field.Name, field.Span, (StatementSyntax?)null))
                    .Concat(type.Methods.Select(method => (method.Name, method.Span, (StatementSyntax?)method.Function.Body)))
                    .Concat(type.InterfaceMembers.Select(member => (member.Name, member.Span, (StatementSyntax?)null)))
                    .Concat(type.EnumMembers.Select(member => (member, member.Span, (StatementSyntax?)null)))
                    .OrderBy(member => member.Item2.Start.Offset);
                foreach (var (name, span, body) in members)
                {
                    declarations.Add((name.Text, span));
                    Collect(body, declarations);
                }
                break;
            case BlockStatementSyntax block:
                foreach (StatementSyntax child in block.Statements) Collect(child, declarations);
                break;
            case IfStatementSyntax conditional:
                Collect(conditional.ThenBlock, declarations);
                Collect(conditional.ElseStatement, declarations);
                break;
            case WhileStatementSyntax loop:
                Collect(loop.Body, declarations);
                break;
            case ForStatementSyntax loop:
                Collect(loop.Body, declarations);
                break;
            case CStyleForStatementSyntax loop:
                // A C-style loop's initializer can itself be a variable declaration.
                Collect(loop.Initializer, declarations);
                Collect(loop.Body, declarations);
                break;
            case SwitchStatementSyntax choice:
                foreach (SwitchSectionSyntax section in choice.Sections) Collect(section.Body, declarations);
                break;
            case TryStatementSyntax attempt:
                Collect(attempt.Body, declarations);
                Collect(attempt.CatchBody, declarations);
                Collect(attempt.FinallyBody, declarations);
                break;
            case ResourceScopeStatementSyntax scope:
                Collect(scope.Declaration, declarations);
                Collect(scope.Body, declarations);
                break;
            case GpuStatementSyntax gpu:
                Collect(gpu.Body, declarations);
                break;
        }
    }
}
