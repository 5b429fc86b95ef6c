/*
 * Builds the symbol list and the token classification an editor uses for one source text. Build
 * parses the text and records the module, imports and declarations by walking statements
 * recursively. It then appends built-in prelude, math and namespace entries from StandardLibrary,
 * drops duplicates and sorts by name. Tokens lexes the text again and labels each token,
 * preferring the kind of any symbol whose span starts at that token's offset. The symbols passed
 * to Tokens should therefore come from Build over the same text so that offsets line up; built-in
 * entries have no span and never label a token.
 */
using System.Text;
using SS.Compiler;

namespace PrivaNex.Engine;

internal static class LanguageIntelligenceBuilder
{
    internal static IReadOnlyList<LanguageTokenDto> Tokens(string source, IReadOnlyList<LanguageSymbolDto> symbols)
    {
        // Symbols without a span are skipped. When several symbols start at the same offset, the
        // first one in list order supplies the kind.
        Dictionary<int, string> semantic = symbols.Where(symbol => symbol.Span is not null).GroupBy(symbol => symbol.Span!.Start.Offset).ToDictionary(group => group.Key, group => group.First().Kind);
        // End-of-file and invalid tokens produce no entry, so the result holds only real tokens,
        // each with its span converted to DTO form.
        return new Lexer(source).Lex().Tokens.Where(token => token.Kind is not TokenKind.EndOfFile and not TokenKind.Invalid).Select(token => new LanguageTokenDto(TokenKindName(token, semantic), ToDto(token.Span))).ToArray();
    }

    /// <summary>
    /// The checks run in a fixed order, and a declaration's kind beats every lexical rule. A
    /// declared name is therefore labelled "function", "parameter" and so on rather than
    /// "identifier".
    /// </summary>
    private static string TokenKindName(SyntaxToken token, IReadOnlyDictionary<int, string> semantic)
    {
        if (semantic.TryGetValue(token.Span.Start.Offset, out string? value))
        {
            return value;
        }
        if (token.Kind == TokenKind.Number)
        {
            return "number";
        }
        if (token.Kind == TokenKind.String)
        {
            return "string";
        }
        if (token.Kind == TokenKind.Identifier)
        {
            return "identifier";
        }
        // Relies on the TokenKind members from IntKeyword to BoolKeyword being declared
        // contiguously; any kind placed between them would also be labelled "type".
        if (token.Kind is >= TokenKind.IntKeyword and <= TokenKind.BoolKeyword)
        {
            return "type";
        }
        if (token.Kind is TokenKind.TrueKeyword or TokenKind.FalseKeyword)
        {
            return "constant";
        }
        // Fallback based on the enum member's name: remaining kinds ending in "Keyword" are
        // keywords, and everything else, punctuation included, is "operator".
        return token.Kind.ToString().EndsWith("Keyword", StringComparison.Ordinal) ? "keyword" : "operator";
    }

    internal static IReadOnlyList<LanguageSymbolDto> Build(string source)
    {
        List<LanguageSymbolDto> symbols = [];
        // Only the syntax root is used, so text with parse errors still yields whatever
        // declarations the parser recovered.
        CompilationUnitSyntax root = new Parser(new Lexer(source).Lex()).Parse().Root;
        if (root.ModuleDeclaration is not null)
        {
            Add(symbols, root.ModuleDeclaration.Name.Text, "module", $"module {root.ModuleDeclaration.Name.Text}", root.ModuleDeclaration.Name.Span);
        }
        foreach (ImportDirectiveSyntax import in root.Imports)
        {
            Add(symbols, import.Name.Text, "module", $"import {import.Name.Text}", import.Name.Span);
        }
        foreach (StatementSyntax statement in root.Statements)
        {
            AddStatement(symbols, statement);
        }
        foreach (StandardApi api in StandardLibrary.PreludeFunctions.Concat(StandardLibrary.MathFunctions))
        {
            AddStandard(symbols, api);
        }
        foreach (string namespaceName in StandardLibrary.Namespaces)
        {
            // Namespace entries carry no span, so they can be listed but never match a token
            // offset.
            symbols.Add(new LanguageSymbolDto(namespaceName, "namespace", "standard namespace", $"SS compiler standard namespace `{namespaceName}`.", null));
        }
        foreach (string namespaceName in StandardLibrary.Namespaces)
        {
            foreach (StandardApi api in StandardLibrary.Members(namespaceName))
            {
                // Members are stored under a qualified name, e.g. member "area" of namespace "geo"
                // becomes "geo.area".
                AddStandard(symbols, api, namespaceName + ".");
            }
        }
        // The key joins name and detail with a NUL so that ("ab","c") and ("a","bc") stay
        // distinct. The first occurrence wins, so source declarations, added before the built-ins,
        // shadow an identical built-in entry. The ordinal sort gives a culture-independent order
        // with uppercase before lowercase.
        return symbols
            .GroupBy(static item => item.Name + "\0" + item.Detail, StringComparer.Ordinal)
            .Select(static group => group.First())
            .OrderBy(static item => item.Name, StringComparer.Ordinal)
            .ToArray();
    }

    private static SourceSpanDto ToDto(SourceSpan span)
    {
        return new SourceSpanDto(new SourcePointDto(span.Start.Offset, span.Start.Line, span.Start.Column), new SourcePointDto(span.End.Offset, span.End.Line, span.End.Column));
    }

