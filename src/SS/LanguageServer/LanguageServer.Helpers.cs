/*
 * The helpers the other LanguageServer parts call: the symbol collection context, the static and
 * method member completions with their definition document, the code-action texts, and a parsed
 * view of each document (its Compilation) that finds interface members and the interfaces a type
 * declaration lists.
 */
using System.Text.Json.Nodes;
using SS.Compiler;

namespace SS.LanguageServer;

internal sealed partial class LanguageServer
{
    /// <summary>
    /// Filled field by field in Symbols before CollectSymbols runs over it.
    /// </summary>
    private struct SymbolCollectionContext
    {
        internal List<SymbolInfo> symbols;
        internal IReadOnlyList<DocumentationEntry> documentation;
    }

    internal sealed partial record DocumentState
    {
        /// <summary>
        /// Computed on each read, so it takes no part in the record's equality.
        /// </summary>
        internal DocumentIndex Compilation => new(this);
    }

    /// <summary>
    /// The declarations of one document, parsed from its stored text.
    /// </summary>
    internal sealed class DocumentIndex(DocumentState document)
    {
        internal IEnumerable<TypeDeclarationSyntax> Types =>
            new Parser(new Lexer(document.Text).Lex()).Parse().Root.Statements.OfType<TypeDeclarationSyntax>();

        /// <summary>
        /// The members named exactly like the part after the dot of the interfaces named exactly
        /// like the part before it, e.g. "IShape.Area".
        /// </summary>
        internal IEnumerable<(DocumentState Document, InterfaceMemberSyntax Member)> GetMethodsExact(string qualifiedName)
        {
            int dot = qualifiedName.IndexOf('.');
            if (dot < 0) return [];
            return Types.Where(type => type.Name.Text == qualifiedName[..dot])
                .SelectMany(type => type.InterfaceMembers.Where(member => member.Name.Text == qualifiedName[(dot + 1)..]))
                .Select(member => (document, member));
        }
    }

    /// <summary>
    /// A type's static members: public static fields, properties and methods, and enum members.
    /// </summary>
    private static IReadOnlyList<CompletionCandidate> StaticMembers(UserTypeSymbol type)
    {
        var candidates = new List<CompletionCandidate>();
        foreach (var field in type.AllFields.Where(item => item.IsStatic && item.Access == AccessModifier.Public))
            candidates.Add(ResolvedMemberCandidate(type.Name, field.Name, $"{(field.IsMutable ? "mutable " : "")}{field.Type} {field.Name}", "static field", field.DeclarationSpan, SemanticId(field)));
        foreach (var property in type.AllProperties.Where(item => item.IsStatic && item.GetterAccess == AccessModifier.Public))
            candidates.Add(ResolvedMemberCandidate(type.Name, property.Name, $"{property.Type} {property.Name}", "static property", property.DeclarationSpan, SemanticId(property)));
        foreach (var method in type.AllMethods.Where(item => item.IsStatic && !item.IsConstructor && item.Access == AccessModifier.Public))
            candidates.Add(ExtensionCompletion(method, type.Name, new Dictionary<string, TypeSymbol>(), false, null));
        foreach (var member in type.EnumMembers)
            candidates.Add(new CompletionCandidate(member, 20, $"{type.Name}.{member}", $"Compiler-resolved enum member `{type.Name}.{member}`.", 0, type.DeclarationSpan, SemanticId(type)));
        return Distinct(DistinctMembers(candidates));
    }

    /// <summary>
    /// A method or extension method labelled with its name as written at a call site. The receiver
    /// parameter is not printed; asExtension adds the receiver it extends to the detail.
    /// </summary>
    private static CompletionCandidate ExtensionCompletion(FunctionSymbol function, string receiverName, IReadOnlyDictionary<string, TypeSymbol> typeArguments, bool asExtension, string? source = null)
    {
        string label = FunctionSourceName(function);
        bool hasReceiver = function.Parameters.Count > 0 && (function.DeclaringType is null
            ? function.ExtensionMemberKind is not (ExtensionMemberKind.None or ExtensionMemberKind.StaticMethod or ExtensionMemberKind.StaticProperty)
            : !function.IsStatic);
        string parameters = string.Join(", ", function.Parameters.Skip(hasReceiver ? 1 : 0).Select(item => $"{SubstitutedTypeName(item.ResolvedType, typeArguments)} {item.Name}"));
        string detail = $"{label}({parameters}) -> {SubstitutedTypeName(function.ReturnType, typeArguments)}" + (asExtension ? $" (extension on {receiverName})" : string.Empty);
        return new CompletionCandidate(label, 2, detail, $"Compiler-resolved {(asExtension ? "extension method" : "method")} `{receiverName}.{label}`.", 0, function.DeclarationSpan, source ?? SemanticId(function));
    }

