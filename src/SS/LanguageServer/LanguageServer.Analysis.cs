/*
 * Supports editor features by scanning raw text backwards from the cursor to find the partial word
 * and any dotted qualifier before it, matching and ranking completion labels, and building
 * markdown help for library APIs and compiler symbols. AnalyzeDocument uses ImportedDocuments,
 * which uses ModuleName, to gather an entry document and everything it imports from the instance's
 * documents map, then compiles that set and caches results keyed by document versions.
 * InferTypeArguments and UnifyType match a function's first parameter against a receiver type to
 * bind type parameters, and SubstitutedTypeName renders types with those bindings applied.
 */
using System.Text;
using System.Text.Json;
using SS.Compiler;

namespace SS.LanguageServer;

internal sealed partial class LanguageServer
{
    /// <summary>
    /// Empty strings are rejected; the first character must be a letter or underscore and the rest
    /// word characters, so "_a1" passes and "1a" fails.
    /// </summary>
    private static bool IsIdentifier(string value)
    {
        return value.Length > 0 && (char.IsLetter(value[0]) || value[0] == '_') && value.Skip(1).All(IsWord);
    }
     /// <summary>
     /// Shared definition of a word character for every backward scan in this class.
     /// </summary>
     private static bool IsWord(char character)
    {
        return char.IsLetterOrDigit(character) || character == '_';
    }
     /// <summary>
     /// The offset is clamped to the text length, then moved back over word characters to get the
     /// partial token. For "foo.ba" at offset 6 the token is "ba", text[3] is '.', end becomes 3,
     /// and the qualifier scan returns 0, giving ("foo", "ba"). With "a?.b" the '?' is skipped and
     /// re-appended, giving qualifier "a?".
     /// </summary>
     private static (string? Qualifier, string Prefix) CompletionContext(string text, int offset)
    {
        var tokenStart = Math.Min(offset, text.Length);
        while (tokenStart > 0 && IsWord(text[tokenStart - 1]))
            tokenStart--;
        var token = text[tokenStart..Math.Min(offset, text.Length)];
        if (tokenStart == 0 || text[tokenStart - 1] != '.')
            return (null, token);
        var optional = tokenStart >= 2 && text[tokenStart - 2] == '?';
        var end = tokenStart - (optional ? 2 : 1);
        var start = ExpressionQualifierStart(text, end);
        // When the qualifier scan cannot move back from end, nothing usable precedes the dot and
        // the qualifier is null.
        return (start == end ? null : text[start..end] + (optional ? "?" : string.Empty), token);
    }
    /// <summary>
    /// Returns where the expression ending just before end starts, following dotted chains of
    /// words, call or index groups and a string literal. For "a.b(x)" with end 6, the ')' is
    /// matched to the '(' at 3, the word "b" is taken, the dot before it recurses, and the result
    /// is 0.
    /// </summary>
    private static int ExpressionQualifierStart(string text, int end)
    {
        if (end <= 0)
            return end;
        var previous = end - 1;
        if (IsWord(text[previous]))
        {
            var start = end;
            while (start > 0 && IsWord(text[start - 1]))
                start--;
            return start > 0 && text[start - 1] == '.' ? ExpressionQualifierStart(text, start - 1) : start;
        }
        // Only the same bracket pair is counted, so brackets of the other kind or inside strings
        // do not affect depth; if no matching opener is found, the scan falls through and end is
        // returned.
        if (text[previous] is ')' or ']')
        {
            var closing = text[previous];
            var opening = closing == ']' ? '[' : '(';
            var depth = 0;
            for (var index = previous; index >= 0; index--)
            {
                if (text[index] == closing)
                    depth++;
                else if (text[index] == opening && --depth == 0)
                {
                    var start = index;
                    // A group right after a word or another group, as in f(x)[0], belongs to the
                    // same expression, so the scan continues from the opener.
                    if (index > 0 && (IsWord(text[index - 1]) || text[index - 1] is ')' or ']'))
                        start = ExpressionQualifierStart(text, index);
                    return start > 0 && text[start - 1] == '.' ? ExpressionQualifierStart(text, start - 1) : start;
                }
            }
        }
        // A string qualifier starts at the nearest earlier quote not preceded by a backslash;
        // dotted segments before that quote are not followed.
        if (text[previous] == '"')
            for (var index = previous - 1; index >= 0; index--)
                if (text[index] == '"' && (index == 0 || text[index - 1] != '\\'))
                    return index;
        return end;
    }
    /// <summary>
    /// Yields null when WordAt does; otherwise finds the start of the word around the offset,
    /// stepping back one when the offset sits just past the word. At most one dotted qualifier word
    /// is added, so the cursor on c in "a.b.c" gives "b.c".
    /// </summary>
    private static string? QualifiedNameAt(string text, int offset)
    {
        var name = WordAt(text, offset);
        if (name == null)
            return null;
        var index = Math.Min(Math.Max(0, offset), Math.Max(0, text.Length - 1));
        if (!IsWord(text[index]) && index > 0)
            index--;
        var start = index;
        while (start > 0 && IsWord(text[start - 1]))
            start--;
        if (start > 1 && text[start - 1] == '.')
        {
            var qualifierStart = start - 1;
            while (qualifierStart > 0 && IsWord(text[qualifierStart - 1]))
                qualifierStart--;
            if (qualifierStart < start - 1)
                return text[qualifierStart..(start - 1)] + "." + name;
        }
        return name;
    }
    /// <summary>
    /// A dotted name is split at its first dot and the rest is matched exactly against that
    /// module's members, so "a.b.c" looks for member "b.c" in "a". Undotted names try prelude
    /// functions, then math functions, then prelude constants, so an earlier table wins when a name
    /// appears in several.
    /// </summary>
    private static StandardApi? FindStandardApi(string name)
    {
        var dot = name.IndexOf('.');
        if (dot >= 0)
            return StandardLibrary.Members(name[..dot]).FirstOrDefault(item => item.Name == name[(dot + 1)..]);
        if (StandardLibrary.TryGetPreludeFunction(name, out var prelude))
            return prelude;
        if (StandardLibrary.TryGetMathFunction(name, out var math))
            return math;
        return StandardConstants.TryGetPrelude(name, out var constant) ? StandardLibrary.ConstantApi(constant) : null;
    }
    private static int ApiKind(StandardApi api)
    {
        // These are the same kind codes Candidate assigns to functions, constants and modules;
        // every kind other than function and constant maps to 9.
        return api.Kind switch { StandardApiKind.Function => 3, StandardApiKind.Constant => 21, _ => 9 };
    }
    /// <summary>
    /// The parameters section is written only when there are parameters; the domain and example
    /// sections are always written, even when empty.
    /// </summary>
    private static string Documentation(StandardApi api)
    {
        var builder = new StringBuilder();
        builder.Append("```ss\n").Append(api.Signature).Append("\n```\n\n").Append(api.Description);
        if (api.Parameters.Count > 0)
        {
            builder.Append("\n\n**Parameters**\n");
            foreach (var parameter in api.Parameters)
                builder.Append("\n- `").Append(parameter.Name).Append("`: ").Append(parameter.Description);
        }
        builder.Append("\n\n**Domain/limitations:** ").Append(api.Domain)
            .Append("\n\n**Example**\n```ss\n").Append(api.Example).Append("\n```");
        return builder.ToString();
    }
    /// <summary>
    /// An empty prefix accepts every label; otherwise a case-insensitive prefix or subsequence is
    /// enough, so "tS" accepts "toString".
    /// </summary>
    private static bool PrefixMatches(string label, string prefix)
    {
        return prefix.Length == 0 || label.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ||
            Subsequence(label, prefix);
    }
    /// <summary>
    /// Lower is better: 0 for an exact-case prefix, 1 for a prefix ignoring case, 2 for
    /// subsequence-only matches and for an empty prefix.
    /// </summary>
    private static int MatchRank(string label, string prefix)
    {
        if (prefix.Length == 0)
            return 2;
        if (label.StartsWith(prefix, StringComparison.Ordinal))
            return 0;
        return label.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? 1 : 2;
    }
    /// <summary>
    /// Greedy left-to-right match ignoring case: for label "getValue" and prefix "gv", 'g' matches
    /// at 0 and 'v' at 3, so index reaches 2 and the result is true.
    /// </summary>
    private static bool Subsequence(string label, string prefix)
    {
        var index = 0;
        foreach (var character in label)
            if (index < prefix.Length && char.ToUpperInvariant(character) == char.ToUpperInvariant(prefix[index]))
                index++;
        return index == prefix.Length;
    }
    /// <summary>
    /// Only spaces and tabs are skipped, and the offset is tested as given, so a partly typed word
    /// just before it makes the result false; the start of the text, a line break, ';', '{' or '}'
    /// make it true.
    /// </summary>
    private static bool KeywordContext(string text, int offset)
    {
        var index = Math.Min(offset, text.Length) - 1;
        while (index >= 0 && text[index] is '\t' or ' ')
            index--;
        return index < 0 || text[index] is '\n' or '\r' or ';' or '{' or '}';
    }
    private IEnumerable<DocumentState> ImportedDocuments(DocumentState document)
    {
        // Import names are read by parsing the document's stored text on each call, and compared
        // using the same case policy as identifiers.
        var imports = new HashSet<string>(
            new Parser(new Lexer(document.Text).Lex()).Parse().Root.Imports.Select(item => item.Name.Text),
            caseInsensitive ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
        // Imports that match no open document are dropped, and a document never counts as
        // importing itself.
        return documents.Values.Where(candidate => !ReferenceEquals(candidate, document) &&
            imports.Contains(ModuleName(candidate)));
    }
    /// <summary>
    /// The closure is built depth-first from the entry, and the visited set keyed by Uri ends
    /// import cycles and includes each document once. Imports are read from stored text, so imports
    /// that exist only in entryText do not change which documents are compiled.
    /// </summary>
    private SemanticResult AnalyzeDocument(DocumentState entry, string entryText)
    {
        var options = new CompilationOptions(
            caseInsensitive ? IdentifierCasePolicy.Insensitive : IdentifierCasePolicy.Sensitive);
        var closure = new List<DocumentState>();
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        void append(DocumentState candidate)
        {
            if (!visited.Add(candidate.Uri))
                return;
            closure.Add(candidate);
            foreach (var imported in ImportedDocuments(candidate))
                append(imported);
        }
        append(entry);
        // An edited in-memory entry is kept out of the semantic cache.
        var usesStoredText = string.Equals(entryText, entry.Text, StringComparison.Ordinal);
        // The cache key lists each closure Uri with its version, sorted, plus the case setting, so
        // a version change in any imported document or a switch of case policy misses the cache.
        var closureVersion = string.Join("\u001F", closure.OrderBy(item => item.Uri, StringComparer.OrdinalIgnoreCase)
            .Select(item => $"{item.Uri}\u001E{item.Version}")) + $"\u001D{caseInsensitive}";
        if (usesStoredText && semanticCache.TryGetValue(entry.Uri, out var cached) &&
            cached.Key == closureVersion)
            return cached.Result;
        // When the texts differ, only the entry is compiled from entryText; imported documents
        // always use their stored text, and the entry's Uri marks the entry point.
        var result = new ProjectCompilation(closure.Select(candidate => new SourceDocument(candidate.Uri,
            new SourceText(usesStoredText ? candidate.Text : candidate == entry ? entryText : candidate.Text,
                candidate.Version)))
            .ToArray(), entry.Uri, options).Analyze();
        if (usesStoredText)
            semanticCache[entry.Uri] = new(closureVersion, result);
        return result;
    }

    /// <summary>
    /// Parses the full text on each call; with no module declaration the name falls back to the
    /// file name without extension, from the local path of a file Uri or from the raw Uri string.
    /// </summary>
    private static string ModuleName(DocumentState document)
    {
        var module = new Parser(new Lexer(document.Text).Lex()).Parse().Root.ModuleDeclaration;
        if (module != null)
            return module.Name.Text;
        return Uri.TryCreate(document.Uri, UriKind.Absolute, out var uri) && uri.IsFile
            ? Path.GetFileNameWithoutExtension(uri.LocalPath) : Path.GetFileNameWithoutExtension(document.Uri);
    }

    /// <summary>
    /// Fixed word list that mixes statement keywords with built-in type names.
    /// </summary>
    private static readonly string[] Keywords =
    [
        "let", "var", "const", "readonly", "public", "private", "mutable", "function", "constructor",
        "using", "try", "catch", "finally", "throw", "return", "if", "else", "while", "for", "in",
        "ref", "out", "break", "continue", "switch", "case", "default", "typeof", "record", "struct",
        "class", "interface", "enum", "module", "import", "as", "export", "unit", "void",
        "int", "long", "float", "double", "f32", "f64", "decimal", "bool", "string",
        "Vector", "Matrix", "Tensor"
    ];
    /// <summary>
    /// The documentation shows the detail as an ss code block, then the lowercased kind and name,
    /// then the symbol's own documentation when it is not blank. Kind codes are 3 function, 9
    /// module, 7 type, 21 constant and 6 for anything else.
    /// </summary>
    private static CompletionCandidate Candidate(SymbolInfo symbol, int priority)
    {
        var documentation = $"```ss\n{symbol.Detail}\n```\n\n{symbol.Kind.ToLowerInvariant()} `{symbol.Name}`" +
            (string.IsNullOrWhiteSpace(symbol.Documentation) ? string.Empty : "\n\n" + symbol.Documentation);
        var kind = symbol.Kind == "Function" ? 3 : symbol.Kind == "Module" ? 9 :
            symbol.Kind == "Type" ? 7 : symbol.IsConstant ? 21 : 6;
        return new(symbol.Name, kind, symbol.Detail, documentation, priority);
    }

    /// <summary>
    /// Always uses kind code 5 and priority 0; the kind argument appears only in the documentation
    /// text, and the span and source are carried through.
    /// </summary>
    private static CompletionCandidate ResolvedMemberCandidate(string typeName, string name, string detail, string kind,
        SourceSpan span, string source)
    {
        return new CompletionCandidate(name, 5, detail,
            $"Compiler-resolved {kind} `{typeName}.{name}`.", 0, span, source);
    }

    /// <summary>
    /// Members with a declaring type or no parameters get null. Extensions unify the first
    /// parameter with the receiver, and every bound type parameter must meet its constraint;
    /// unbound ones pass. Otherwise the receiver and first parameter must share a user type and the
    /// name must start with that type's name and '_', so Box_get(b: Box&lt;T&gt;) with receiver
    /// Box&lt;int&gt; binds T to int; this path checks no constraints.
    /// </summary>
    internal static IReadOnlyDictionary<string, TypeSymbol>? InferTypeArguments(FunctionSymbol function, TypeSymbol receiverType)
    {
        if (function.DeclaringType != null || function.Parameters.Count == 0)
            return null;
        var declared = function.Parameters[0].ResolvedType;
        var inferred = new Dictionary<string, TypeSymbol>(StringComparer.Ordinal);
        if (function.IsExtension)
        {
            if (!UnifyType(declared, receiverType, inferred) ||
                !function.TypeParameters.All(item => !inferred.TryGetValue(item.Key, out var actual) ||
                    SatisfiesConstraint(actual, item.Value)))
                return null;
            return inferred;
        }
        var type = receiverType.UserType;
        if (type == null || declared.UserType != type ||
            !function.Name.StartsWith(type.Name + "_", StringComparison.Ordinal) ||
            !UnifyType(declared, receiverType, inferred))
            return null;
        return inferred;
    }

    /// <summary>
    /// A type parameter binds on first sight and later occurrences must equal that binding, so
    /// declared (T, T[]) unifies with (int, int[]) but not with (int, long[]). Bindings made before
    /// a failure stay in the dictionary.
    /// </summary>
    internal static bool UnifyType(TypeSymbol declared, TypeSymbol actual,
        IDictionary<string, TypeSymbol> inferred)
    {
        if (declared.Kind == SemanticType.TypeParameter)
        {
            var parameter = declared.ParameterName;
            if (inferred.TryGetValue(parameter, out var existing))
                return existing.Equals(actual);
            inferred[parameter] = actual;
            return true;
        }
        // When kind, user type or argument count differ, only exact equality can succeed.
        if (declared.Kind != actual.Kind || declared.UserType != actual.UserType ||
            declared.TypeArguments.Count != actual.TypeArguments.Count)
            return declared.Equals(actual);
        if (declared.Kind is SemanticType.Array or SemanticType.Stream or SemanticType.View or SemanticType.Task)
            return UnifyType(declared.ElementType, actual.ElementType, inferred);
        if (declared.Kind is SemanticType.Tuple or SemanticType.ValueTuple or SemanticType.Matrix)
        {
            if (declared.ElementTypes.Count != actual.ElementTypes.Count)
                return false;
            for (var index = 0; index < declared.ElementTypes.Count; index++)
                if (!UnifyType(declared.ElementTypes[index], actual.ElementTypes[index], inferred))
                    return false;
            // Matrices also unify their element type after their element types.
            return declared.Kind != SemanticType.Matrix || UnifyType(declared.ElementType, actual.ElementType, inferred);
        }
        // Any remaining kind unifies its type arguments pairwise; with no arguments it succeeds,
        // because kind and user type already matched.
        for (var index = 0; index < declared.TypeArguments.Count; index++)
            if (!UnifyType(declared.TypeArguments[index], actual.TypeArguments[index], inferred))
                return false;
        return true;
    }

    internal static bool SatisfiesConstraint(TypeSymbol type, string constraint)
    {
        // Any constraint other than the four listed is never satisfied.
        return constraint switch
        {
            "any" => true,
            "numeric" => type.Kind is SemanticType.SByte or SemanticType.Byte or SemanticType.Short or
                SemanticType.UShort or SemanticType.Int or SemanticType.UInt or SemanticType.Long or
                SemanticType.ULong or SemanticType.Half or SemanticType.Float or SemanticType.Double or
                SemanticType.Decimal or SemanticType.Float16 or SemanticType.Float32 or SemanticType.Float64 or
                SemanticType.BFloat16,
            "value" => type.Kind is SemanticType.Tuple or SemanticType.Vector || type.UserType?.Kind is
                UserTypeKind.Record or UserTypeKind.Struct or UserTypeKind.Union,
            "reference" => type.Kind == SemanticType.Delegate || type.UserType?.Kind is UserTypeKind.Class or UserTypeKind.Interface,
            _ => false
        };
    }

    internal static string SubstitutedTypeName(TypeSymbol type, IReadOnlyDictionary<string, TypeSymbol> typeSubstitutions)
    {
        // Bound type parameters print as their argument's ToString; unbound ones and any kind not
        // listed below print through ToString with no substitution inside.
        if (type.Kind == SemanticType.TypeParameter &&
            typeSubstitutions.TryGetValue(type.ParameterName, out var argument))
            return argument.ToString();
        return type.Kind switch
        {
            SemanticType.Array => SubstitutedTypeName(type.ElementType, typeSubstitutions) + "[]",
            SemanticType.View => "view<" + SubstitutedTypeName(type.ElementType, typeSubstitutions) + ">",
            SemanticType.Task => type.ElementType.Kind == SemanticType.Unit ? "Task" :
                "Task<" + SubstitutedTypeName(type.ElementType, typeSubstitutions) + ">",
            SemanticType.Tuple => "(" + string.Join(", ", type.ElementTypes.Select(item =>
                SubstitutedTypeName(item, typeSubstitutions))) + ")",
            SemanticType.UserType when type.TypeArguments.Count > 0 => type.UserType!.Name + "<" +
                string.Join(", ", type.TypeArguments.Select(item => SubstitutedTypeName(item, typeSubstitutions))) + ">",
            _ => type.ToString()
        };
    }

    /// <summary>
    /// Lazy pre-order walk: each node comes before its children, and children come in the listed
    /// order, such as target before arguments; unlisted expression kinds count as leaves.
    /// </summary>
    internal static IEnumerable<BoundExpression> DescendantExpressions(BoundExpression expression)
    {
        yield return expression;
        IEnumerable<BoundExpression> children = expression switch
        {
            BoundFunctionCall call => call.Arguments,
            BoundDelegateCall call => new[] { call.Target }.Concat(call.Arguments),
            BoundInterfaceCall call => new[] { call.Receiver }.Concat(call.Arguments),
            BoundObjectCreation call => call.Arguments,
            BoundCollectionCall call => call.Arguments,
            BoundMathCall call => call.Arguments,
            BoundConversion conversion => new[] { conversion.Expression },
            BoundUnary unary => new[] { unary.Operand },
            BoundBinary binary => new[] { binary.Left, binary.Right },
            BoundIndex index => new[] { index.Target, index.Index },
            BoundPropertyAccess property => new[] { property.Target },
            BoundFieldAccess field => new[] { field.Target },
            BoundPrintCall call => call.Arguments,
            BoundArray array => array.Elements,
            BoundRange range => new[] { range.Start, range.End },
            BoundConditionalAccess access => new[] { access.Target, access.Access },
            BoundSwitchExpression selection => new[] { selection.Expression }.Concat(selection.Arms.Select(arm => arm.Value)),
            _ => Array.Empty<BoundExpression>()
        };
        foreach (var child in children)
            foreach (var nested in DescendantExpressions(child))
                yield return nested;
    }
}
