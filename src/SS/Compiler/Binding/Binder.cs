/*
 * The binder: turns the syntax trees of one or more modules into the bound tree. Declarations are
 * collected first for every module (types, their members, function signatures), so modules,
 * functions and types may refer to each other in any order; then each module's statements are
 * bound in order, and the bodies of its top-level functions and methods at the module's end (or
 * earlier, when a call needs an inferred return type). This file holds the state, scopes, name
 * lookup, diagnostics and the declaration passes; statements, expressions, calls and types live in
 * the other Binder.*.cs files.
 */
namespace SS.Compiler;

/// <summary>
/// A parsed document: its module name, declarations and imports.
/// </summary>
internal sealed class ModuleInfo(string name, CompilationUnitSyntax root, StringComparer comparer)
{
    public string Name { get; } = name;
    public CompilationUnitSyntax Root { get; } = root;
    /// <summary>
    /// The module's top-level scope; it has no parent. Method and accessor bodies hang their own
    /// scopes off it, and FindVariable reports any variable found here as global.
    /// </summary>
    public Scope Globals { get; } = new(null, comparer);
    /// <summary>
    /// Declared types by name, keyed with the binder's comparer, so a duplicate type name is
    /// detected according to the identifier case policy.
    /// </summary>
    public Dictionary<string, UserTypeSymbol> Types { get; } = new(comparer);
    /// <summary>
    /// Each import's binding name and the imported module. FindModule matches qualified names such
    /// as `m.Type` against the binding name.
    /// </summary>
    public List<(string Binding, ModuleInfo Module)> Imports { get; } = [];
    /// <summary>
    /// Extension accessors, extension methods and static extensions (`function Type.name`).
    /// </summary>
    public List<FunctionSymbol> Extensions { get; } = [];
    /// <summary>
    /// Holds the UserTypeSymbol, FunctionSymbol and VariableSymbol objects marked for export,
    /// compared by reference. ExportsOf filters them by kind and name.
    /// </summary>
    public HashSet<object> Exports { get; } = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Functions whose bodies EnsureBound binds at the end of BindModule. DeclareFunctions adds the
    /// top-level functions, and BindTypeDeclaration adds methods and accessors while the module's
    /// statements are being bound.
    /// </summary>
    public List<FunctionInfo> Pending { get; } = [];
}

/// <summary>
/// Variables and local functions declared in one block (or a module's top level).
/// </summary>
internal sealed class Scope(Scope? parent, StringComparer comparer)
{
    public Scope? Parent { get; } = parent;
    public Dictionary<string, VariableSymbol> Variables { get; } = new(comparer);
    /// <summary>
    /// Functions are grouped per name so that overloads by parameter count sit in one list;
    /// FindFunction picks among them by argument count.
    /// </summary>
    public Dictionary<string, List<FunctionSymbol>> Functions { get; } = new(comparer);
}

/// <summary>
/// What the binder needs to bind one function body (functions, methods, accessors).
/// </summary>
internal sealed class FunctionInfo(FunctionSymbol symbol, ModuleInfo module, Scope parent, BlockStatementSyntax? body, SourceSpan span)
{
    public FunctionSymbol Symbol { get; } = symbol;
    public ModuleInfo Module { get; } = module;
    /// <summary>
    /// The scope that the body's own scope is created under. For methods and accessors this is the
    /// module's Globals; for other functions it is the target scope that DeclareFunction was given.
    /// </summary>
    public Scope Parent { get; } = parent;
    public BlockStatementSyntax? Body { get; } = body;
    public SourceSpan Span { get; } = span;
    /// <summary>
    /// The type parameters in force inside the body, including the enclosing type's. BindBody
    /// installs this dictionary as the binder's current typeParameters.
    /// </summary>
    public Dictionary<string, TypeSymbol> TypeParameters { get; init; } = [];
    /// <summary>
    /// True when the declaration has neither a return type nor `external`. The symbol's ReturnType
    /// then starts as Error, and BindBody sets it to Unit if no return was seen.
    /// </summary>
    public bool InferReturn { get; init; }
    /// <summary>
    /// Cleared at the start of each BindBody pass of an inferred function. If it is still false at
    /// the end, the return type becomes Unit.
    /// </summary>
    public bool ReturnSeen { get; set; }
    /// <summary>
    /// Set by ReturnTypeOf when a call to this function is bound while its own body is mid-binding
    /// and before any return has been seen. EnsureBound then binds the body a second time.
    /// </summary>
    public bool NeedsRebind { get; set; }
    /// <summary>
    /// 0 unbound, 1 binding, 2 bound.
    /// </summary>
    public int State { get; set; }
    /// <summary>
    /// The body produced by BindBody. Positional constructors are given theirs directly, already in
    /// State 2.
    /// </summary>
    public BoundBlock? Bound { get; set; }
}

/// <summary>
/// Stands for a function declaration until its body is bound at the end of the module.
/// </summary>
internal sealed record PendingFunction(FunctionInfo Info) : BoundStatement(Info.Span);

internal sealed partial class Binder
{
    private readonly StringComparer comparer;
    /// <summary>
    /// Besides choosing the comparer, this enables the case-insensitive fallback scans in
    /// FindBuiltin and FindConstant, which run after the exact-name tables miss.
    /// </summary>
    private readonly bool insensitive;
    /// <summary>
    /// The caller's list, appended to by Error. EnsureBound also removes entries from it by index
    /// before it rebinds a function.
    /// </summary>
    private readonly List<Diagnostic> diagnostics;
    /// <summary>
    /// Every FunctionInfo the binder creates, keyed by its symbol's reference, so that ReturnTypeOf
    /// can reach the body of a callee from just its symbol.
    /// </summary>
    private readonly Dictionary<FunctionSymbol, FunctionInfo> infos = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// For each type, one global VariableSymbol named "Type.member" per static field, event or
    /// property. DeclareTypes creates an empty entry for every type, so later indexing by type
    /// never misses.
    /// </summary>
    private readonly Dictionary<UserTypeSymbol, Dictionary<string, VariableSymbol>> staticFields = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Instance properties with a written getter or setter body, mapped to the accessor functions.
    /// A side is null when that accessor has no body.
    /// </summary>
    private readonly Dictionary<PropertySymbol, (FunctionSymbol? Get, FunctionSymbol? Set)> accessors = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// The syntax each type symbol came from. BindTopLevel compares against it by reference, so a
    /// duplicate declaration of the same name is skipped.
    /// </summary>
    private readonly Dictionary<UserTypeSymbol, TypeDeclarationSyntax> typeDeclarations = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// The function declared by a syntax node: a function or method declaration, or an accessor's
    /// body.
    /// </summary>
    private readonly Dictionary<object, FunctionInfo> syntaxInfos = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// FindUnit consults this map before Units.TryGet, so an entry here takes precedence over the
    /// shared unit table.
    /// </summary>
    private readonly Dictionary<string, UnitSymbol> units = new(StringComparer.Ordinal);
    /// <summary>
    /// Constructors made for types that declare none: `new Point(1, 2)` sets the instance fields in
    /// order.
    /// </summary>
    private readonly Dictionary<UserTypeSymbol, FunctionInfo> positional = new(ReferenceEqualityComparer.Instance);
    private int temporaries;
    /// <summary>
    /// Optional variables known to hold a value in the branch being bound (`if x != null`), with
    /// their payload type.
    /// </summary>
    private readonly Dictionary<VariableSymbol, TypeSymbol> narrowed = new(ReferenceEqualityComparer.Instance);