    /// <summary>
    /// The document that declares a symbol, which go-to-definition opens.
    /// </summary>
    private static string? SemanticId(FunctionSymbol symbol) => symbol.DeclarationSpan.Start.SourceName;
    private static string? SemanticId(MemberSymbol symbol) => symbol.DeclarationSpan.Start.SourceName;
    private static string? SemanticId(UserTypeSymbol symbol) => symbol.DeclarationSpan.Start.SourceName;
    private static string? SemanticId(InterfaceMemberSymbol symbol) => symbol.DeclarationSpan.Start.SourceName;

    private static IReadOnlyList<CompletionCandidate> Distinct(IReadOnlyList<CompletionCandidate> members) => members.Distinct().ToArray();

    private static string TypeName(TypeSymbol type) => type.ToString();

    private static string ParameterText(ParameterSyntax parameter) => SourceType(parameter.Type) + " " + parameter.Identifier.Text;

    /// <summary>
    /// One interface member line for a method, without its receiver.
    /// </summary>
    private static string ExtractInterfaceMember(MethodDeclarationSyntax method) =>
        $"    {(method.Function.ReturnType is null ? "void" : SourceType(method.Function.ReturnType))} {method.Name.Text}({string.Join(", ", method.Function.Parameters.Skip(1).Select(ParameterText))})";

    private static JsonObject CreatePropertyAction(string title, string uri, SourceSpan span, string newText) => new()
    {
        ["title"] = title,
        ["kind"] = "refactor.rewrite",
        ["edit"] = new JsonObject { ["changes"] = new JsonObject { [uri] = new JsonArray(new JsonObject { ["range"] = Range(span), ["newText"] = newText }) } }
    };
}

/// <summary>
/// An interface a type declaration implements, and the base-list entry through which it does.
/// </summary>
internal sealed record InterfaceTypeInfo(string QualifiedName);
internal sealed record InterfaceReference(InterfaceTypeInfo TypeInfo, TypeSyntax Syntax);

internal static class TypeDeclarationInterfaces
{
    /// <summary>
    /// Every interface the base list names, then, through the same entry, the interfaces those
    /// declare in turn (declarations are looked up in the given documents). A base entry declared as
    /// a class or struct is not itself an interface but passes on its own. Names are compared
    /// without their module, so "Shapes.IShape" is the interface IShape.
    /// </summary>
    internal static IEnumerable<InterfaceReference> GetAllInterfaces(this TypeDeclarationSyntax type, IEnumerable<LanguageServer.DocumentIndex> compilations, HashSet<string>? visited)
    {
        visited ??= new HashSet<string>(StringComparer.Ordinal) { type.Name.Text };
        var declarations = compilations.SelectMany(item => item.Types).ToArray();
        return type.BaseTypes.SelectMany(entry => Through(Simple(entry.NameToken.Text), entry));

        IEnumerable<InterfaceReference> Through(string name, TypeSyntax entry)
        {
            if (!visited.Add(name)) yield break;
            var declaration = declarations.FirstOrDefault(item => item.Name.Text == name);
            if (declaration is null || declaration.KindKeyword.Kind == TokenKind.InterfaceKeyword)
                yield return new InterfaceReference(new InterfaceTypeInfo(name), entry);
            foreach (var parent in declaration?.BaseTypes ?? [])
                foreach (var inherited in Through(Simple(parent.NameToken.Text), entry))
                    yield return inherited;
        }

        static string Simple(string name) => name[(name.LastIndexOf('.') + 1)..];
    }
}
