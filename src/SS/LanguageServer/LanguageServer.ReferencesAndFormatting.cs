/*
 * Serves the editor requests for references, rename, document and workspace symbols, and
 * whole-document or range formatting, each answered as LSP-shaped JSON. Most handlers resolve
 * their document through GetDocument and turn a line/character position into a text offset with
 * Offset. Function targets go through semantic analysis, so references and renames follow calls
 * across all open documents. Other names fall back to matching lexer identifier tokens. Spans are
 * converted back to zero-based LSP ranges by Range and Point, and ReceiverState builds the text
 * that describes a value's type, wrapper, shape and units.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using SS.Compiler;

namespace SS.LanguageServer;

internal sealed partial class LanguageServer
{
    /// <summary>
    /// Each document is analyzed separately, so the target symbol is found again in every candidate
    /// by name and exact declaration span within the declaring file. Grouping on (uri, start, end)
    /// keeps the first entry, so a call span that equals the declaration span stays marked as the
    /// declaration. Documents are visited in ordinal URI order, and the result is sorted by URI and
    /// then by start offset, so output order does not depend on dictionary order.
    /// </summary>
    private IReadOnlyList<FunctionLocation> FunctionLocations(DocumentState requestDocument, SemanticResult requestSemantic, FunctionSymbol target, bool includeDeclaration)
    {
        BoundFunctionDeclaration? declaration = Statements(requestSemantic.Program.Statements).OfType<BoundFunctionDeclaration>().FirstOrDefault(item => item.Function == target);
        string declarationUri = declaration?.SourceName ?? requestDocument.Uri;
        var result = includeDeclaration
            ? new List<FunctionLocation> { new FunctionLocation(declarationUri, target.DeclarationSpan, true) }
            : [];
        foreach (DocumentState candidate in documents.Values.OrderBy(item => item.Uri, StringComparer.Ordinal))
        {
            // The request document reuses the analysis the caller already made, and every other
            // open document is analyzed again from its current text.
            SemanticResult semantic = candidate == requestDocument ? requestSemantic : AnalyzeDocument(candidate, candidate.Text);
            FunctionSymbol? candidateTarget = Statements(semantic.Program.Statements)
                .OfType<BoundFunctionDeclaration>()
                .Where(item => string.Equals(item.SourceName, declarationUri, StringComparison.OrdinalIgnoreCase))
                .Select(item => item.Function)
                .FirstOrDefault(function => function.Name == target.Name && function.DeclarationSpan.Start.Offset == target.DeclarationSpan.Start.Offset && function.DeclarationSpan.End.Offset == target.DeclarationSpan.End.Offset);
            // Documents whose analysis does not contain this same declaration have no calls to it
            // and are skipped.
            if (candidateTarget is null)
            {
                continue;
            }
            result.AddRange(FunctionCallSpans(candidate, semantic, candidateTarget).Select(span => new FunctionLocation(candidate.Uri, span, false)));
        }
        return result
            .GroupBy(item => (item.Uri, item.Span.Start.Offset, item.Span.End.Offset))
            .Select(group => group.First())
            .OrderBy(item => item.Uri, StringComparer.Ordinal)
            .ThenBy(item => item.Span.Start.Offset)
            .ToArray();
    }
    /// <summary>
    /// Gives the name as written in source. A member of a declaring type loses the type name plus
    /// one separator character. A free function whose first parameter is a user type loses a
    /// "Type_" prefix, so "Vec_norm" taking a Vec yields "norm". Any other name is returned
    /// unchanged.
    /// </summary>
    private static string FunctionSourceName(FunctionSymbol function)
    {
        UserTypeSymbol? nominalType = function.DeclaringType;
        if (nominalType is not null)
        {
            return function.Name[(nominalType.Name.Length + 1)..];
        }
        UserTypeSymbol? receiverType = function.Parameters.FirstOrDefault()?.ResolvedType.UserType;
        return receiverType is not null && function.Name.StartsWith(receiverType.Name + "_", StringComparison.Ordinal)
            ? function.Name[(receiverType.Name.Length + 1)..] : function.Name;
    }
    /// <summary>
    /// Nested statements are flattened by Statements. Each statement kind contributes its root
    /// expressions: initializers, the expression, the assigned value, every returned value, or a
    /// condition, loop collection or switch value.
    /// DescendantExpressions then expands each root into its subexpressions, and unlisted
    /// statement kinds contribute nothing.
    /// </summary>
    private static IEnumerable<BoundExpression> BoundExpressions(IEnumerable<BoundStatement> statements)
    {
        foreach (BoundStatement statement in Statements(statements))
        {
            IEnumerable<BoundExpression?> roots = statement switch
            {
                BoundVariableDeclaration declaration => [declaration.Initializer],
                BoundDestructuringDeclaration declaration => declaration.Declarations.Select(item => item.Initializer),
                BoundExpressionStatement expression => [expression.Expression],
                BoundAssignment assignment => [assignment.Expression],
                BoundReturn returned => returned.Values,
                BoundIf branch => [branch.Condition],
                BoundWhile loop => [loop.Condition],
                BoundFor loop => [loop.Collection],
                BoundCStyleFor loop => [loop.Condition],
                BoundSwitch selection => [selection.Expression, .. selection.Arms.Select(arm => arm.Label)],
                BoundIndexAssignment assignment => [assignment.Target, assignment.Index, assignment.Value],
                BoundFieldAssignment assignment => [assignment.Target, assignment.Value],
                _ => [],
            };
            foreach (BoundExpression? root in roots)
            {
                foreach (BoundExpression expression in root is null ? [] : DescendantExpressions(root))
                {
                    yield return expression;
                }
            }
        }
    }
    private JsonArray References(JsonNode? parameters)
    {
        JsonArray locations = new();
        DocumentState? document = GetDocument(parameters); if (document is null) { return locations; }
        int offset = Offset(document.Text, parameters?["position"]);
        SemanticResult semantic = AnalyzeDocument(document, document.Text);
        FunctionSymbol? target = ResolveFunctionAt(semantic, offset, document.Uri);
        if (target is not null)
        {
            // The declaration is included unless the client sends false explicitly, because a
            // missing flag compares as null, which is not false.
            bool includeDeclaration = parameters?["context"]?["includeDeclaration"]?.GetValue<bool>() != false;
            foreach (FunctionLocation location in FunctionLocations(document, semantic, target, includeDeclaration))
            {
                locations.Add(Location(location.Uri, location.Span));
            }
            return locations;
        }
        // With no function at the cursor, every open document is lexed and each identifier token
        // equal to the word is reported, with no scoping.
        string? word = WordAt(document.Text, offset); if (word is null) { return locations; }
        foreach (DocumentState item in documents.Values)
        {
            foreach (var token in new Lexer(item.Text).Lex().Tokens.Where(token => token.Kind == TokenKind.Identifier && Equal(document, token.Text, word)))
            {
                locations.Add(Location(item.Uri, token.Span));
            }
        }
        return locations;
    }

    private JsonObject Rename(JsonNode? parameters)
    {
        // A missing newName throws. Without a document the offset is 0 and the word is null, which
        // leads to the empty result below.
        DocumentState? document = GetDocument(parameters); string replacement = parameters!["newName"]!.GetValue<string>(); int offset = document is null ? 0 : Offset(document.Text, parameters?["position"]); string? word = document is null ? null : WordAt(document.Text, offset);
        // An empty "changes" object is the refusal answer used by every failing check in this
        // method.
        JsonObject changes = new(); if (document is null || word is null || !IsIdentifier(replacement)) { return new JsonObject { ["changes"] = changes }; }
        SemanticResult semantic = AnalyzeDocument(document, document.Text);
        FunctionSymbol? target = ResolveFunctionAt(semantic, offset, document.Uri);
        if (target is not null)
        {
            // A free function declared with its receiver prefix keeps that prefix at the
            // declaration but not at call sites. Renaming "Vec_norm" (first parameter Vec) to
            // "length" writes "Vec_length" at the declaration and "length" at each call.
            string declarationName = target.DeclaringType is null && target.Parameters.FirstOrDefault()?.ResolvedType.UserType is { } receiverType && target.Name.StartsWith(receiverType.Name + "_", StringComparison.Ordinal)
                ? receiverType.Name + "_" + replacement : replacement;
            foreach (var group in FunctionLocations(document, semantic, target, true).GroupBy(item => item.Uri, StringComparer.Ordinal))
            {
                JsonArray edits = new();
                foreach (FunctionLocation location in group)
                {
                    edits.Add(new JsonObject { ["range"] = Range(location.Span), ["newText"] = location.IsDeclaration ? declarationName : replacement });
                }
                changes[group.Key] = edits;
            }
            return new JsonObject { ["changes"] = changes };
        }
        // A textual rename proceeds only when exactly one declared symbol across all documents has
        // the word as its name, so an ambiguous or undeclared name is not renamed.
        int count = documents.Values.SelectMany(Symbols).Count(symbol => Equal(document, symbol.Name, word));
        if (count != 1) { return new JsonObject { ["changes"] = changes }; }
        // The rename is refused if another symbol already carries the new name.
        if (documents.Values.SelectMany(Symbols).Any(symbol => !Equal(document, symbol.Name, word) && Equal(document, symbol.Name, replacement)))
        { return new JsonObject { ["changes"] = changes }; }
        foreach (DocumentState item in documents.Values)
        {
            JsonArray edits = new();
            foreach (var token in new Lexer(item.Text).Lex().Tokens.Where(token => token.Kind == TokenKind.Identifier && Equal(document, token.Text, word)))
            {
                edits.Add(new JsonObject { ["range"] = Range(token.Span), ["newText"] = replacement });
            }
            // Only documents that have at least one edit get an entry.
            if (edits.Count != 0) { changes[item.Uri] = edits; }
        }
        return new JsonObject { ["changes"] = changes };
    }

    private JsonArray DocumentSymbols(JsonNode? parameters)
    {
        JsonArray result = new(); DocumentState? document = GetDocument(parameters); if (document is null) { return result; }
        foreach (SymbolInfo symbol in Symbols(document)) { result.Add(Symbol(symbol)); }
        return result;
    }

    private JsonArray WorkspaceSymbols(JsonNode? parameters)
    {
        // A missing query is the empty string, which every name contains, so all symbols are
        // listed. Matching is always case-insensitive, whatever the case mode set for Equal.
        string query = parameters?["query"]?.GetValue<string>() ?? "";
        JsonArray result = new();
        foreach (DocumentState document in documents.Values)
        {
            foreach (SymbolInfo symbol in Symbols(document).Where(item => item.Name.Contains(query, StringComparison.OrdinalIgnoreCase)))
            {
                JsonObject json = Symbol(symbol); json["location"] = Location(document.Uri, symbol.Span); result.Add(json);
            }
        }
        return result;
    }

    /// <summary>
    /// With no range the whole document is formatted at depth 0. A range is widened to whole lines
    /// and then reformatted as one text replacement.
    /// </summary>
    private JsonArray Formatting(JsonNode? parameters, JsonNode? range)
    {
        DocumentState? document = GetDocument(parameters); if (document is null) { return new JsonArray(); }
        int start = 0, end = document.Text.Length, depth = 0;
        if (range is not null)
        {
            start = Offset(document.Text, range["start"]);
            // Moves start back to the beginning of its line, and LastIndexOf returning -1 gives 0
            // on the first line. In "a\nbc\nd" a start of 3 becomes 2.
            start = start == 0 ? 0 : document.Text.LastIndexOf('\n', start - 1) + 1;
            end = Offset(document.Text, range["end"]);
            int newline = document.Text.IndexOf('\n', end);
            // Moves end past the newline that ends its line, or to the end of the text. In
            // "a\nbc\nd" an end of 3 becomes 5.
            end = newline < 0 ? document.Text.Length : newline + 1;
            // Brace nesting before the range is counted so the formatter indents the selected
            // lines at their real depth. The count never drops below zero, even if closing braces
            // outnumber opening ones.
            foreach (SyntaxToken token in new Lexer(document.Text[..start]).Lex().Tokens)
            {
                if (token.Kind == TokenKind.OpenBrace) { depth++; }
                else if (token.Kind == TokenKind.CloseBrace) { depth = Math.Max(0, depth - 1); }
            }
        }
        string original = document.Text[start..end]; string formatted = Formatter.Format(original, depth);
        // If formatting changes nothing, no edit is sent.
        if (formatted == original) { return new JsonArray(); }
        SourcePosition begin = Position(document.Text, start), finish = Position(document.Text, end);
        return new JsonArray(new JsonObject { ["range"] = new JsonObject { ["start"] = Point(begin.Line - 1, begin.Column - 1), ["end"] = Point(finish.Line - 1, finish.Column - 1) }, ["newText"] = formatted });
    }

    /// <summary>
    /// Symbols come from a fresh parse of the raw text, independent of semantic analysis. The
    /// module name is listed first, then imports, then declarations in statement order.
    /// </summary>
    private static IReadOnlyList<SymbolInfo> Symbols(DocumentState document)
    {
        SymbolCollectionContext collector;
        // The collector is a local value that is never constructed, so its fields must be assigned
        // before it can be passed by ref to CollectSymbols.
        collector.symbols = new List<SymbolInfo>();
        CompilationUnitSyntax unit = new Parser(new Lexer(document.Text).Lex()).Parse().Root;
        collector.documentation = DocumentationCommentProcessor.Process(document.Text, null).Entries;
        if (unit.ModuleDeclaration is not null) { collector.symbols.Add(new SymbolInfo(unit.ModuleDeclaration.Name.Text, "Module", "module " + unit.ModuleDeclaration.Name.Text, unit.ModuleDeclaration.Name.Span)); }
        // An import is listed under its binding name, and its span is the alias when one is given,
        // otherwise the module name.
        foreach (ImportDirectiveSyntax import in unit.Imports) { collector.symbols.Add(new SymbolInfo(import.BindingName, "Module", import.Alias is null ? "import " + import.Name.Text : "import " + import.Name.Text + " as " + import.Alias.Text, (import.Alias ?? import.Name).Span)); }
        foreach (StatementSyntax statement in unit.Statements) { CollectSymbols(statement, true, unit.Span.End.Offset, ref collector); }
        return collector.symbols;
    }

    /// <summary>
    /// Nullable types become an Optional wrapper around the full type, array suffix included, so
    /// "int[]?" gives "Optional&lt;int[]&gt;". Type arguments are rendered the same way,
    /// recursively.
    /// </summary>
    private static string CanonicalType(TypeSyntax type)
    {
        string result = type.NameToken.Text;
        if (type.TypeArguments.Count != 0) { result += "<" + string.Join(", ", type.TypeArguments.Select(CanonicalType)) + ">"; }
        result += string.Concat(Enumerable.Repeat("[]", type.ArrayRank));
        return type.IsNullable ? "Optional<" + result + ">" : result;
    }
    /// <summary>
    /// Keeps the written form, so "int[]?" stays "int[]?".
    /// </summary>
    private static string SourceType(TypeSyntax type)
    {
        string result = type.NameToken.Text;
        if (type.TypeArguments.Count != 0) { result += "<" + string.Join(", ", type.TypeArguments.Select(SourceType)) + ">"; }
        result += string.Concat(Enumerable.Repeat("[]", type.ArrayRank));
        return type.IsNullable ? result + "?" : result;
    }

    /// <summary>
    /// With conditional access, an Optional is described by its element type and a Result by its
    /// first element type, the success value. The wrapper line still names the outer type. Every
    /// later detail describes the payload. A shape of [3,-1] reads "rank 2; shape [3,?]", because
    /// negative dimensions print as "?".
    /// </summary>
    private static string ReceiverState(TypeSymbol type, bool conditionalAccess)
    {
        TypeSymbol payload = conditionalAccess && type.Kind == SemanticType.Optional ? type.ElementType!
            : conditionalAccess && type.Kind == SemanticType.Result ? type.ElementTypes[0] : type;
        List<string> details = [$"resolved type `{payload}`"];
        if (type.Kind == SemanticType.Optional) { details.Add(conditionalAccess ? $"safe propagation from `{type}`" : $"optional wrapper `{type}`"); }
        else if (type.Kind == SemanticType.Result) { details.Add(conditionalAccess ? $"success propagation from `{type}`" : $"result wrapper `{type}`"); }
        if (payload.ElementType is not null) { details.Add($"element type `{payload.ElementType}`"); }
        if (payload.IsScientificContainer)
        {
            details.Add($"container {payload.ScientificContainer}");
            details.Add($"rank {payload.Shape.Count}");
            details.Add("shape [" + string.Join(",", payload.Shape.Select(item => item < 0 ? "?" : item.ToString(CultureInfo.InvariantCulture))) + "]");
        }
        if (payload.Kind == SemanticType.OwnedMutableSequence) { details.Add("owned mutable sequence"); }
        if (payload.Kind == SemanticType.Borrowed) { details.Add("borrowed checked lifetime"); }
        if (payload.Kind == SemanticType.QuantityScalar)
        {
            details.Add($"quantity kind {payload.QuantityKind}");
            details.Add($"dimension {payload.Dimension}");
        }
        return string.Join("; ", details);
    }

    private DocumentState? GetDocument(JsonNode? parameters)
    {
        string? uri = parameters?["textDocument"]?["uri"]?.GetValue<string>(); if (uri is null) { return null; }
        // Documents the client does not synchronize are read from disk again on every request, and
        // the version goes up by one from any earlier state or starts at 0.
        if (!synchronizedDocuments.Contains(uri) && TryGetFilePath(uri, out string? path) && File.Exists(path))
        {
            documents[uri] = new DocumentState(uri, File.ReadAllText(path), documents.TryGetValue(uri, out var state) ? state.Version + 1 : 0);
        }
        return documents.TryGetValue(uri, out DocumentState? document) ? document : null;
    }
    /// <summary>
    /// Only absolute file URIs give a path. The assignment inside the condition sets path to the
    /// URI's local path.
    /// </summary>
    private static bool TryGetFilePath(string uri, out string? path)
    {
        path = null;
        return Uri.TryCreate(uri, UriKind.Absolute, out Uri? parsed) && parsed.IsFile
            ? (path = parsed.LocalPath) is not null : false;
    }

    /// <summary>
    /// Case sensitivity follows the server-wide caseInsensitive setting.
    /// </summary>
    private bool Equal(DocumentState document, string left, string right)
    { return string.Equals(left, right, caseInsensitive ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal); }

    /// <summary>
    /// Kinds map to LSP SymbolKind values: Function is 12, Module is 2, and any other kind is 13,
    /// Variable. The range and selectionRange use the same span.
    /// </summary>
    private static JsonObject Symbol(SymbolInfo symbol) => new()
    {
        ["name"] = symbol.Name,
        ["kind"] = symbol.Kind == "Function" ? 12 : symbol.Kind == "Module" ? 2 : 13,
        ["range"] = Range(symbol.Span),
        ["selectionRange"] = Range(symbol.Span),
        ["detail"] = symbol.Detail
    };
    private static JsonObject Location(string uri, SourceSpan span) => new() { ["uri"] = uri, ["range"] = Range(span) };
    /// <summary>
    /// Source positions are 1-based, while LSP lines and characters are 0-based, hence the
    /// subtraction.
    /// </summary>
    private static JsonObject Range(SourceSpan span) => new()
    {
        ["start"] = Point(span.Start.Line - 1, span.Start.Column - 1),
        ["end"] = Point(span.End.Line - 1, span.End.Column - 1)
    };
    private static JsonObject Point(int line, int character) => new() { ["line"] = line, ["character"] = character };
    private static int Offset(string text, JsonNode? position)
    {
        int requestedLine = position!["line"]!.GetValue<int>();
        int requestedCharacter = position["character"]!.GetValue<int>();
        int line = 0; int index = 0;
        while (line < requestedLine && index < text.Length) { if (text[index++] == '\n') { line++; } }
        return Math.Min(text.Length, index + requestedCharacter);
    }
    /// <summary>
    /// Offsets must not exceed the text length. Line and column are 1-based, and a newline resets
    /// the column to 1.
    /// </summary>
    private static SourcePosition Position(string text, int offset)
    {
        int line = 1, column = 1;
        for (int index = 0; index < offset; index++)
        {
            if (text[index] == '\n') { line++; column = 1; } else { column++; }
        }
        return new SourcePosition(offset, line, column);
    }
    private static string? WordAt(string text, int offset)
    {
        if (text.Length == 0) { return null; }
        // The cursor is clamped to the last character. If it is not on a word character, it steps
        // back one, so a caret just after "foo" in "foo(" still yields "foo".
        int cursor = Math.Min(Math.Max(0, offset), text.Length - 1);
        if (!IsWord(text[cursor]) && cursor > 0) { cursor--; }
        if (!IsWord(text[cursor])) { return null; }
        int start = cursor, end = cursor + 1;
        while (start > 0 && IsWord(text[start - 1])) { start--; }
        while (end < text.Length && IsWord(text[end])) { end++; }
        return text[start..end];
    }
}