    // The context of the code being bound; saved and restored around lazily bound function bodies.
    private ModuleInfo module = null!;
    private Scope scope = null!;
    private FunctionInfo? function;
    private UserTypeSymbol? currentType;
    private VariableSymbol? thisVariable;
    /// <summary>
    /// Both are reset to 0 by BindBody and BindModule, so code in a function body never counts the
    /// loops of the code whose call triggered the binding.
    /// </summary>
    private int loopDepth, breakDepth;
    /// <summary>
    /// Type parameter names in scope, mapped to their TypeSymbol. Declarations replace this
    /// dictionary with a new one and put the old one back afterwards, so a saved outer dictionary
    /// is never modified.
    /// </summary>
    private Dictionary<string, TypeSymbol> typeParameters;

    public Binder(IdentifierCasePolicy policy, List<Diagnostic> diagnostics)
    {
        // The policy decides the comparer, and every name dictionary and scope the binder creates
        // uses that comparer.
        insensitive = policy == IdentifierCasePolicy.Insensitive;
        comparer = insensitive ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
        this.diagnostics = diagnostics;
        typeParameters = new(comparer);
    }

    public StringComparer Comparer => comparer;

    /// <summary>
    /// Binds the modules (already in dependency order: imported ones first) into one statement
    /// list.
    /// </summary>
    public List<BoundStatement> Bind(IReadOnlyList<ModuleInfo> modules)
    {
        // Each pass runs over every module before the next starts. All types exist before any
        // member type is bound, members exist before function signatures, and CheckTypes sees
        // complete base types and interfaces across modules.
        foreach (var item in modules) InModule(item, () => DeclareTypes(item));
        foreach (var item in modules) InModule(item, () => DeclareTypeMembers(item));
        foreach (var item in modules) InModule(item, () => DeclareFunctions(item));
        foreach (var item in modules) InModule(item, () => CheckTypes(item));
        var statements = new List<BoundStatement>();
        // Statements are bound module by module in the given order, and the results are
        // concatenated into one list.
        foreach (var item in modules) statements.AddRange(BindModule(item));
        return statements;
    }

    /// <summary>
    /// Only module and scope are switched; the other context fields keep their current values.
    /// </summary>
    private void InModule(ModuleInfo item, Action action)
    {
        module = item;
        scope = item.Globals;
        action();
    }

    private void Error(string code, string message, SourceSpan span) => diagnostics.Add(new Diagnostic(code, DiagnosticSeverity.Error, message, span));

    /// <summary>
    /// " Did you mean 'x'?" for the closest candidate within a small edit distance, else "".
    /// </summary>
    private static string Hint(string name, IEnumerable<string> candidates)
    {
        // The allowed edit distance grows with the name's length: 0 up to 2 characters, 1 up to 4,
        // 2 up to 7, and 3 beyond. A limit of 0 still allows a case-only match: "ab" against "AB"
        // has distance 0 after lowercasing.
        int limit = name.Length <= 2 ? 0 : name.Length <= 4 ? 1 : name.Length <= 7 ? 2 : 3, best = int.MaxValue;
        string? found = null;
        var lower = name.ToLowerInvariant();
        foreach (var candidate in candidates)
        {
            // Skipped: empty names, names starting with '<', the name itself, and candidates whose
            // length differs by more than the limit, since their distance would have to exceed it
            // anyway.
            if (candidate.Length == 0 || candidate[0] == '<' || candidate == name || Math.Abs(candidate.Length - name.Length) > limit) continue;
            // Both sides are lowercased so that a difference in case costs nothing. For example,
            // "lenght" against "Length" has distance 2, within the limit of 2 for six letters.
            int distance = Distance(lower, candidate.ToLowerInvariant());
            // The strict comparison keeps the first candidate among equally close ones, in the
            // order the candidates are given (VisibleNames yields the innermost scope first).
            if (distance <= limit && distance < best) (best, found) = (distance, candidate);
        }
        return found is null ? "" : $" Did you mean '{found}'?";
    }

    /// <summary>
    /// Levenshtein distance kept in a single row of length b.Length+1. Row j holds the distance
    /// between the first i characters of a and the first j of b. For example, "cat" against "cut"
    /// gives 1.
    /// </summary>
    private static int Distance(string a, string b)
    {
        var row = Enumerable.Range(0, b.Length + 1).ToArray();
        for (int i = 1; i <= a.Length; i++)
        {
            // previous carries the diagonal cell, the old row[j-1], from the previous row before
            // it is overwritten.
            int previous = row[0];
            row[0] = i;
            for (int j = 1; j <= b.Length; j++)
            {
                int current = row[j];
                // The three options are deletion (the cell above + 1), insertion (the cell to the
                // left + 1) and substitution (the diagonal, + 1 only when the characters differ).
                row[j] = Math.Min(Math.Min(row[j] + 1, row[j - 1] + 1), previous + (a[i - 1] == b[j - 1] ? 0 : 1));
                previous = current;
            }
        }
        return row[b.Length];
    }

    /// <summary>
    /// Every name visible from the current code: for "Did you mean" hints.
    /// </summary>
    private IEnumerable<string> VisibleNames(bool functionsOnly = false)
    {
        // Scopes are walked from the innermost outwards, so nearer names come first and win ties
        // in Hint.
        for (var item = scope; item is not null; item = item.Parent)
        {
            if (!functionsOnly) foreach (var name in item.Variables.Keys) yield return name;
            foreach (var name in item.Functions.Keys) yield return name;
        }
        if (currentType is not null)
            foreach (var name in MemberNames(TypeSymbol.User(currentType))) yield return name;
        // Exported functions and variables of imports are always listed; other exported symbols,
        // such as types, are listed only when functionsOnly is false.
        foreach (var (_, imported) in module.Imports)
            foreach (var symbol in imported.Exports)
                if (symbol is FunctionSymbol or VariableSymbol || !functionsOnly) yield return SymbolName(symbol);
        if (!functionsOnly)
        {
            foreach (var name in module.Types.Keys) yield return name;
            // Among the standard constants, only those of the Math namespace are offered.
            foreach (var constant in StandardConstants.All) if (constant.Namespace == "Math") yield return constant.Name;
        }
        foreach (var api in Builtins) yield return api.Name;
    }

    /// <summary>
    /// Any other kind of symbol gets "", which never equals a non-empty name in ExportsOf.
    /// </summary>
    private static string SymbolName(object symbol) => symbol switch
    {
        FunctionSymbol item => item.Name,
        VariableSymbol item => item.Name,
        UserTypeSymbol item => item.Name,
        _ => "",
    };

    /// <summary>
    /// The built-in functions callable unqualified.
    /// </summary>
    private static IEnumerable<StandardApi> Builtins => StandardLibrary.PreludeFunctions.Concat(StandardLibrary.MathFunctions);

    /// <summary>
    /// Snapshot of the whole binding context. It works because entering a context replaces scope
    /// and typeParameters with new objects instead of mutating the saved ones.
    /// </summary>
    private (ModuleInfo, Scope, FunctionInfo?, UserTypeSymbol?, VariableSymbol?, int, int, Dictionary<string, TypeSymbol>) Save() =>
        (module, scope, function, currentType, thisVariable, loopDepth, breakDepth, typeParameters);