    /// <summary>
    /// The doc text is the description, then one "name: description" line per parameter, then
    /// domain and example lines. Every kind other than Function is labelled "constant".
    /// </summary>
    private static void AddStandard(List<LanguageSymbolDto> symbols, StandardApi api, string qualifier = "")
    {
        StringBuilder doc = new(api.Description);
        if (api.Parameters.Count > 0)
        {
            foreach (StandardParameter parameter in api.Parameters)
            {
                doc.Append('\n').Append(parameter.Name).Append(": ").Append(parameter.Description);
            }
        }
        doc.Append("\nDomain/limitations: ").Append(api.Domain).Append("\nExample: ").Append(api.Example);
        symbols.Add(new LanguageSymbolDto(qualifier + api.Name, api.Kind == StandardApiKind.Function ? "function" : "constant", api.Signature, doc.ToString(), null));
    }

    /// <summary>
    /// Declarations get a generated doc string and the span of their name token, which is what lets
    /// Tokens label that token.
    /// </summary>
    private static void Add(List<LanguageSymbolDto> symbols, string name, string kind, string detail, SourceSpan span) => symbols.Add(new LanguageSymbolDto(name, kind, detail, $"Compiler-derived {kind} `{name}`.", ToDto(span)));

    /// <summary>
    /// Scopes are flattened, so locals inside bodies, branches and loops are listed alongside
    /// top-level names. Statement kinds not matched here, such as expressions or returns, add
    /// nothing.
    /// </summary>
    private static void AddStatement(List<LanguageSymbolDto> symbols, StatementSyntax statement)
    {
        switch (statement)
        {
            case FunctionDeclarationSyntax function:
                // Tuple return types take precedence over a single return type: two return types
                // int and float give "(int, float)", and no declared type gives "inferred".
                string returnType = function.TupleReturnTypes.Count > 0 ? "(" + string.Join(", ", function.TupleReturnTypes.Select(item => item.NameToken.Text)) + ")" : function.ReturnType?.NameToken.Text ?? "inferred";
                // The detail reads like "add(int a, int b) -> int". Parameters follow as separate
                // symbols before the body is walked.
                Add(symbols, function.Identifier.Text, "function", $"{function.Identifier.Text}({string.Join(", ", function.Parameters.Select(item => item.Type.NameToken.Text + " " + item.Identifier.Text))}) -> {returnType}", function.Identifier.Span);
                foreach (ParameterSyntax parameter in function.Parameters)
                {
                    Add(symbols, parameter.Identifier.Text, "parameter", parameter.Type.NameToken.Text + " " + parameter.Identifier.Text, parameter.Identifier.Span);
                }
                AddStatement(symbols, function.Body);
                break;
            case VariableDeclarationSyntax variable:
                Add(symbols, variable.Identifier.Text, variable.ModifierKeyword?.Kind == TokenKind.ConstKeyword ? "constant" : "variable", (variable.DeclaredType?.NameToken.Text ?? "inferred") + " " + variable.Identifier.Text, variable.Identifier.Span);
                break;
            case DestructuringDeclarationSyntax destructuring:
                // Discards written as "_" are not recorded. Destructured names have no declared
                // type, so their detail says "inferred".
                foreach (SyntaxToken name in destructuring.Names.Where(item => item.Text != "_"))
                {
                    Add(symbols, name.Text, "variable", "inferred " + name.Text, name.Span);
                }
                break;
            case TypeDeclarationSyntax type:
                Add(symbols, type.Name.Text, "type", $"{type.KindKeyword.Text} {type.Name.Text}", type.Name.Span);
                break;
            case UnitDeclarationSyntax unit:
                Add(symbols, unit.Identifier.Text, "unit", "unit " + unit.Identifier.Text, unit.Identifier.Span);
                break;
            case BlockStatementSyntax block:
                foreach (StatementSyntax item in block.Statements) AddStatement(symbols, item);
                break;
            case IfStatementSyntax conditional:
                AddStatement(symbols, conditional.ThenBlock);
                if (conditional.ElseStatement is not null) AddStatement(symbols, conditional.ElseStatement);
                break;
            case WhileStatementSyntax loop:
                AddStatement(symbols, loop.Body);
                break;
            case ForStatementSyntax each:
                // The loop variable is recorded before its body is walked.
                Add(symbols, each.Identifier.Text, "variable", "inferred " + each.Identifier.Text, each.Identifier.Span);
                AddStatement(symbols, each.Body);
                break;
            case CStyleForStatementSyntax cFor:
                // The initializer is optional; the body is always walked.
                if (cFor.Initializer is not null) AddStatement(symbols, cFor.Initializer);
                AddStatement(symbols, cFor.Body);
                break;
            case TryStatementSyntax tryStatement:
                AddStatement(symbols, tryStatement.Body);
                if (tryStatement.CatchBody is not null) AddStatement(symbols, tryStatement.CatchBody);
                if (tryStatement.FinallyBody is not null) AddStatement(symbols, tryStatement.FinallyBody);
                break;
            case ResourceScopeStatementSyntax resource:
                AddStatement(symbols, resource.Declaration);
                AddStatement(symbols, resource.Body);
                break;
            case GpuStatementSyntax dispatch:
                AddStatement(symbols, dispatch.Body);
                break;
        }
    }
}
