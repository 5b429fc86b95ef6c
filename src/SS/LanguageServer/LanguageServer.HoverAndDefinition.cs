/*
 * Answers hover, signature-help and go-to-definition requests for an open document, and supplies
 * helpers for member lookup, walking the bound tree and finding call sites. Each handler gets the
 * document and cursor offset, then tries its sources in a fixed order: standard API,
 * compiler-resolved members, bound variables or functions, then declared symbols and keywords. The
 * first match wins and is returned as a JSON object. Name matching goes through Equal with the
 * current document, so one case rule applies to every comparison.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using SS.Compiler;

namespace SS.LanguageServer;

internal sealed partial class LanguageServer
{
    /// <summary>
    /// Splits at the last dot, e.g. "a.b.Run" gives receiver "a.b" and member "Run", and returns
    /// every overload ordered by definition offset; members without a span sort last via
    /// int.MaxValue.
    /// </summary>
    private IReadOnlyList<CompletionCandidate> FindCompilerMembers(DocumentState document, string qualifiedName, int offset)
    {
        int dot = qualifiedName.LastIndexOf('.');
        // dot is -1 for an unqualified name and 0 for a leading dot, and a trailing dot leaves an
        // empty member name; each of these yields an empty list.
        if (dot <= 0 || dot == qualifiedName.Length - 1) return [];
        var (found, members) = CompilerMembers(document, qualifiedName[..dot], offset);
        if (!found) return [];
        string member = qualifiedName[(dot + 1)..];
        return members.Where(item => Equal(document, item.Label, member))
            .OrderBy(item => item.DefinitionSpan?.Start.Offset ?? int.MaxValue).ToArray();
    }

    /// <summary>
    /// The "\0" separator keeps label/detail pairs such as ("ab","c") and ("a","bc") apart; the
    /// first of each group is kept, then sorted ordinally by label and detail.
    /// </summary>
    private static IReadOnlyList<CompletionCandidate> DistinctMembers(IEnumerable<CompletionCandidate> members) =>
        members.GroupBy(item => item.Label + "\0" + item.Detail, StringComparer.Ordinal).Select(group => group.First())
            .OrderBy(item => item.Label, StringComparer.Ordinal).ThenBy(item => item.Detail, StringComparer.Ordinal).ToArray();

    /// <summary>
    /// A free function counts as an extension when its first parameter has the receiver's user type
    /// and its name begins with the type name plus "_", e.g. "Point_Length" for Point.
    /// </summary>
    private static bool IsExtension(FunctionSymbol function, UserTypeSymbol receiverType) =>
        function.DeclaringType is null && function.Parameters.Count > 0 && function.Parameters[0].ResolvedType.UserType == receiverType &&
        function.Name.StartsWith(receiverType.Name + "_", StringComparison.Ordinal);

    /// <summary>
    /// Yields the type's own members first, then each parent interface's members depth-first;
    /// nothing is de-duplicated, and non-user types yield nothing.
    /// </summary>
    private static IEnumerable<InterfaceMemberSymbol> InterfaceMembers(TypeSymbol type)
    {
        var contract = type.UserType;
        if (contract is null) yield break;
        foreach (var member in contract.Members) yield return member;
        foreach (TypeSymbol parent in contract.Interfaces)
            foreach (var member in InterfaceMembers(parent)) yield return member;
    }

    /// <summary>
    /// Pre-order walk: a statement is yielded before its nested statements, so declarations inside
    /// function, resource, try/catch/finally, gpu, if, loop and switch bodies are reached; other
    /// statement kinds are not entered.
    /// </summary>
    private static IEnumerable<BoundStatement> Statements(IEnumerable<BoundStatement> statements)
    {
        foreach (var statement in statements)
        {
            yield return statement;
            IEnumerable<BoundStatement> children = statement switch
            {
                BoundBlock block => block.Statements,
                BoundFunctionDeclaration function => function.Body.Statements,
                BoundResourceScope resource => resource.Body.Statements,
                BoundTry tryStatement => tryStatement.Body.Statements.Concat(tryStatement.CatchBody?.Statements ?? []).Concat(tryStatement.FinallyBody?.Statements ?? []),
                BoundGpuBlock gpu => gpu.Body.Statements,
                BoundIf branch => new[] { branch.ThenBlock, branch.ElseStatement }.OfType<BoundStatement>(),
                BoundWhile loop => [loop.Body],
                BoundFor loop => [loop.Body],
                BoundCStyleFor loop => new[] { loop.Initializer, loop.Increment, loop.Body }.OfType<BoundStatement>(),
                BoundSwitch selection => selection.Arms.Select(arm => arm.Body),
                _ => [],
            };
            foreach (var child in Statements(children)) yield return child;
        }
    }

    /// <summary>
    /// Only initializers of declarations and bare expression statements are searched for pattern
    /// variables.
    /// </summary>
    private static IEnumerable<VariableSymbol> VisiblePatternVariables(BoundStatement statement, int offset)
    {
        BoundExpression? expression = statement switch { BoundVariableDeclaration declaration => declaration.Initializer, BoundExpressionStatement expressionStatement => expressionStatement.Expression, _ => null };
        return expression is null ? [] : VisiblePatternVariables(expression, offset);
    }

    /// <summary>
    /// An arm's variable is visible from the start of its value through one past its end, e.g. a
    /// value spanning 10..15 covers offsets 10 to 16; nested switches in arm values are searched
    /// recursively.
    /// </summary>
    private static IEnumerable<VariableSymbol> VisiblePatternVariables(BoundExpression expression, int offset)
    {
        if (expression is not BoundSwitchExpression switchExpression) yield break;
        foreach (var arm in switchExpression.Arms)
        {
            if (arm.DeclarationVariable != null && arm.Value.Span.Start.Offset <= offset && offset <= arm.Value.Span.End.Offset + 1)
                yield return arm.DeclarationVariable;
            foreach (var nested in VisiblePatternVariables(arm.Value, offset)) yield return nested;
        }
    }

    private JsonNode? Hover(JsonNode? parameters)
    {
        var document = GetDocument(parameters);
        if (document is null) return null;
        int offset = Offset(document.Text, parameters!["position"]);
        string? name = QualifiedNameAt(document.Text, offset);
        if (name is null) return null;
        // Standard API is checked first, so a standard name shadows any local symbol or variable
        // with the same name.
        var standard = FindStandardApi(name);
        if (standard is not null)
            return new JsonObject { ["contents"] = new JsonObject { ["kind"] = "markdown", ["value"] = Documentation(standard) } };
        var compilerMember = FindCompilerMember(document, name, offset);
        if (compilerMember is not null)
            return new JsonObject { ["contents"] = new JsonObject { ["kind"] = "markdown", ["value"] = $"```ss\n{compilerMember.Detail}\n```\n\n{compilerMember.Documentation}" } };
        // Later lookups use only the last segment, e.g. "obj.count" becomes "count".
        string simple = name.Contains('.') ? name[(name.LastIndexOf('.') + 1)..] : name;
        // Picks the declaration in this document nearest before the cursor, so a later
        // redeclaration with the same name wins; block scope is not considered.
        var variable = Statements(AnalyzeDocument(document, document.Text).Program.Statements).OfType<BoundVariableDeclaration>().Select(item => item.Variable)
            .Where(item => Equal(document, item.Name, simple) && item.DeclarationSpan.Start.SourceName == document.Uri && item.DeclarationSpan.Start.Offset <= offset).OrderByDescending(item => item.DeclarationSpan.Start.Offset).FirstOrDefault();
        if (variable is not null)
        {
            string receiver = ReceiverState(variable.ResolvedType, false);
            var declaration = Symbols(document).FirstOrDefault(item => Equal(document, item.Name, simple));
            string source = declaration is null ? string.Empty : $"\n\nSource declaration: `{declaration.Detail}`";
            return new JsonObject
            {
                ["contents"] = new JsonObject { ["kind"] = "markdown", ["value"] = $"```ss\n{variable.ResolvedType} {variable.Name}\n```\n\n{receiver}{source}" },
            };
        }
        // Current-document symbols come before imported ones, so local declarations shadow
        // imports.
        var symbol = Symbols(document).Concat(ImportedDocuments(document).SelectMany(Symbols)).FirstOrDefault(item => Equal(document, item.Name, simple));
        // A name that is neither a symbol nor a keyword produces no hover at all.
        if (symbol is null && Array.IndexOf(Keywords, simple) < 0) return null;
        string markdown = symbol is null
            ? $"SS keyword `{simple}`"
            : $"```ss\n{symbol.Detail}\n```\n\n{symbol.Kind.ToLowerInvariant()} `{symbol.Name}`" +
              (string.IsNullOrWhiteSpace(symbol.Documentation) ? string.Empty : "\n\n" + symbol.Documentation);
        return new JsonObject { ["contents"] = new JsonObject { ["kind"] = "markdown", ["value"] = markdown } };
    }

    private JsonNode? SignatureHelp(JsonNode? parameters)
    {
        var document = GetDocument(parameters);
        if (document is null) return null;
        int offset = Offset(document.Text, parameters!["position"]);
        // Searches backward from the character before the cursor for the nearest '('; parentheses
        // are not balanced, so the name before the innermost open paren is used.
        int open = document.Text.LastIndexOf('(', Math.Max(0, offset - 1));
        string? name = open < 0 ? null : QualifiedNameAt(document.Text, Math.Max(0, open - 1));
        StandardApi? standard = name is null ? null : FindStandardApi(name);
        // The active parameter is the number of commas between '(' and the cursor, capped at the
        // last parameter index; "f(a, b, |" gives 2.
        if (standard is not null)
        {
            var parameterArray = new JsonArray();
            foreach (var parameter in standard.Parameters) parameterArray.Add(new JsonObject { ["label"] = parameter.Type + " " + parameter.Name, ["documentation"] = parameter.Description });
            return new JsonObject
            {
                ["signatures"] = new JsonArray(new JsonObject { ["label"] = standard.Signature, ["documentation"] = Documentation(standard), ["parameters"] = parameterArray }),
                ["activeSignature"] = 0,
                ["activeParameter"] = Math.Min(standard.Parameters.Count - 1, open < 0 ? 0 : document.Text[open..Math.Min(offset, document.Text.Length)].Count(character => character == ',')),
            };
        }
        // Each compiler overload becomes one whole signature entry.
        var compilerMembers = name is null ? [] : FindCompilerMembers(document, name, offset);
        if (compilerMembers.Count > 0)
        {
            var signatures = new JsonArray();
            foreach (var member in compilerMembers) signatures.Add(new JsonObject { ["label"] = member.Detail, ["documentation"] = member.Documentation });
            // The overload whose definition span equals the resolved call's declaration span
            // becomes active; no match gives -1, which is clamped to 0 below.
            var resolved = ResolvedFunctionAt(document, open);
            int active = resolved is null ? 0 : compilerMembers.ToList().FindIndex(item => item.DefinitionSpan == resolved.DeclarationSpan);
            return new JsonObject
            {
                ["signatures"] = signatures,
                ["activeSignature"] = Math.Max(0, active),
                ["activeParameter"] = open < 0 ? 0 : document.Text[open..Math.Min(offset, document.Text.Length)].Count(character => character == ','),
            };
        }
        // Last resort: the first Function-kind symbol with the simple name, searched in the
        // current document and then in imports.
        string? simpleName = name?.Contains('.') == true ? name[(name.LastIndexOf('.') + 1)..] : name;
        var symbol = simpleName is null ? null : Symbols(document).Concat(ImportedDocuments(document).SelectMany(Symbols)).FirstOrDefault(item => item.Kind == "Function" && Equal(document, item.Name, simpleName));
        if (symbol is null) return null;
        return new JsonObject
        {
            ["signatures"] = new JsonArray(new JsonObject { ["label"] = symbol.Detail, ["documentation"] = symbol.Documentation }),
            ["activeSignature"] = 0,
            ["activeParameter"] = open < 0 ? 0 : document.Text[open..Math.Min(offset, document.Text.Length)].Count(character => character == ','),
        };
    }

    /// <summary>
    /// Tries the bound function under the cursor, then a compiler member's definition span, then a
    /// plain word search across every open document.
    /// </summary>
    private JsonNode? Definition(JsonNode? parameters)
    {
        var document = GetDocument(parameters);
        if (document is null) return null;
        int offset = Offset(document.Text, parameters!["position"]);
        var result = AnalyzeDocument(document, document.Text);
        var selectedFunction = ResolveFunctionAt(result, offset, document.Uri);
        // The declaring statement's SourceName gives the target file; without a declaring
        // statement in this program the current document's Uri is used.
        if (selectedFunction is not null)
            return Location(Statements(result.Program.Statements).OfType<BoundFunctionDeclaration>().FirstOrDefault(item => ReferenceEquals(item.Function, selectedFunction))?.SourceName ?? document.Uri, selectedFunction.DeclarationSpan);
        string? name = QualifiedNameAt(document.Text, offset);
        var compilerMember = name is null ? null : FindCompilerMember(document, name, offset);
        if (compilerMember?.DefinitionSpan is { } memberSpan)
            return Location(compilerMember.DefinitionUri ?? document.Uri, memberSpan);
        string? word = WordAt(document.Text, offset);
        // Documents are visited in dictionary order and the first one holding the word wins; the
        // current document's case rule applies to every candidate.
        foreach (var candidate in documents.Values)
        {
            var symbol = Symbols(candidate).FirstOrDefault(item => word is not null && Equal(document, item.Name, word));
            if (symbol is not null) return Location(candidate.Uri, symbol.Span);
        }
        return null;
    }

    /// <summary>
    /// Reanalyzes the whole document on every call.
    /// </summary>
    private SS.Compiler.FunctionSymbol? ResolvedFunctionAt(DocumentState document, int offset) =>
        ResolveFunctionAt(AnalyzeDocument(document, document.Text), offset, document.Uri);

    /// <summary>
    /// The innermost call containing the offset wins by shortest span, bounds inclusive; in
    /// "f(g(x))" a cursor on x resolves g. Without an enclosing call, a function whose declaration
    /// span contains the offset is used. Only spans in the cursor's document count, not those of
    /// imported documents at the same offset.
    /// </summary>
    private static SS.Compiler.FunctionSymbol? ResolveFunctionAt(SemanticResult result, int offset, string sourceName) =>
        BoundExpressions(result.Program.Statements).OfType<BoundFunctionCall>()
            .Where(call => call.Span.Start.SourceName == sourceName && call.Span.Start.Offset <= offset && offset <= call.Span.End.Offset).OrderBy(call => call.Span.Length)
            .Select(call => call.Function).FirstOrDefault() ??
        Statements(result.Program.Statements).OfType<BoundFunctionDeclaration>().Select(item => item.Function)
            .FirstOrDefault(function => function.DeclarationSpan.Start.SourceName == sourceName && function.DeclarationSpan.Start.Offset <= offset && offset <= function.DeclarationSpan.End.Offset);

    /// <summary>
    /// Calls are matched by source name and declaration start offset, not by symbol identity.
    /// </summary>
    private IReadOnlyList<SourceSpan> FunctionCallSpans(DocumentState document, SemanticResult result, FunctionSymbol function)
    {
        var spans = new List<SourceSpan>();
        string functionSource = FunctionSourceName(function);
        // The text is lexed again so each call can map to the token at its start, the callee name,
        // rather than the whole call span.
        var tokens = new Lexer(document.Text).Lex().Tokens.Where(token => Equal(document, token.Text, functionSource)).ToArray();
        foreach (var call in BoundExpressions(result.Program.Statements).OfType<BoundFunctionCall>().Where(item =>
            item.Span.Start.SourceName == document.Uri && item.Function.DeclarationSpan.Start.Offset == function.DeclarationSpan.Start.Offset))
        {
            // The chosen token sits on the call's line, and its column range contains the call's
            // start column.
            var token = tokens.FirstOrDefault(item => item.Span.Start.Line == call.Span.Start.Line && item.Span.Start.Column <= call.Span.Start.Column &&
                call.Span.Start.Column < item.Span.End.Column);
            if (token is not null) spans.Add(token.Span);
        }
        // Duplicate positions are collapsed, then spans are ordered by offset.
        return spans.GroupBy(span => (span.Start.Line, span.Start.Column)).Select(group => group.First()).OrderBy(span => span.Start.Offset).ToArray();
    }
}