    private void Restore((ModuleInfo, Scope, FunctionInfo?, UserTypeSymbol?, VariableSymbol?, int, int, Dictionary<string, TypeSymbol>) state) =>
        (module, scope, function, currentType, thisVariable, loopDepth, breakDepth, typeParameters) = state;

    private void Declare(VariableSymbol variable)
    {
        // Empty names, left by missing identifiers, and the discard "_" are never entered, so
        // several "_" declarations can coexist.
        if (variable.Name.Length == 0 || variable.Name == "_") return;
        // Only the current scope is checked: shadowing a variable of an outer scope is allowed,
        // while a repeat in the same scope is reported and keeps the first declaration.
        if (scope.Variables.ContainsKey(variable.Name))
            Error("SS3007", $"'{variable.Name}' is already declared in this scope.", variable.DeclarationSpan);
        else scope.Variables[variable.Name] = variable;
    }

    /// <summary>
    /// The innermost variable with this name, and whether it is a module-level one.
    /// </summary>
    private (VariableSymbol? Variable, bool Global) FindVariable(string name)
    {
        // Walks outwards through the scopes. When the walk reaches the module's Globals, a static
        // member of the current type or its bases wins over a global of the same name and is
        // reported as not global.
        for (var item = scope; item is not null; item = item.Parent)
        {
            if (item == module.Globals && StaticField(currentType, name) is { } field) return (field, false);
            if (item.Variables.TryGetValue(name, out var variable)) return (variable, item == module.Globals);
        }
        // Falls back to the first matching export of the imports, in import order. If nothing is
        // found the result is (null, true).
        return (Exported<VariableSymbol>(name).FirstOrDefault(), true);
    }

    /// <summary>
    /// The global variable holding a static field of the type or one of its base types.
    /// </summary>
    private VariableSymbol? StaticField(UserTypeSymbol? type, string name)
    {
        // Walks the base chain of the type, so inherited static members are found; the walk stops
        // after 50 levels.
        for (int depth = 0; type is not null && depth < 50; type = type.BaseType, depth++)
            if (staticFields.TryGetValue(type, out var fields) && fields.TryGetValue(name, out var field)) return field;
        return null;
    }

    /// <summary>
    /// Ordinary (callable by name) functions visible here: nested scopes, the module, then imports.
    /// </summary>
    private FunctionSymbol? FindFunction(string name, int argumentCount)
    {
        // The first scope, from the innermost, that has any function of this name decides. Within
        // it the first overload with the matching parameter count is chosen, else the first
        // declared one.
        for (var item = scope; item is not null; item = item.Parent)
            if (item.Functions.TryGetValue(name, out var list) && list.Count > 0)
                return list.FirstOrDefault(f => f.Parameters.Count == argumentCount) ?? list[0];
        // Only plain functions and extension methods are callable by name from imports; accessors
        // and static extensions are excluded here.
        var imported = Exported<FunctionSymbol>(name).Where(f => f.ExtensionMemberKind is ExtensionMemberKind.None or ExtensionMemberKind.ExtensionMethod).ToList();
        return imported.FirstOrDefault(f => f.Parameters.Count == argumentCount) ?? imported.FirstOrDefault();
    }

    /// <summary>
    /// Exported symbols of the imported modules with this name.
    /// </summary>
    private IEnumerable<T> Exported<T>(string name) where T : class => module.Imports.SelectMany(item => ExportsOf<T>(item.Module, name));

    /// <summary>
    /// Exported symbols of one module with this name.
    /// </summary>
    private IEnumerable<T> ExportsOf<T>(ModuleInfo owner, string name) where T : class =>
        owner.Exports.OfType<T>().Where(symbol => comparer.Equals(SymbolName(symbol), name));

    /// <summary>
    /// The first import whose binding name matches, by the binder's comparer.
    /// </summary>
    private ModuleInfo? FindModule(string name) =>
        module.Imports.Where(item => comparer.Equals(item.Binding, name)).Select(item => item.Module).FirstOrDefault();

    private UserTypeSymbol? FindUserType(string name)
    {
        // Order: the module's own types; then "Binding.Type", qualified through an import; then
        // unqualified exports of the imports, in import order.
        if (module.Types.TryGetValue(name, out var type)) return type;
        int dot = name.IndexOf('.');
        if (dot > 0 && FindModule(name[..dot]) is { } qualified)
            return ExportsOf<UserTypeSymbol>(qualified, name[(dot + 1)..]).FirstOrDefault();
        return Exported<UserTypeSymbol>(name).FirstOrDefault();
    }

    /// <summary>
    /// Extension functions visible here (this module's and the imported modules' exported ones).
    /// </summary>
    private IEnumerable<FunctionSymbol> Extensions() =>
        module.Extensions.Concat(module.Imports.SelectMany(item => item.Module.Extensions.Where(item.Module.Exports.Contains)));

    /// <summary>
    /// The standard namespace with this name as it is declared ("Math" for `math` when identifiers
    /// are case-insensitive).
    /// </summary>
    private string? FindNamespace(string name) => StandardLibrary.Namespaces.FirstOrDefault(item => comparer.Equals(item, name));

    private StandardApi? FindBuiltin(string name)
    {
        // Exact lookups first. The case-insensitive scan over prelude and Math functions runs only
        // under the insensitive policy, so a differently cased name otherwise finds nothing.
        if (StandardLibrary.TryGetPreludeFunction(name, out var api) || StandardLibrary.TryGetMathFunction(name, out api)) return api;
        return insensitive ? Builtins.FirstOrDefault(item => comparer.Equals(item.Name, name)) : null;
    }

    private StandardConstant? FindConstant(string name)
    {
        if (StandardConstants.TryGetPrelude(name, out var constant)) return constant;
        return insensitive ? StandardConstants.All.FirstOrDefault(item => item.Namespace == "Math" && comparer.Equals(item.Name, name)) : null;
    }

    /// <summary>
    /// The binder's own units map first, then the shared Units table.
    /// </summary>
    private UnitSymbol? FindUnit(string name) => units.TryGetValue(name, out var unit) || Units.TryGet(name, out unit) ? unit : null;

    private void DeclareTypes(ModuleInfo item)
    {
        // Only top-level type declarations are collected, into this module's Types.
        foreach (var syntax in item.Root.Statements.OfType<TypeDeclarationSyntax>())
        {
            var kind = syntax.KindKeyword.Kind switch
            {
                TokenKind.StructKeyword => UserTypeKind.Struct,
                TokenKind.RecordKeyword => UserTypeKind.Record,
                TokenKind.InterfaceKeyword => UserTypeKind.Interface,
                TokenKind.EnumKeyword => UserTypeKind.Enum,
                _ => UserTypeKind.Class,
            };
            var name = syntax.Name.Text;
            // A declaration without a name, left by a parse error, declares nothing.
            if (name.Length == 0) continue;
            var type = new UserTypeSymbol(name, kind, syntax.Name.Span) { IsExported = syntax.ExportKeyword is not null };
            // Constraints are checked before the duplicate test, so constraint errors are reported
            // even for a duplicate declaration.
            type.TypeParameters = TypeParameterConstraints(syntax.TypeParameters);
            // A duplicate keeps the first declaration; the second gets no symbol, no staticFields
            // entry and no typeDeclarations entry.
            if (item.Types.ContainsKey(name)) { Error("SS3007", $"Type '{name}' is already declared.", syntax.Name.Span); continue; }
            item.Types[name] = type;
            typeDeclarations[type] = syntax;
            staticFields[type] = new(comparer);
            if (type.IsExported) item.Exports.Add(type);
        }
    }

