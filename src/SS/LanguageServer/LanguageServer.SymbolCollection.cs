/*
 * Walks a parsed script's statements recursively and turns each declaration into a SymbolInfo
 * added to the shared collection context. CollectSymbols switches on the statement kind, records
 * what that statement declares, then recurses into nested bodies. Each recursion passes the end
 * offset of the enclosing block as the scope end. DocumentationFor attaches Markdown by matching
 * entries already held in the same context. Visibility is expressed as a character-offset range,
 * VisibleFrom to VisibleTo.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using SS.Compiler;

namespace SS.LanguageServer;

internal sealed partial class LanguageServer
{
    internal sealed partial record DocumentState(string Uri, string Text, int Version);
    private sealed record SemanticCacheEntry(string Key, SemanticResult Result);
    private sealed record FunctionLocation(string Uri, SourceSpan Span, bool IsDeclaration);

    private sealed record CompletionCandidate(string Label, int Kind, string Detail, string Documentation, int Priority, SourceSpan? DefinitionSpan = null, string? DefinitionUri = null);

    private sealed partial record SymbolInfo(
        string Name,
        string Kind,
        string Detail,
        SourceSpan Span,
        bool IsExported = false,
        bool IsParameterOrLocal = false,
        bool IsConstant = false,
        int VisibleFrom = 0,
        int VisibleTo = int.MaxValue,
        string? Documentation = null);

    /// <summary>
    /// When topLevel is true, a variable is visible from offset 0, so it covers the whole document.
    /// Otherwise it is visible from the end of its own declaration up to scopeEnd, which is the end
    /// offset of the enclosing block.
    /// </summary>
    private static void CollectSymbols(StatementSyntax statement, bool topLevel, int scopeEnd, ref SymbolCollectionContext context)
    {
        switch (statement)
        {
            case FunctionDeclarationSyntax function:
                // Tuple return types take precedence over ReturnType. Two tuple types A and B give
                // "(A, B)" using their canonical forms, and with neither present the text is
                // "inferred".
                string returnType = function.TupleReturnTypes.Count > 0 ? "(" + string.Join(", ", function.TupleReturnTypes.Select(CanonicalType)) + ")" : function.ReturnType == null ? "inferred" : CanonicalType(function.ReturnType);
                // A function f with one parameter x and no return type gives "f(T x) -> inferred",
                // where T is the canonical form of x's type.
                string detail = $"{function.Identifier.Text}({string.Join(", ", function.Parameters.Select(item => CanonicalType(item.Type) + " " + item.Identifier.Text))}) -> {returnType}";
                // Functions keep the default visibility range, 0 to int.MaxValue, so they are
                // visible everywhere regardless of declaration order.
                context.symbols.Add(new SymbolInfo(function.Identifier.Text, "Function", detail, function.Identifier.Span, function.ExportKeyword != null, Documentation: DocumentationFor(function.Identifier.Text, function.Span, ref context)));
                // Parameters are visible only inside the body, starting just after its opening
                // brace and ending at the body's end. They are never exported.
                foreach (ParameterSyntax parameter in function.Parameters)
                    context.symbols.Add(new SymbolInfo(parameter.Identifier.Text, "Parameter", CanonicalType(parameter.Type) + " " + parameter.Identifier.Text, parameter.Identifier.Span, false, true, false, function.Body.OpenBraceToken.Span.End.Offset, function.Body.Span.End.Offset));
                // Recursion passes topLevel false, so every declaration inside the body gets a
                // bounded range instead of document-wide visibility.
                CollectSymbols(function.Body, false, function.Body.Span.End.Offset, ref context);
                break;
            case VariableDeclarationSyntax variable:
            {
                string source = variable.DeclaredType is null ? "inferred" : SourceType(variable.DeclaredType);
                string canonical = variable.DeclaredType is null ? source : CanonicalType(variable.DeclaredType);
                // When source and canonical forms differ, the detail reads "S (canonical C)". With
                // no declared type, both are "inferred", so only "inferred" is shown.
                string summary = source == canonical ? source : source + " (canonical " + canonical + ")";
                bool isConstant = variable.ModifierKeyword?.Kind == TokenKind.ConstKeyword;
                context.symbols.Add(new SymbolInfo(variable.Identifier.Text, isConstant ? "Constant" : "Variable", summary + " " + variable.Identifier.Text, variable.Identifier.Span, variable.ExportKeyword != null, !topLevel, isConstant, topLevel ? 0 : variable.Span.End.Offset, scopeEnd));
                break;
            }
            case DestructuringDeclarationSyntax destructuring:
            {
                // Names written as "_" are skipped and never become symbols. Every other name gets
                // an inferred variable with the same scope rules as a single variable.
                foreach (SyntaxToken name in destructuring.Names.Where(item => item.Text != "_"))
                    context.symbols.Add(new SymbolInfo(name.Text, "Variable", "inferred " + name.Text, name.Span, false, !topLevel, false, topLevel ? 0 : destructuring.Span.End.Offset, scopeEnd));
                break;
            }
            case TypeDeclarationSyntax type:
                // The documentation lookup uses the start of the whole type declaration, not the
                // start of its name token.
                context.symbols.Add(new SymbolInfo(type.Name.Text, "Type", type.KindKeyword.Text + " " + type.Name.Text, type.Name.Span, type.ExportKeyword != null, Documentation: DocumentationFor(type.Name.Text, type. Span, ref context)));
                break;
            case UnitDeclarationSyntax unit:
                // Units are recorded as non-exported constants. They keep the default
                // whole-document range and get no documentation lookup.
                context.symbols.Add(new SymbolInfo(unit.Identifier.Text, "Constant", "unit " + unit.Identifier.Text, unit.Identifier.Span, false, false, true));
                break;
            case BlockStatementSyntax block:
                foreach (StatementSyntax child in block.Statements)
                    CollectSymbols(child, false, block.Span.End.Offset, ref context);
                break;
            case IfStatementSyntax ifStatement:
                CollectSymbols(ifStatement.ThenBlock, false, ifStatement.ThenBlock.Span.End.Offset, ref context);
                // The then and else branches are each scoped to their own span, so declarations in
                // one are not visible in the other.
                if (ifStatement.ElseStatement != null) CollectSymbols(ifStatement.ElseStatement, false, ifStatement.ElseStatement.Span.End.Offset, ref context);
                break;
            case WhileStatementSyntax whileStatement:
                CollectSymbols(whileStatement.Body, false, whileStatement.Body.Span.End.Offset, ref context);
                break;
            case ForStatementSyntax forStatement:
                // The loop variable is visible only inside the loop body, starting after its
                // opening brace.
                context.symbols.Add(new SymbolInfo(forStatement.Identifier.Text, "Variable", "inferred " + forStatement.Identifier.Text, forStatement.Identifier.Span, false, true, false, forStatement.Body.OpenBraceToken.Span.End.Offset, forStatement.Body.Span.End.Offset));
                CollectSymbols(forStatement.Body, false, forStatement.Body.Span.End.Offset, ref context);
                break;
            case CStyleForStatementSyntax forStatement:
                // Declarations in the initializer are scoped to the end of the loop body. As
                // nested declarations, they become visible from the end of the initializer onward.
                if (forStatement.Initializer != null) CollectSymbols(forStatement.Initializer, false, forStatement.Body.Span.End.Offset, ref context);
                CollectSymbols(forStatement.Body, false, forStatement.Body.Span.End.Offset, ref context);
                break;
            case TryStatementSyntax tryStatement:
                CollectSymbols(tryStatement.Body, false, tryStatement.Body.Span.End.Offset, ref context);
                // Both catch names are typed as string and are visible only within the catch body.
                // They are recorded only when a catch body exists.
                if (tryStatement.CodeName != null && tryStatement.CatchBody != null) context.symbols.Add(new SymbolInfo(tryStatement.CodeName.Text, "Variable", "string " + tryStatement.CodeName.Text, tryStatement.CodeName.Span, false, true, false, tryStatement.CatchBody.OpenBraceToken.Span.End.Offset, tryStatement.CatchBody.Span.End.Offset));
                if (tryStatement.MessageName != null && tryStatement.CatchBody != null) context.symbols.Add(new SymbolInfo(tryStatement.MessageName.Text, "Variable", "string " + tryStatement.MessageName.Text, tryStatement.MessageName.Span, false, true, false, tryStatement.CatchBody.OpenBraceToken.Span.End.Offset, tryStatement.CatchBody.Span.End.Offset));
                if (tryStatement.CatchBody != null) CollectSymbols(tryStatement.CatchBody, false, tryStatement.CatchBody.Span.End.Offset, ref context);
                if (tryStatement.FinallyBody != null) CollectSymbols(tryStatement.FinallyBody, false, tryStatement.FinallyBody.Span.End.Offset, ref context);
                break;
            case ResourceScopeStatementSyntax scopeStatement:
                // The resource declaration stays visible until the end of the scope's body.
                CollectSymbols(scopeStatement.Declaration, false, scopeStatement.Body.Span.End.Offset, ref context);
                CollectSymbols(scopeStatement.Body, false, scopeStatement.Body.Span.End.Offset, ref context);
                break;
            case GpuStatementSyntax gpuStatement:
                CollectSymbols(gpuStatement.Body, false, gpuStatement.Body.Span.End.Offset, ref context);
                // Other statement kinds add no symbols and are not descended into.
                break;
        }
    }

    /// <summary>
    /// Returns the Markdown of the first entry whose name and declaration start offset both match,
    /// or null when none does. Matching on the offset keeps same-named declarations apart.
    /// </summary>
    private static string? DocumentationFor(string name, SourceSpan span, ref SymbolCollectionContext context) => context.documentation.FirstOrDefault(item => item.Name == name && item.DeclarationSpan.Start.Offset == span.Start.Offset)?.Markdown;
}