    private Dictionary<string, string> TypeParameterConstraints(IReadOnlyList<TypeParameterSyntax> parameters)
    {
        var result = new Dictionary<string, string>(comparer);
        foreach (var parameter in parameters)
        {
            // A missing constraint means "any". The comparison with the four allowed words uses
            // exact case, whatever the identifier policy.
            var constraint = parameter.Constraint?.Text ?? "any";
            if (constraint is not ("any" or "numeric" or "value" or "reference"))
            {
                // Constraint cannot be null here, because a missing constraint became "any" above.
                Error("SS3013", $"Unknown constraint '{constraint}'; use any, numeric, value or reference.", parameter.Constraint!.Span);
                constraint = "any";
            }
            // Parameters with empty names are skipped; a repeated name overwrites the earlier
            // constraint.
            if (parameter.Identifier.Text.Length > 0) result[parameter.Identifier.Text] = constraint;
        }
        return result;
    }

    private static Dictionary<string, TypeSymbol> TypeParameterTypes(IReadOnlyDictionary<string, string> parameters, Dictionary<string, TypeSymbol> outer, StringComparer comparer)
    {
        // Copies the outer map so that inner names shadow outer ones without changing the outer
        // dictionary. For example, type <T> plus method <U> gives {T, U}.
        var result = new Dictionary<string, TypeSymbol>(outer, comparer);
        foreach (var name in parameters.Keys) result[name] = TypeSymbol.TypeParameter(name);
        return result;
    }

    /// <summary>
    /// The type as seen from inside its own declaration, applied to its own parameters:
    /// `Box&lt;T&gt;` gives User(Box, [T]).
    /// </summary>
    private static TypeSymbol SelfType(UserTypeSymbol type) =>
        TypeSymbol.User(type, type.TypeParameters.Keys.Select(TypeSymbol.TypeParameter).ToArray());

    private static bool Has(IReadOnlyList<ModifierSyntax> modifiers, SyntaxKind kind) => modifiers.Any(item => item.Kind == kind);

    /// <summary>
    /// Sets currentType and the type's parameters so that BindType can resolve member types and the
    /// type's own generic names; both are reset at the end.
    /// </summary>
    private void DeclareTypeMembers(ModuleInfo item)
    {
        foreach (var type in item.Types.Values)
        {
            var syntax = typeDeclarations[type];
            currentType = type;
            // Starts from an empty outer map, so only the type's own parameters are in scope.
            typeParameters = TypeParameterTypes(type.TypeParameters, new(comparer), comparer);
            DeclareBaseTypes(type, syntax);
            // Enums keep only their non-empty member names; their fields and methods are not
            // declared.
            if (type.Kind == UserTypeKind.Enum) { type.EnumMembers = syntax.EnumMembers.Select(token => token.Text).Where(text => text.Length > 0).ToArray(); continue; }
            var self = SelfType(type);
            var names = new HashSet<string>(comparer);
            // Interface members, fields, properties, events, indexers and non-constructor methods
            // share one name set per type, so a second method with the same name is also reported.
            void Unique(SyntaxToken name)
            {
                if (name.Text.Length > 0 && !names.Add(name.Text)) Error("SS3007", $"Type '{type.Name}' already has a member named '{name.Text}'.", name.Span);
            }
            type.Members = syntax.InterfaceMembers.Select(member =>
            {
                Unique(member.Name);
                // Interface members record only parameter types and a return type; no FunctionInfo
                // is made for them.
                return new InterfaceMemberSymbol(member.Name.Text, member.Parameters.Select(p => BindType(p.Type)).ToArray(), BindType(member.ReturnType), type, member.Name.Span);
            }).ToArray();
            foreach (var member in syntax.Fields) { Unique(member.Name); DeclareMember(type, self, member, item); }
            foreach (var method in syntax.Methods)
            {
                // Constructors are exempt from the name check.
                if (!method.IsConstructor) Unique(method.Name);
                DeclareMethod(type, self, method, item);
            }
        }
        currentType = null;
        typeParameters = new(comparer);
    }

    private void DeclareBaseTypes(UserTypeSymbol type, TypeDeclarationSyntax syntax)
    {
        // The first class base of a class becomes BaseType; interface bases are collected; any
        // other combination is reported.
        var interfaces = new List<TypeSymbol>();
        foreach (var baseSyntax in syntax.BaseTypes)
        {
            var baseType = BindType(baseSyntax);
            // A base that binds to no user type is skipped, and a second error is not reported
            // when it already bound to the Error type.
            if (baseType.UserType is not { } user) { if (baseType.Kind != SemanticType.Error) Error("SS3005", $"'{baseType}' cannot be a base type.", baseSyntax.Span); continue; }
            // If the base is already assignable to this type, deriving from it would close a loop,
            // so it is rejected.
            if (user.IsAssignableTo(type)) Error("SS3005", $"Type '{type.Name}' cannot derive from '{user.Name}': that would make a cycle.", baseSyntax.Span);
            else if (user.Kind == UserTypeKind.Interface) interfaces.Add(baseType);
            else if (type.Kind == UserTypeKind.Class && user.Kind == UserTypeKind.Class && type.BaseType is null) type.BaseType = user;
            else Error("SS3005", $"Type '{type.Name}' cannot derive from '{user.Name}': only a class may have one base class, and other base types must be interfaces.", baseSyntax.Span);
        }
        // Replaced as a whole, including when no interface is valid.
        type.Interfaces = interfaces;
    }

    private void DeclareMember(UserTypeSymbol type, TypeSymbol self, MemberDeclarationSyntax member, ModuleInfo item)
    {
        var memberType = BindType(member.Type);
        bool isStatic = Has(member.Modifiers, SyntaxKind.StaticKeyword);
        // This access applies to fields: a field is public only when marked `public`. Properties
        // and events below default to public unless marked `private`.
        var access = Has(member.Modifiers, SyntaxKind.PublicKeyword) ? AccessModifier.Public : AccessModifier.Private;
        var name = member.Name.Text;
        switch (member.Kind)
        {
            case SyntaxKind.FieldDeclaration:
                bool readOnly = Has(member.Modifiers, SyntaxKind.ReadonlyKeyword);
                type.Fields.Add(new FieldSymbol(name, memberType, type, member.Name.Span) { IsStatic = isStatic, IsReadOnly = readOnly, IsMutable = !readOnly, Access = access });
                // A static field also becomes a global variable named "Type.field", read-only when
                // the field is readonly.
                if (isStatic) staticFields[type][name] = new VariableSymbol(type.Name + "." + name, memberType, member.Name.Span, readOnly);
                break;
            case SyntaxKind.EventDeclaration:
                type.Events.Add(new EventSymbol(name, memberType, type, member.Name.Span) { IsStatic = isStatic, Access = Has(member.Modifiers, SyntaxKind.PrivateKeyword) ? AccessModifier.Private : AccessModifier.Public });
                // A static event gets a mutable global variable of the same "Type.event" form.
                if (isStatic) staticFields[type][name] = new VariableSymbol(type.Name + "." + name, memberType, member.Name.Span);
                break;
            case SyntaxKind.PropertyDeclaration:
            {
                var getterAccess = Has(member.Modifiers, SyntaxKind.PrivateKeyword) ? AccessModifier.Private : AccessModifier.Public;
                // null when there is no setter; private when the setter is marked private;
                // otherwise the same as the getter's access.
                AccessModifier? setterAccess = member.Setter is null ? null : Has(member.Setter.Modifiers, SyntaxKind.PrivateKeyword) ? AccessModifier.Private : getterAccess;
                var property = new PropertySymbol(name, memberType, type, member.Name.Span) { IsStatic = isStatic, GetterAccess = getterAccess, SetterAccess = setterAccess };
                type.Properties.Add(property);
                // A static property becomes a global that is read-only when there is no setter.
                // Its accessor bodies, if any, get no functions here; only instance properties do,
                // in the branch below.
                if (isStatic) staticFields[type][name] = new VariableSymbol(type.Name + "." + name, memberType, member.Name.Span, setterAccess is null);
                else if (member.Getter?.Body is not null || member.Setter?.Body is not null)
                {
                    // Instance accessors take the receiver "this" as their first parameter, typed
                    // as the type applied to its own parameters.
                    var receiver = new VariableSymbol("this", self, member.Name.Span, true);
                    FunctionSymbol? getter = null, setter = null;
                    if (member.Getter?.Body is { } getBody)
                        getter = Accessor(type, name, [receiver], memberType, member, getBody, item);
                    if (member.Setter?.Body is { } setBody)
                        setter = Accessor(type, name, [receiver, new VariableSymbol("value", memberType, member.Setter.Keyword.Span)], TypeSymbol.Unit, member, setBody, item);
                    // Recorded only when at least one body exists; a property without bodies has
                    // no entry.
                    accessors[property] = (getter, setter);
                }
                break;
            }
            case SyntaxKind.IndexerDeclaration:
            {
                var receiver = new VariableSymbol("this", self, member.Name.Span, true);
                // Without a written index parameter, the index is an int named "index".
                var indexType = member.IndexParameter is { } parameter ? BindType(parameter.Type) : TypeSymbol.Int;
                var index = new VariableSymbol(member.IndexParameter?.Identifier.Text ?? "index", indexType, member.IndexParameter?.Identifier.Span ?? member.Name.Span);
                // An indexer without a get body is reported and not added, and its setter is not
                // made either.
                if (member.Getter?.Body is not { } getBody) { Error("SS3016", "An indexer needs a 'get' accessor with a body.", member.Name.Span); break; }
                // Accessor names become "Type.get_Item" and "Type.set_Item".
                var getter = Accessor(type, "get_Item", [receiver, index], memberType, member, getBody, item);
                var setter = member.Setter?.Body is { } setBody
                    ? Accessor(type, "set_Item", [receiver, index, new VariableSymbol("value", memberType, member.Setter.Keyword.Span)], TypeSymbol.Unit, member, setBody, item)
                    : null;
                type.Indexers.Add(new IndexerSymbol(indexType, memberType, member.Name.Span, getter, setter));
                break;
            }
        }
    }

    private FunctionSymbol Accessor(UserTypeSymbol type, string name, IReadOnlyList<VariableSymbol> parameters, TypeSymbol returnType, MemberDeclarationSyntax member, BlockStatementSyntax body, ModuleInfo item)
    {
        // The accessor is bound later under the module's Globals with the type's current parameter
        // map, and is registered by its body block so that BindTypeDeclaration can find it from
        // the syntax.
        var symbol = new FunctionSymbol(type.Name + "." + name, parameters, returnType, member.Name.Span) { DeclaringType = type };
        var info = new FunctionInfo(symbol, item, item.Globals, body, member.Span) { TypeParameters = typeParameters };
        infos[symbol] = info;
        syntaxInfos[body] = info;
        return symbol;
    }

    private void DeclareMethod(UserTypeSymbol type, TypeSymbol self, MethodDeclarationSyntax method, ModuleInfo item)
    {
        var syntax = method.Function;
        bool isStatic = Has(method.Modifiers, SyntaxKind.StaticKeyword);
        // A method whose name equals the type's name, by the comparer, is a constructor even
        // without the constructor form.
        bool isConstructor = method.IsConstructor || comparer.Equals(method.Name.Text, type.Name);
        var constraints = TypeParameterConstraints(syntax.TypeParameters);
        var outer = typeParameters;
        // The method's own type parameters are layered over the type's; the outer map is restored
        // at the end of the method.
        typeParameters = TypeParameterTypes(constraints, outer, comparer);
        var parameters = new List<VariableSymbol>();
        // Instance methods receive "this" first. A receiver parameter written explicitly in first
        // position is dropped below, so it is not doubled.
        if (!isStatic) parameters.Add(new VariableSymbol("this", self, method.Name.Span, true));
        foreach (var parameter in syntax.Parameters.Where((p, i) => !(i == 0 && IsReceiver(p))))
            parameters.Add(new VariableSymbol(parameter.Identifier.Text, BindType(parameter.Type), parameter.Identifier.Span));
        // Constructors always return Unit and never infer.
        var (returnType, infer) = isConstructor ? (TypeSymbol.Unit, false) : ReturnType(syntax);
        // Members are named "Type.member", and constructors "Type.Type"; SimpleName strips the
        // prefix again.
        var name = type.Name + "." + (isConstructor ? type.Name : method.Name.Text);
        var symbol = new FunctionSymbol(name, parameters, returnType, method.Name.Span)
        {
            DeclaringType = type, IsConstructor = isConstructor, IsStatic = isStatic, IsOverride = Has(method.Modifiers, SyntaxKind.OverrideKeyword),
            Access = Has(method.Modifiers, SyntaxKind.PrivateKeyword) ? AccessModifier.Private : AccessModifier.Public,
            TypeParameters = constraints, IsExternal = syntax.ExternalKeyword is not null,
        };
        type.Methods.Add(symbol);
        var info = new FunctionInfo(symbol, item, item.Globals, syntax.Body, method.Span) { TypeParameters = typeParameters, InferReturn = infer };
        infos[symbol] = info;
        syntaxInfos[method] = info;
        typeParameters = outer;
    }

    private static bool IsReceiver(ParameterSyntax parameter) => parameter.ThisKeyword is not null || parameter.Identifier.Text == "this";

    /// <summary>
    /// Order: a tuple return list, then an explicit type. Otherwise an external function returns
    /// Unit, and any other function infers its type, starting from Error.
    /// </summary>
    private (TypeSymbol Type, bool Infer) ReturnType(FunctionDeclarationSyntax syntax)
    {
        if (syntax.TupleReturnTypes.Count > 0) return (TypeSymbol.Tuple(syntax.TupleReturnTypes.Select(BindType).ToArray()), false);
        if (syntax.ReturnType is not null) return (BindType(syntax.ReturnType), false);
        return syntax.ExternalKeyword is not null ? (TypeSymbol.Unit, false) : (TypeSymbol.Error, true);
    }

    /// <summary>
    /// Interfaces implemented, and methods that hide or override inherited ones.
    /// </summary>
    private void CheckTypes(ModuleInfo item)
    {
        foreach (var type in item.Types.Values)
        {
            var syntax = typeDeclarations[type];
            if (type.Kind is UserTypeKind.Class or UserTypeKind.Struct or UserTypeKind.Record)
            {
                // The instance, non-constructor methods from the type's AllMethods are the ones
                // that can satisfy interface members.
                var methods = type.AllMethods.Where(m => !m.IsConstructor && !m.IsStatic).ToList();
                foreach (var face in type.Interfaces)
                {
                    // Errors point at the base-type entry whose last dotted segment names the
                    // interface: `lib.Shape` matches Shape. Without a match they point at the
                    // type's name.
                    var entry = syntax.BaseTypes.Where(b => b.NameToken.Text.Length > 0 && comparer.Equals(b.NameToken.Text.Split('.')[^1], face.UserType!.Name)).Select(b => b.Span).FirstOrDefault(syntax.Name.Span);
                    // A member counts as implemented by a method with the same simple name and one
                    // parameter more than the interface member, the extra one being "this".
                    foreach (var member in InterfaceMembersOf(face.UserType!))
                        if (!methods.Any(m => comparer.Equals(SimpleName(m), member.Name) && m.Parameters.Count - 1 == member.ParameterTypes.Count))
                            Error("SS3049", $"Type '{type.Name}' does not implement interface member '{member.DeclaringType.Name}.{member.Name}'.", entry);
                }
            }
            // Only constructors declared in this type itself count; a type with none gets the
            // field-setting constructor.
            if (type.Kind is UserTypeKind.Class or UserTypeKind.Struct or UserTypeKind.Record && !type.Methods.Any(m => m.IsConstructor))
                DeclarePositionalConstructor(type, syntax, item);
            foreach (var method in syntax.Methods)
            {
                // Only instance, non-constructor methods written in this type's syntax are checked
                // for hiding and overriding.
                if (!syntaxInfos.TryGetValue(method, out var info) || info.Symbol.IsConstructor || info.Symbol.IsStatic) continue;
                var simple = SimpleName(info.Symbol);
                bool inherited = type.BaseType?.AllMethods.Any(m => !m.IsConstructor && !m.IsStatic && comparer.Equals(SimpleName(m), simple)) == true;
                bool declaredByInterface = type.Interfaces.Any(face => InterfaceMembersOf(face.UserType!).Any(m => comparer.Equals(m.Name, simple)));
                // Reusing an inherited name requires `override`. `override` with neither an
                // inherited nor an interface member is reported; an interface member may be
                // implemented with or without `override`.
                if (inherited && !info.Symbol.IsOverride)
                    Error("SS3062", $"Member '{simple}' hides an inherited member; mark it 'override'.", method.Span);
                else if (!inherited && !declaredByInterface && info.Symbol.IsOverride)
                    Error("SS3018", $"Method '{simple}' is marked 'override' but there is no inherited member to override.", method.Name.Span);
            }
        }
    }

    /// <summary>
    /// The instance fields of a type and its base types, base fields first, each type's in declared
    /// order.
    /// </summary>
    private static List<FieldSymbol> FieldChain(UserTypeSymbol type)
    {
        var chain = new List<UserTypeSymbol>();
        // Inserting at the front puts the base first: if A has x and B : A has y, the result for B
        // is [x, y]. The walk stops after 50 levels.
        for (var item = type; item is not null && chain.Count < 50; item = item.BaseType) chain.Insert(0, item);
        return chain.SelectMany(t => t.Fields).Where(f => !f.IsStatic).ToList();
    }

    private void DeclarePositionalConstructor(UserTypeSymbol type, TypeDeclarationSyntax syntax, ModuleInfo item)
    {
        var fields = FieldChain(type);
        // With no instance fields, no constructor is made.
        if (fields.Count == 0) return;
        var self = SelfType(type);
        var span = type.DeclarationSpan;
        var receiver = new VariableSymbol("this", self, span, true);
        // The parameters take the fields' names, types and declaration spans, in FieldChain order,
        // after the "this" receiver.
        var parameters = fields.Select(f => new VariableSymbol(f.Name, f.Type, f.DeclarationSpan)).ToArray();
        var symbol = new FunctionSymbol(type.Name + "." + type.Name, [receiver, .. parameters], TypeSymbol.Unit, span) { DeclaringType = type, IsConstructor = true };
        // The body is built here directly: one field assignment per field from the parameter at
        // the same index, with no syntax to bind.
        var body = new BoundBlock(fields.Select((f, i) => (BoundStatement)new BoundFieldAssignment(new BoundVariable(receiver, span, self), f, new BoundVariable(parameters[i], span, f.Type), span)).ToArray(), span);
        // State 2 means EnsureBound never binds it. positional lets BindTypeDeclaration emit it as
        // a pending declaration.
        var info = new FunctionInfo(symbol, item, item.Globals, null, syntax.Span) { State = 2, Bound = body };
        infos[symbol] = info;
        positional[type] = info;
    }

    private static IEnumerable<InterfaceMemberSymbol> InterfaceMembersOf(UserTypeSymbol face, int depth = 0) =>
        depth > 20 ? [] : face.Members.Concat(face.Interfaces.Where(i => i.UserType is not null).SelectMany(i => InterfaceMembersOf(i.UserType!, depth + 1)));

    /// <summary>
    /// The member name of a method ("Area" for "Circle.Area").
    /// </summary>
    private static string SimpleName(FunctionSymbol method) =>
        method.DeclaringType is { } type && method.Name.Length > type.Name.Length && method.Name[type.Name.Length] == '.' ? method.Name[(type.Name.Length + 1)..] : method.Name;

    private void DeclareFunctions(ModuleInfo item)
    {
        // Only top-level function statements are declared here, into Globals, and each is queued
        // in Pending.
        foreach (var syntax in item.Root.Statements.OfType<FunctionDeclarationSyntax>())
            if (DeclareFunction(syntax, item.Globals, item) is { } info) item.Pending.Add(info);
    }

    /// <summary>
    /// Creates the symbol of a free function, extension or static extension and registers it.
    /// </summary>
    private FunctionInfo? DeclareFunction(FunctionDeclarationSyntax syntax, Scope target, ModuleInfo item)
    {
        var name = syntax.Identifier.Text;
        // An empty name is accepted only for the `this` keyword, which declares an indexer.
        if (name.Length == 0 && syntax.Identifier.Kind != TokenKind.ThisKeyword) return null;
        var constraints = TypeParameterConstraints(syntax.TypeParameters);
        var outer = typeParameters;
        typeParameters = TypeParameterTypes(constraints, outer, comparer);
        // Unlike methods, every written parameter is kept, including a `this` receiver, which
        // stays first.
        var parameters = syntax.Parameters.Select(p => new VariableSymbol(p.Identifier.Text, BindType(p.Type), p.Identifier.Span)).ToArray();
        var (returnType, infer) = ReturnType(syntax);
        // A receiver is marked by the `this` keyword on the first parameter.
        bool receiver = syntax.Parameters.Count > 0 && syntax.Parameters[0].ThisKeyword is not null;
        var accessor = syntax.AccessorKeyword?.Kind;
        var kind = ExtensionMemberKind.None;
        string? memberName = null;
        UserTypeSymbol? declaringType = null;
        string symbolName = name;
        if (syntax.ReceiverTypeName is { } typeName)
        {
            // For `function Type.name`, the prefix is the type's declared name when it is found,
            // else the text as written. Such functions are static, so the receiver flag is
            // cleared.
            declaringType = FindUserType(typeName.Text);
            var prefix = declaringType?.Name ?? typeName.Text;
            if (accessor == TokenKind.SetKeyword) Error("SS3023", "A static property can only have a getter.", syntax.Identifier.Span);
            (kind, symbolName, memberName) = accessor is null ? (ExtensionMemberKind.StaticMethod, prefix + "." + name, null) : (ExtensionMemberKind.StaticProperty, prefix + "." + name, name);
            receiver = false;
        }
        else if (accessor is not null)
        {
            // An accessor declares an indexer when its name is `this`; otherwise it declares a
            // property.
            bool indexer = syntax.Identifier.Kind == TokenKind.ThisKeyword || name == "this";
            bool getter = accessor == TokenKind.GetKeyword;
            memberName = indexer ? "this" : name;
            symbolName = indexer ? (getter ? "get_Item" : "set_Item") : name;
            kind = indexer ? (getter ? ExtensionMemberKind.ExtensionIndexer : ExtensionMemberKind.ExtensionIndexerSetter)
                : getter ? ExtensionMemberKind.ExtensionProperty : ExtensionMemberKind.ExtensionPropertySetter;
            // Expected parameters: 1 for a property getter (the receiver), 2 for a property setter
            // or an indexer getter, and 3 for an indexer setter.
            int expected = (indexer ? 2 : 1) + (getter ? 0 : 1);
            if (!receiver || parameters.Length != expected)
                Error("SS3023", $"An extension {(getter ? "getter" : "setter")} needs the receiver 'this T name'{(indexer ? ", an index" : "")}{(getter ? "" : " and the value")} as its parameters.", syntax.Identifier.Span);
            // A setter without a written return type returns Unit instead of inferring.
            if (!getter && infer) (returnType, infer) = (TypeSymbol.Unit, false);
        }
        else if (receiver) kind = ExtensionMemberKind.ExtensionMethod;
        var symbol = new FunctionSymbol(symbolName, parameters, returnType, syntax.Identifier.Span)
        {
            IsExternal = syntax.ExternalKeyword is not null, IsExtension = receiver, TypeParameters = constraints,
            ExtensionMemberKind = kind, ExtensionMemberName = memberName, DeclaringType = declaringType, IsStatic = declaringType is not null || kind == ExtensionMemberKind.StaticMethod,
        };
        // The info keeps the inner type-parameter map for the body, while the binder's own map is
        // restored on the next line.
        var info = new FunctionInfo(symbol, item, target, syntax.Body, syntax.Span) { TypeParameters = typeParameters, InferReturn = infer };
        typeParameters = outer;
        infos[symbol] = info;
        syntaxInfos[syntax] = info;
        if (syntax.ExportKeyword is not null) item.Exports.Add(symbol);
        // A static method or property declared outside its type is listed among the type's methods,
        // where completion after `Type.` finds the type's static members.
        if (kind is ExtensionMemberKind.StaticMethod or ExtensionMemberKind.StaticProperty) declaringType?.Methods.Add(symbol);
        // Only plain functions and extension methods go into the scope's by-name lists. A plain
        // function with the same name and parameter count as an earlier plain one is reported, but
        // it is still added.
        if (kind is ExtensionMemberKind.None or ExtensionMemberKind.ExtensionMethod)
        {
            if (!target.Functions.TryGetValue(name, out var list)) target.Functions[name] = list = [];
            if (kind == ExtensionMemberKind.None && list.Any(f => f.ExtensionMemberKind == ExtensionMemberKind.None && f.Parameters.Count == parameters.Length))
                Error("SS3007", $"Function '{name}' is already declared.", syntax.Identifier.Span);
            list.Add(symbol);
        }
        // Extension kinds also go into the module's Extensions, which is allowed only when
        // declaring into the module's Globals.
        if (kind != ExtensionMemberKind.None)
        {
            if (target == item.Globals) item.Extensions.Add(symbol);
            else Error("SS3023", "Extension members must be declared at the top level.", syntax.Identifier.Span);
        }
        return info;
    }

    /// <summary>
    /// Binds a function's body if that has not happened yet (also on demand, for inferred return
    /// types).
    /// </summary>
    private void EnsureBound(FunctionInfo info)
    {
        // State 1 marks a body being bound, so a recursive call returns here instead of recursing.
        // Save and Restore keep the caller's context intact.
        if (info.State != 0) return;
        info.State = 1;
        var saved = Save();
        try
        {
            // Diagnostics from this index onwards belong to this binding pass.
            int mark = diagnostics.Count;
            info.Bound = BindBody(info);
            // A second pass is made only when a return type was inferred in the first one and a
            // recursive call had seen it unknown.
            if (info.InferReturn && info.NeedsRebind && info.Symbol.ReturnType.Kind != SemanticType.Error)
            {
                // A recursive call was bound before the return type was known: bind again, starting from
                // the type inferred so far (its diagnostics are reported again).
                for (int i = diagnostics.Count - 1; i >= mark; i--)
                    if (Within(diagnostics[i].Span, info.Span)) diagnostics.RemoveAt(i);
                info.NeedsRebind = false;
                info.Bound = BindBody(info);
            }
        }
        finally
        {
            Restore(saved);
            // Set in finally, so the function counts as bound even if binding throws, and is never
            // bound again.
            info.State = 2;
        }
    }

    private static bool Within(SourceSpan inner, SourceSpan outer) =>
        inner.Start.SourceName == outer.Start.SourceName && inner.Start.Offset >= outer.Start.Offset && inner.End.Offset <= outer.End.Offset;

    private BoundBlock BindBody(FunctionInfo info)
    {
        module = info.Module;
        // The parameters are declared in the same scope as the body's top block (BindBlock with
        // newScope false), so a local that repeats a parameter name is reported by Declare.
        scope = new Scope(info.Parent, comparer);
        function = info;
        currentType = info.Symbol.DeclaringType;
        typeParameters = info.TypeParameters;
        loopDepth = breakDepth = 0;
        var symbol = info.Symbol;
        // Only instance members of a type have a "this": their first parameter. Extension methods
        // have no declaring type, so they get none.
        thisVariable = symbol.DeclaringType is not null && !symbol.IsStatic && symbol.Parameters.Count > 0 ? symbol.Parameters[0] : null;
        foreach (var parameter in symbol.Parameters) Declare(parameter);
        if (info.InferReturn) info.ReturnSeen = false; // a second pass keeps the type the first one inferred
        // A function without a body, such as an external one, binds to an empty block.
        if (info.Body is null) return new BoundBlock([], info.Span);
        var body = BindBlock(info.Body, newScope: false);
        // An inferred function that never returned becomes Unit. A declared non-Unit, non-Error
        // return type requires AlwaysReturns, except for external functions.
        if (info.InferReturn && !info.ReturnSeen) symbol.ReturnType = TypeSymbol.Unit;
        else if (!info.InferReturn && !symbol.IsExternal && symbol.ReturnType.Kind is not (SemanticType.Unit or SemanticType.Error) && !AlwaysReturns(body))
            Error("SS3010", $"Function '{DisplayName(symbol)}' must return a value of type '{symbol.ReturnType}' on every path.", symbol.DeclarationSpan);
        return body;
    }

    /// <summary>
    /// Extension members show their member name (but not indexers), type members their simple name,
    /// and anything else its full name.
    /// </summary>
    private static string DisplayName(FunctionSymbol symbol) => symbol.ExtensionMemberName is { } member && member != "this" ? member : symbol.DeclaringType is not null ? SimpleName(symbol) : symbol.Name;

    /// <summary>
    /// A conservative check. A block returns if any of its statements does. An if returns only with
    /// an else and both branches returning. A loop counts only when its condition is the literal
    /// true. A switch returns only with an arm without label and every arm returning. A try returns
    /// when its finally does, or when its body and any catch do.
    /// </summary>
    private static bool AlwaysReturns(BoundStatement? statement) => statement switch
    {
        BoundReturn or BoundThrow => true,
        BoundBlock block => block.Statements.Any(AlwaysReturns),
        BoundIf branch => branch.ElseStatement is not null && AlwaysReturns(branch.ThenBlock) && AlwaysReturns(branch.ElseStatement),
        BoundWhile loop => loop.Condition is BoundLiteral { Value: true },
        BoundCStyleFor loop => loop.Condition is BoundLiteral { Value: true },
        BoundSwitch choice => choice.Arms.Any(arm => arm.Label is null) && choice.Arms.All(arm => AlwaysReturns(arm.Body)),
        BoundTry attempt => AlwaysReturns(attempt.FinallyBody) || AlwaysReturns(attempt.Body) && (attempt.CatchBody is null || AlwaysReturns(attempt.CatchBody)),
        BoundGpuBlock gpu => AlwaysReturns(gpu.Body),
        BoundResourceScope resource => AlwaysReturns(resource.Body),
        _ => false,
    };

    /// <summary>
    /// The return type of a function about to be called, binding its body first when the type is
    /// inferred.
    /// </summary>
    private TypeSymbol ReturnTypeOf(FunctionSymbol symbol)
    {
        // Only functions with an inferred return type are handled. An unbound one is bound now;
        // one mid-binding that has not reached a return is flagged for rebinding, and its current
        // type, possibly still Error, is returned.
        if (infos.TryGetValue(symbol, out var info) && info.InferReturn)
        {
            if (info.State == 0) EnsureBound(info);
            else if (info.State == 1 && !info.ReturnSeen) info.NeedsRebind = true;
        }
        return symbol.ReturnType;
    }

    private List<BoundStatement> BindModule(ModuleInfo item)
    {
        module = item;
        scope = item.Globals;
        // Resets the whole context for module-level code: no function, type, receiver or enclosing
        // loop.
        function = null; currentType = null; thisVariable = null; loopDepth = breakDepth = 0;
        typeParameters = new(comparer);
        var statements = new List<BoundStatement>();
        // Top-level statements are bound in source order, declaring module globals into Globals as
        // they go.
        foreach (var syntax in item.Root.Statements) BindTopLevel(syntax, statements);
        // Bodies are bound after all top-level statements, so they can use globals declared later
        // in the file. A body bound earlier on demand sees only the globals declared up to that
        // point.
        foreach (var info in item.Pending) EnsureBound(info);
        // Each placeholder becomes a real declaration at its original position, with an empty
        // block when no body was bound.
        return statements.Select(statement => statement is PendingFunction pending
            ? new BoundFunctionDeclaration(pending.Info.Symbol, pending.Info.Bound ?? new BoundBlock([], pending.Info.Span), pending.Info.Span)
            : statement).ToList();
    }

    private void BindTopLevel(StatementSyntax syntax, List<BoundStatement> statements)
    {
        switch (syntax)
        {
            case FunctionDeclarationSyntax declaration:
                // Function declarations stay in source order as placeholders until their bodies
                // are bound.
                if (syntaxInfos.TryGetValue(declaration, out var info)) statements.Add(new PendingFunction(info));
                break;
            case TypeDeclarationSyntax declaration:
                // A second declaration of a name declares nothing (DeclareTypes reported it).
                if (module.Types.TryGetValue(declaration.Name.Text, out var type) && ReferenceEquals(typeDeclarations[type], declaration))
                    BindTypeDeclaration(type, declaration, statements);
                break;
            case VariableDeclarationSyntax declaration:
                var bound = BindVariableDeclaration(declaration);
                // The variable is exported after it has been bound.
                if (declaration.ExportKeyword is not null) module.Exports.Add(bound.Variable);
                statements.Add(bound);
                break;
            default:
                statements.Add(BindStatement(syntax));
                break;
        }
    }

    /// <summary>
    /// The type, then its methods and accessors, then its static fields as global variables.
    /// </summary>
    private void BindTypeDeclaration(UserTypeSymbol type, TypeDeclarationSyntax syntax, List<BoundStatement> statements)
    {
        // Emits, in order: the type declaration; placeholders for its methods, positional
        // constructor and accessors; then declarations for its static members.
        statements.Add(new BoundUserTypeDeclaration(type, syntax.Span));
        var saved = Save();
        currentType = type;
        // Member initializers below are bound with the type and its own parameters in context;
        // Restore puts back the module-level context.
        typeParameters = TypeParameterTypes(type.TypeParameters, new(comparer), comparer);
        foreach (var method in syntax.Methods)
            if (syntaxInfos.TryGetValue(method, out var info)) { module.Pending.Add(info); statements.Add(new PendingFunction(info)); }
        if (positional.TryGetValue(type, out var made)) statements.Add(new PendingFunction(made));
        foreach (var member in syntax.Fields)
            foreach (var body in new[] { member.Getter?.Body, member.Setter?.Body })
                if (body is not null && syntaxInfos.TryGetValue(body, out var accessor)) { module.Pending.Add(accessor); statements.Add(new PendingFunction(accessor)); }
        foreach (var member in syntax.Fields)
        {
            MemberSymbol? symbol = member.Kind switch
            {
                SyntaxKind.FieldDeclaration => type.Fields.FirstOrDefault(f => f.DeclarationSpan == member.Name.Span),
                SyntaxKind.PropertyDeclaration => type.Properties.FirstOrDefault(f => f.DeclarationSpan == member.Name.Span),
                SyntaxKind.EventDeclaration => type.Events.FirstOrDefault(f => f.DeclarationSpan == member.Name.Span),
                _ => null,
            };
            if (symbol is null) continue;
            // An initializer is converted to the member's type and stored on the symbol, for
            // instance and static members alike.
            if (member.Initializer is not null) symbol.Initializer = BindConverted(member.Initializer, symbol.Type);
            // A static member gets a global declaration with its initializer or its type's default
            // value. The span check leaves out a member whose staticFields entry was overwritten
            // by a later member of the same name.
            if (symbol.IsStatic && staticFields[type].TryGetValue(symbol.Name, out var variable) && variable.DeclarationSpan == member.Name.Span)
                statements.Add(new BoundVariableDeclaration(variable, symbol.Initializer ?? DefaultValue(symbol.Type, member.Span), member.Span));
        }
        Restore(saved);
    }
}
