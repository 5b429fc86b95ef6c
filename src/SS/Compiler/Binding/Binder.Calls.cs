/*
 * Calls and member accesses: free functions, methods (through objects, interfaces, `this` and
 * types), function values, extension members (methods, properties, indexers, static ones and
 * receiver-style `Type_name` functions), conversions such as `int(x)`, module and namespace
 * qualified names, and the built-ins of the standard library. Member lookup order: the type's own
 * members, interface members, extensions, `Type_name` functions, collection built-ins, built-in
 * properties.
 */
namespace SS.Compiler;

internal sealed partial class Binder
{
    /// <summary>
    /// Resolves call and member-access syntax into bound nodes and reports SS3xxx diagnostics when
    /// a name does not resolve. BindCall routes on the callee's shape: a bare name goes to
    /// BindNameCall, a member access to BindMemberCall, and anything else to BindDelegateCall.
    /// BindMemberAccess and BindMemberCall first ask StaticTarget whether the left side is a type,
    /// module or namespace; if not, they bind it as a value and continue in BindMemberOn or
    /// BindMethodOn, and `?.` is routed through BindConditional. Calls of declared functions run
    /// through BindCallWith and then BindArguments, which share one type-parameter map filled from
    /// explicit type arguments, receivers and arguments in that order. Built-ins go to BindBuiltin,
    /// which dispatches on the API's operation. Every StaticName built here sets exactly one of its
    /// three fields, and on failure the code returns a BoundError after still binding the arguments
    /// so their own diagnostics appear.
    /// </summary>
    private readonly record struct StaticName(UserTypeSymbol? Type, ModuleInfo? Module, string? Namespace);

    /// <summary>
    /// A name before a dot that means a type, an imported module or a standard namespace (not a
    /// value).
    /// </summary>
    private StaticName? StaticTarget(ExpressionSyntax target)
    {
        // Handles a chain such as `geo.Shape.member`: the inner part is resolved recursively, and
        // only when it names a module is the right-hand name looked up among that module's
        // exported types. A missing export yields null, so the whole expression falls back to
        // value binding. Conditional `?.` access is never treated as static.
        if (target is MemberAccessExpressionSyntax { IsConditional: false, Target: var inner, Name.Text: var typeName } && StaticTarget(inner)?.Module is { } owner)
            return ExportsOf<UserTypeSymbol>(owner, typeName).FirstOrDefault() is { } exported ? new(exported, null, null) : null;
        // A variable or an implicit-receiver member with the same name shadows types, modules and
        // namespaces, so returning null here makes the name bind as a value. An empty identifier
        // also yields null.
        if (target is not NameExpressionSyntax { Identifier.Text: { Length: > 0 } name } || FindVariable(name).Variable is not null || ImplicitReceiver(name, target.Span) is not null)
            return null;
        // The order of these lookups sets precedence when names collide: a user type hides a
        // module of the same name, and a module hides a standard namespace.
        if (FindUserType(name) is { } type) return new(type, null, null);
        if (FindModule(name) is { } imported) return new(null, imported, null);
        if (FindNamespace(name) is { } standard) return new(null, null, standard);
        return null;
    }

    /// <summary>
    /// Fields are searched before properties, and properties before events, so a field wins when
    /// two kinds share a name. A receiver without a user type gives null.
    /// </summary>
    private MemberSymbol? FindStoredMember(UserTypeSymbol? type, string name) =>
        type is null ? null : type.AllFields.FirstOrDefault(f => comparer.Equals(f.Name, name))
            ?? (MemberSymbol?)type.AllProperties.FirstOrDefault(p => comparer.Equals(p.Name, name)) ?? type.AllEvents.FirstOrDefault(e => comparer.Equals(e.Name, name));

    /// <summary>
    /// Constructors are skipped, and the first method in AllMethods order whose simple name matches
    /// is returned, whatever its parameter count.
    /// </summary>
    private FunctionSymbol? FindMethod(UserTypeSymbol type, string name) =>
        type.AllMethods.FirstOrDefault(m => !m.IsConstructor && comparer.Equals(SimpleName(m), name));

    private InterfaceMemberSymbol? FindInterfaceMember(UserTypeSymbol type, string name) =>
        InterfaceMembersOf(type).FirstOrDefault(m => comparer.Equals(m.Name, name));

    /// <summary>
    /// An extension of the given kind and name whose receiver parameter accepts `receiver`.
    /// </summary>
    /// <remarks>One whose type parameter constraints fail is still found (when no other fits), so the call reports SS3013.</remarks>
    private FunctionSymbol? FindExtension(ExtensionMemberKind kind, string name, TypeSymbol receiver)
    {
        // A candidate needs at least one parameter to take the receiver. Indexer kinds ignore the
        // name entirely. Extension methods compare their own Name, while the other kinds compare
        // ExtensionMemberName, which falls back to "" when null and so matches no non-empty name.
        // ToList prevents the query from being enumerated twice below.
        var candidates = Extensions().Where(f => f.ExtensionMemberKind == kind && f.Parameters.Count > 0
            && (kind is ExtensionMemberKind.ExtensionIndexer or ExtensionMemberKind.ExtensionIndexerSetter || comparer.Equals(kind == ExtensionMemberKind.ExtensionMethod ? f.Name : f.ExtensionMemberName ?? "", name))).ToList();
        // The first pass checks constraints and the second does not. When neither pass finds a
        // candidate that accepts the receiver, the result is null and member lookup moves on to
        // the next source.
        return candidates.FirstOrDefault(f => Accepts(f, receiver)) ?? candidates.FirstOrDefault(f => Accepts(f, receiver, constraints: false));
    }

    private static bool Accepts(FunctionSymbol function, TypeSymbol receiver, bool constraints = true)
    {
        // The first parameter is always the receiver slot.
        var declared = function.Parameters[0].ResolvedType;
        // A non-generic receiver parameter only needs an implicit conversion from the receiver,
        // and an error-typed declaration never matches.
        if (!ContainsTypeParameter(declared)) return IsImplicit(receiver, declared) && !IsError(declared);
        // For a generic receiver parameter, unification builds the type-parameter map. For
        // example, declared `List<T>` against receiver `List<int>` maps T to int, the substituted
        // `List<int>` accepts the receiver, and int is then checked against T's constraint.
        var map = new Dictionary<string, TypeSymbol>();
        // Only type parameters that unification bound are checked against constraints; an unbound
        // one passes.
        return Unify(declared, receiver, map) && IsImplicit(receiver, Substitute(declared, map))
            && (!constraints || function.TypeParameters.All(p => !map.TryGetValue(p.Key, out var actual) || Satisfies(actual, p.Value)));
    }

    /// <summary>
    /// `function Type.name(...)` or `function get Type.Name()` declared for the type named
    /// `typeName`.
    /// </summary>
    private FunctionSymbol? FindStatic(ExtensionMemberKind kind, string typeName, string name) =>
        Extensions().FirstOrDefault(f => f.ExtensionMemberKind == kind && f.Name.IndexOf('.') is var dot && dot > 0 && comparer.Equals(f.Name[..dot], typeName)
            && comparer.Equals(kind == ExtensionMemberKind.StaticMethod ? f.Name[(dot + 1)..] : f.ExtensionMemberName ?? "", name));

    /// <summary>
    /// A free function `Type_name` whose first parameter accepts the receiver (`p.length()` calls
    /// `Point_length(p)`).
    /// </summary>
    private FunctionSymbol? FindReceiverFunction(TypeSymbol receiver, string name)
    {
        // The candidate prefix is the user type's name or, for any other type, its ToString text.
        var typeName = receiver.UserType?.Name ?? receiver.ToString();
        // If the name contains any character that is not a letter or digit, no `Type_name`
        // function is looked up.
        if (!typeName.All(char.IsLetterOrDigit)) return null;
        var function = FindFunction(typeName + "_" + name, -1);
        // The function must have a parameter for the receiver, and that parameter must accept the
        // receiver with constraints enforced. Otherwise the result is null even when a function
        // with that name exists.
        return function is { Parameters.Count: > 0 } && Accepts(function, receiver) ? function : null;
    }

    /// <summary>
    /// String and Range count as collections, so `Length`, `Count` and `len` work on them too,
    /// while the operations validated in BindCollectionCall accept narrower sets of kinds.
    /// </summary>
    private static bool IsCollection(TypeSymbol type) => type.Kind is SemanticType.Array or SemanticType.List or SemanticType.Set or SemanticType.String
        or SemanticType.Vector or SemanticType.Matrix or SemanticType.Tensor or SemanticType.Range;

    /// <summary>
    /// Member names of a receiver type, for "Did you mean" hints.
    /// </summary>
    private IEnumerable<string> MemberNames(TypeSymbol type)
    {
        if (type.UserType is { } user)
        {
            // The names are produced in lookup order: stored members, methods, interface members
            // and enum members, then the sources below. Duplicates are not removed.
            foreach (var member in user.AllFields.Cast<MemberSymbol>().Concat(user.AllProperties).Concat(user.AllEvents)) yield return member.Name;
            foreach (var method in user.AllMethods.Where(m => !m.IsConstructor)) yield return SimpleName(method);
            foreach (var member in InterfaceMembersOf(user)) yield return member.Name;
            foreach (var member in user.EnumMembers) yield return member;
            var prefix = user.Name + "_";
            // Every global function beginning with `Type_`, matched without regard to case,
            // contributes its suffix; for example, `Point_length` offers "length".
            foreach (var name in module.Globals.Functions.Keys.Where(n => n.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))) yield return name[prefix.Length..];
            // Static methods and static properties declared for this user type are included. The
            // member name is used when one is set, and the simple function name otherwise.
            foreach (var function in Extensions().Where(f => f.ExtensionMemberKind is ExtensionMemberKind.StaticMethod or ExtensionMemberKind.StaticProperty && f.DeclaringType == user))
                yield return function.ExtensionMemberName ?? SimpleName(function);
        }
        // Every extension method and extension property is offered whatever its receiver type,
        // because no receiver check is made here.
        foreach (var function in Extensions().Where(f => f.ExtensionMemberKind is ExtensionMemberKind.ExtensionMethod or ExtensionMemberKind.ExtensionProperty))
            yield return function.ExtensionMemberName ?? function.Name;
        if (IsCollection(type))
        {
            yield return "Length";
            yield return "Count";
            // Beyond Length and Count, every built-in whose operation is a CollectionOperation is
            // listed for collection receivers.
            foreach (var api in Builtins.Where(a => a.Operation is CollectionOperation)) yield return api.Name;
        }
        if (type.Kind == SemanticType.Type) { yield return "Name"; yield return "FullName"; }
        if (type.IsScientificContainer) foreach (var name in new[] { "Rank", "Shape", "Rows", "Columns" }) yield return name;
    }

    private BoundExpression BindMemberAccess(MemberAccessExpressionSyntax syntax)
    {
        var name = syntax.Name.Text;
        // Static targets take priority over value binding, and a static target never produces a
        // receiver expression.
        if (StaticTarget(syntax.Target) is { } target)
        {
            if (target.Type is { } type) return BindStaticMember(type, syntax.Name, syntax.Span);
            if (target.Module is { } imported)
            {
                // Only exported variables and functions count here, and the first matching export
                // wins. Exported types are reached through StaticTarget when they sit inside a
                // longer chain.
                var symbol = ExportsOf<object>(imported, name).FirstOrDefault(s => s is VariableSymbol or FunctionSymbol);
                if (symbol is VariableSymbol variable) return new BoundVariable(variable, syntax.Span, variable.ResolvedType);
                // A function named without a call becomes a function value rather than a call.
                if (symbol is FunctionSymbol function) return FunctionValue(function, syntax.Span);
                // An empty member name produces no SS3009 of its own; only the BoundError is
                // returned.
                if (name.Length > 0) Error("SS3009", $"Module '{imported.Name}' has no exported member '{name}'.{Hint(name, imported.Exports.Select(SymbolName))}", syntax.Name.Span);
                return new BoundError(syntax.Span, TypeSymbol.Error);
            }
            // Namespace constants are checked before functions and fold to a double literal at
            // bind time. For a namespace "math" with constant "pi", `math.pi` becomes a
            // BoundLiteral holding the constant's value.
            var constants = StandardConstants.All.Where(c => comparer.Equals(c.Namespace, target.Namespace)).ToList();
            if (constants.FirstOrDefault(c => comparer.Equals(c.Name, name)) is { } constant) return new BoundLiteral(constant.Value, syntax.Span, TypeSymbol.Double);
            var members = StandardLibrary.Members(target.Namespace!).ToList();
            // Naming a namespace function without parentheses gets SS3008 instead of "no member".
            // The hint lists both functions and constants.
            if (members.Any(m => comparer.Equals(m.Name, name))) Error("SS3008", $"'{target.Namespace}.{name}' is a function; call it with arguments.", syntax.Name.Span);
            else if (name.Length > 0) Error("SS3009", $"Namespace '{target.Namespace}' has no member '{name}'.{Hint(name, members.Select(m => m.Name).Concat(constants.Select(c => c.Name)))}", syntax.Name.Span);
            return new BoundError(syntax.Span, TypeSymbol.Error);
        }
        var receiver = BindValue(syntax.Target);
        // With `?.`, the member is bound on the unwrapped payload inside BindConditional, so the
        // optional check in BindMemberOn does not fire for it.
        if (syntax.IsConditional) return BindConditional(receiver, payload => BindMemberOn(payload, syntax.Name, syntax.Span), syntax.Span);
        return BindMemberOn(receiver, syntax.Name, syntax.Span);
    }

    /// <summary>
    /// The lookups run in this order: enum member, static field, static property extension (called
    /// with no arguments), static method as a value, then static method extension as a value.
    /// </summary>
    private BoundExpression BindStaticMember(UserTypeSymbol type, SyntaxToken nameToken, SourceSpan span)
    {
        var name = nameToken.Text;
        // An empty name returns an error without a diagnostic.
        if (name.Length == 0) return new BoundError(span, TypeSymbol.Error);
        if (type.Kind == UserTypeKind.Enum && type.EnumMembers.FirstOrDefault(m => comparer.Equals(m, name)) is { } member)
            return new BoundEnumValue(type, member, span, TypeSymbol.User(type));
        if (StaticField(type, name) is { } field)
        {
            // The privacy check finds the field again through AllFields to read its access. It
            // reports SS3017 but still returns the bound variable, so binding continues with a
            // correct type.
            if (type.AllFields.FirstOrDefault(f => f.IsStatic && comparer.Equals(f.Name, name)) is { Access: AccessModifier.Private } hidden && !InsideType(hidden.DeclaringType))
                Error("SS3017", $"Field '{name}' of '{type.Name}' is private.", nameToken.Span);
            return new BoundVariable(field, span, field.ResolvedType);
        }
        if (FindStatic(ExtensionMemberKind.StaticProperty, type.Name, name) is { } getter) return BindCallWith(getter, [], [], [], Span(nameToken.Span, span), null);
        // An instance method is skipped here, so `Type.instanceMethod` without a call ends in
        // SS3009 unless a static method extension of that name exists.
        if (FindMethod(type, name) is { IsStatic: true } method) return FunctionValue(method, span);
        if (FindStatic(ExtensionMemberKind.StaticMethod, type.Name, name) is { } staticMethod) return FunctionValue(staticMethod, span);
        // The hint candidates are the type's member names plus the names of its static fields.
        Error("SS3009", $"Type '{type.Name}' has no member '{name}'.{Hint(name, MemberNames(TypeSymbol.User(type)).Concat(staticFields[type].Keys))}", nameToken.Span);
        return new BoundError(span, TypeSymbol.Error);
    }

    /// <summary>
    /// Private members are visible inside the declaring type and inside any type assignable to it.
    /// Code outside every type never sees them.
    /// </summary>
    private bool InsideType(UserTypeSymbol declaring) => currentType is not null && currentType.IsAssignableTo(declaring);

    private BoundExpression BindMemberOn(BoundExpression receiver, SyntaxToken nameToken, SourceSpan span)
    {
        var name = nameToken.Text;
        var type = receiver.ResolvedType;
        // Error receivers and empty names return silently, so one earlier failure does not cascade
        // into more diagnostics.
        if (IsError(type) || name.Length == 0) return new BoundError(span, TypeSymbol.Error);
        // An optional value must be read through `?.`. That path hands the payload to this method,
        // so the check only fires on a plain `.` applied to an optional.
        if (type.Kind == SemanticType.Optional)
        {
            Error("SS3020", $"A value of type '{type}' may be null; use '?.' to read '{name}'.", nameToken.Span);
            return new BoundError(span, TypeSymbol.Error);
        }
        if (FindStoredMember(type.UserType, name) is { } member)
        {
            // A static member read through an instance binds to its global variable, and the
            // receiver expression is dropped.
            if (member.IsStatic && StaticField(member.DeclaringType, member.Name) is { } global) return new BoundVariable(global, span, global.ResolvedType);
            // A property counts as private when its getter is private; the setter's access plays
            // no part in reading.
            bool hidden = member switch
            {
                FieldSymbol field => field.Access == AccessModifier.Private,
                PropertySymbol stored => stored.GetterAccess == AccessModifier.Private,
                EventSymbol userEvent => userEvent.Access == AccessModifier.Private,
                _ => false,
            };
            // The privacy error does not stop binding, so the rest of the expression is still
            // typed.
            if (hidden && !InsideType(member.DeclaringType)) Error("SS3017", $"Member '{member.Name}' of '{member.DeclaringType.Name}' is private.", nameToken.Span);
            // The receiver's type arguments specialise the member's type; for example, a field of
            // type T read on a `Box<int>` has type int.
            var memberType = Substitute(member.Type, TypeArguments(type));
            // A property that has an accessors entry is computed. It becomes a call of its getter
            // with the receiver as the only argument. A missing getter reports SS3016 but keeps
            // the member type on the error node, so later checks still see it.
            if (member is PropertySymbol computed && accessors.TryGetValue(computed, out var pair))
            {
                if (pair.Get is null) { Error("SS3016", $"Property '{name}' has no getter.", nameToken.Span); return new BoundError(span, memberType); }
                return new BoundFunctionCall(pair.Get, [receiver], Span(nameToken.Span, span), memberType);
            }
            return new BoundFieldAccess(receiver, member, span, memberType);
        }
        // Stored members are checked first, so an extension property with the same name as a field
        // is never reached.
        if (FindExtension(ExtensionMemberKind.ExtensionProperty, name, type) is { } getter)
            return BindCallWith(getter, [receiver], [], [], Span(nameToken.Span, span), null);
        if (IsCollection(type) && (comparer.Equals(name, "Length") || comparer.Equals(name, "Count")))
            return new BoundCollectionCall(CollectionOperation.Len, [receiver], span, TypeSymbol.Int);
        // A matched name yields the spelling from the list, so the bound node always carries the
        // canonical property name.
        string? property = type.Kind switch
        {
            SemanticType.Type => new[] { "Name", "FullName" }.FirstOrDefault(p => comparer.Equals(p, name)),
            SemanticType.Matrix => new[] { "Rank", "Shape", "Rows", "Columns" }.FirstOrDefault(p => comparer.Equals(p, name)),
            SemanticType.Vector or SemanticType.Tensor => new[] { "Rank", "Shape" }.FirstOrDefault(p => comparer.Equals(p, name)),
            _ => null,
        };
        // Name and FullName are strings, Shape is an int array, and Rank, Rows and Columns are
        // ints.
        if (property is not null)
            return new BoundPropertyAccess(receiver, property, span, property switch { "Name" or "FullName" => TypeSymbol.String, "Shape" => TypeSymbol.Array(TypeSymbol.Int), _ => TypeSymbol.Int });
        // `ItemN` maps to zero-based index N-1. For example, `t.Item2` on `(int, string)` becomes
        // index 1 of type string. Item0, an out-of-range N, or a bare "Item" (whose empty suffix
        // does not parse) all fall through to the errors below.
        if (type.Kind == SemanticType.Tuple && name.StartsWith("Item", StringComparison.OrdinalIgnoreCase) && int.TryParse(name[4..], out var item) && item >= 1 && item <= type.ElementTypes.Count)
            return new BoundIndex(receiver, new BoundLiteral(item - 1, nameToken.Span, TypeSymbol.Int), span, type.ElementTypes[item - 1]);
        // A name that matches a method or interface member gets SS3008, pointing to the missing
        // call parentheses, instead of SS3009.
        if (type.UserType is { } user && (FindMethod(user, name) is not null || FindInterfaceMember(user, name) is not null))
            Error("SS3008", $"'{name}' is a method; call it with '{name}(...)'.", nameToken.Span);
        else Error("SS3009", $"Type '{type}' has no member '{name}'.{Hint(name, MemberNames(type))}", nameToken.Span);
        return new BoundError(span, TypeSymbol.Error);
    }

    private BoundExpression BindCall(CallExpressionSyntax syntax)
    {
        switch (syntax.Target)
        {
            case NameExpressionSyntax name: return BindNameCall(name.Identifier, syntax);
            case MemberAccessExpressionSyntax access: return BindMemberCall(access, syntax);
            // Any other callee, such as a call result or a parenthesised lambda, is bound as a
            // value and called as a function value.
            default: return BindDelegateCall(BindValue(syntax.Target), syntax.Arguments, syntax.Span);
        }
    }

    private BoundExpression BindError(IEnumerable<ExpressionSyntax> arguments, SourceSpan span)
    {
        // The bound arguments are discarded; binding them only surfaces their own diagnostics.
        foreach (var argument in arguments) BindExpression(argument);
        return new BoundError(span, TypeSymbol.Error);
    }

    private BoundExpression BindDelegateCall(BoundExpression target, IReadOnlyList<ExpressionSyntax> arguments, SourceSpan span)
    {
        var type = target.ResolvedType;
        // An error-typed callee suppresses further reports, but its arguments are still bound.
        if (IsError(type)) return BindError(arguments, span);
        if (type.Kind != SemanticType.Delegate)
        {
            Error("SS3008", $"A value of type '{type}' cannot be called.", target.Span);
            return BindError(arguments, span);
        }
        // A delegate type stores its parameter types in ElementTypes and its return type in
        // ElementType.
        return new BoundDelegateCall(target, BindConvertedArguments(arguments, type.ElementTypes, "This function value", span), span, type.ElementType!);
    }

    /// <summary>
    /// Binds arguments for parameters of the given types (extra ones as plain values), reporting a
    /// wrong count.
    /// </summary>
    private BoundExpression[] BindConvertedArguments(IReadOnlyList<ExpressionSyntax> arguments, IReadOnlyList<TypeSymbol> parameters, string what, SourceSpan span)
    {
        // A count mismatch is reported, but binding goes on. For example, with two parameters and
        // three arguments, the first two are converted and the third is bound as a plain value;
        // with too few arguments, the node simply has fewer.
        if (arguments.Count != parameters.Count) Error("SS3003", $"{what} expects {parameters.Count} argument(s) but got {arguments.Count}.", span);
        return arguments.Select((a, i) => i < parameters.Count ? BindConverted(a, parameters[i]) : BindValue(a)).ToArray();
    }

    private BoundExpression BindNameCall(SyntaxToken nameToken, CallExpressionSyntax syntax)
    {
        var name = nameToken.Text;
        var span = syntax.Span;
        var arguments = syntax.Arguments;
        // A type keyword used as the callee, as in `double(x)`, is a conversion, and it is checked
        // before any other lookup.
        if (ConversionTarget(nameToken) is { } conversion) return BindConversionCall(conversion, syntax);
        if (name.Length == 0) return BindError(arguments, span);
        var (variable, global) = FindVariable(name);
        // A local variable shadows everything else with the same name, including methods of the
        // enclosing type, and is called as a function value.
        if (variable is not null && !global) return BindDelegateCall(new BoundVariable(variable, nameToken.Span, variable.ResolvedType), arguments, span);
        // A member reached through the implicit receiver is read as a value and then called, so it
        // must have a delegate type.
        if (ImplicitReceiver(name, nameToken.Span) is { } receiver) return BindDelegateCall(BindMemberOn(receiver, nameToken, nameToken.Span), arguments, span);
        if (currentType is not null && FindMethod(currentType, name) is { } method)
        {
            // A static method of the enclosing type needs no receiver, even when it is called from
            // an instance method.
            if (method.IsStatic) return BindCallWith(method, [], arguments, syntax.TypeArguments, span, null);
            if (thisVariable is not null)
            {
                // The implicit `this` gets a zero-width span at the start of the call, because no
                // `this` appears in the source.
                var self = new BoundVariable(thisVariable, new SourceSpan(span.Start, span.Start), thisVariable.ResolvedType);
                // The type arguments of `this` seed the map, so the method's uses of the enclosing
                // type's parameters are already resolved.
                return BindCallWith(method, [self], arguments, syntax.TypeArguments, span, TypeArguments(thisVariable.ResolvedType));
            }
            // This branch is reached when no `this` is available, for example inside a static
            // method.
            Error("SS3008", $"'{name}' is an instance method; it needs an object.", nameToken.Span);
            return BindError(arguments, span);
        }
        if (currentType is not null && FindStatic(ExtensionMemberKind.StaticMethod, currentType.Name, name) is { } staticMethod)
            return BindCallWith(staticMethod, [], arguments, syntax.TypeArguments, span, null);
        // A global variable ranks below the enclosing type's methods but above free functions and
        // built-ins.
        if (variable is not null) return BindDelegateCall(new BoundVariable(variable, nameToken.Span, variable.ResolvedType), arguments, span);
        if (FindFunction(name, arguments.Count) is { } function) return BindCallWith(function, [], arguments, syntax.TypeArguments, span, null);
        if (FindBuiltin(name) is { } api) return BindBuiltin(api, null, arguments, span);
        // Calling a type's name without `new` gets SS3008 with the correct form, not "unknown
        // function".
        if (FindUserType(name) is { } type)
        {
            Error("SS3008", $"'{type.Name}' is a type; create an instance with 'new {type.Name}(...)'.", nameToken.Span);
            return BindError(arguments, span);
        }
        Error("SS3009", $"Unknown function '{name}'.{Hint(name, VisibleNames(functionsOnly: true))}", nameToken.Span);
        return BindError(arguments, span);
    }

    private BoundExpression BindMemberCall(MemberAccessExpressionSyntax access, CallExpressionSyntax syntax)
    {
        var nameToken = access.Name;
        var name = nameToken.Text;
        // Diagnostics and nodes for member calls use a span built from the name token and the
        // whole call.
        var span = Span(nameToken.Span, syntax.Span);
        if (StaticTarget(access.Target) is { } target)
        {
            if (target.Module is { } imported)
            {
                // Through a module, only plain functions and extension methods are callable; other
                // extension kinds exported under that name are skipped.
                if (ExportsOf<FunctionSymbol>(imported, name).FirstOrDefault(f => f.ExtensionMemberKind is ExtensionMemberKind.None or ExtensionMemberKind.ExtensionMethod) is { } function)
                    return BindCallWith(function, [], syntax.Arguments, syntax.TypeArguments, span, null);
                // An exported variable is called as a function value, so it must have a delegate
                // type.
                if (ExportsOf<VariableSymbol>(imported, name).FirstOrDefault() is { } variable)
                    return BindDelegateCall(new BoundVariable(variable, access.Span, variable.ResolvedType), syntax.Arguments, span);
                if (name.Length > 0) Error("SS3009", $"Module '{imported.Name}' has no exported function '{name}'.{Hint(name, imported.Exports.Select(SymbolName))}", nameToken.Span);
                return BindError(syntax.Arguments, span);
            }
            if (target.Type is { } type)
            {
                var method = FindMethod(type, name);
                // Static methods declared on the type win over static method extensions with the
                // same name.
                if (method is { IsStatic: true }) return BindCallWith(method, [], syntax.Arguments, syntax.TypeArguments, span, null);
                if (FindStatic(ExtensionMemberKind.StaticMethod, type.Name, name) is { } staticMethod)
                    return BindCallWith(staticMethod, [], syntax.Arguments, syntax.TypeArguments, span, null);
                // An instance method called through the type name gets SS3008, while an unknown
                // name gets SS3009 with hints.
                if (method is not null) Error("SS3008", $"'{name}' is an instance method of '{type.Name}'; call it on an object.", nameToken.Span);
                else if (name.Length > 0) Error("SS3009", $"Type '{type.Name}' has no member '{name}'.{Hint(name, MemberNames(TypeSymbol.User(type)))}", nameToken.Span);
                return BindError(syntax.Arguments, span);
            }
            var members = StandardLibrary.Members(target.Namespace!).ToList();
            // Only function entries of the namespace are callable; calling a namespace constant
            // ends in SS3009.
            if (members.FirstOrDefault(m => m.Kind == StandardApiKind.Function && comparer.Equals(m.Name, name)) is { } api)
                return BindBuiltin(api, null, syntax.Arguments, span);
            if (name.Length > 0) Error("SS3009", $"Namespace '{target.Namespace}' has no function '{name}'.{Hint(name, members.Select(m => m.Name))}", nameToken.Span);
            return BindError(syntax.Arguments, span);
        }
        var receiver = BindValue(access.Target);
        if (access.IsConditional) return BindConditional(receiver, payload => BindMethodOn(payload, nameToken, syntax, span), syntax.Span);
        return BindMethodOn(receiver, nameToken, syntax, span);
    }

    private BoundExpression BindMethodOn(BoundExpression receiver, SyntaxToken nameToken, CallExpressionSyntax syntax, SourceSpan span)
    {
        var name = nameToken.Text;
        var type = receiver.ResolvedType;
        var arguments = syntax.Arguments;
        if (IsError(type) || name.Length == 0) return BindError(arguments, span);
        if (type.Kind == SemanticType.Optional)
        {
            Error("SS3020", $"A value of type '{type}' may be null; use '?.' to call '{name}'.", nameToken.Span);
            return BindError(arguments, span);
        }
        if (type.UserType is { } user)
        {
            // Interface members are bound only when the receiver's type is itself an interface.
            // Their parameter and return types are specialised with the receiver's type arguments.
            if (user.Kind == UserTypeKind.Interface && FindInterfaceMember(user, name) is { } member)
            {
                var map = TypeArguments(type);
                var bound = BindConvertedArguments(arguments, member.ParameterTypes.Select(p => Substitute(p, map)).ToArray(), $"'{member.DeclaringType.Name}.{member.Name}'", span);
                return new BoundInterfaceCall(receiver, member, bound, span, Substitute(member.ReturnType, map));
            }
            if (FindMethod(user, name) is { } method)
            {
                // Private methods report SS3017 but are still bound, so the call keeps its return
                // type.
                if (method.Access == AccessModifier.Private && !InsideType(method.DeclaringType!))
                    Error("SS3017", $"Method '{name}' of '{method.DeclaringType!.Name}' is private.", nameToken.Span);
                // A static method called through an instance drops the receiver. An instance
                // method takes it as the first bound argument, and the receiver's type arguments
                // seed inference.
                return method.IsStatic ? BindCallWith(method, [], arguments, syntax.TypeArguments, span, null)
                    : BindCallWith(method, [receiver], arguments, syntax.TypeArguments, span, TypeArguments(type));
            }
            // A stored member of delegate type, such as a callback field, is read first and then
            // called. Its span runs from the receiver to the name.
            if (FindStoredMember(user, name) is { } stored && Substitute(stored.Type, TypeArguments(type)).Kind == SemanticType.Delegate)
                return BindDelegateCall(BindMemberOn(receiver, nameToken, Span(receiver.Span, nameToken.Span)), arguments, span);
        }
        if (FindExtension(ExtensionMemberKind.ExtensionMethod, name, type) is { } extension)
            return BindCallWith(extension, [receiver], arguments, syntax.TypeArguments, span, null);
        if (FindReceiverFunction(type, name) is { } receiverFunction)
            return BindCallWith(receiverFunction, [receiver], arguments, syntax.TypeArguments, span, null);
        // Only collection and quantity built-ins take a method-call form; the receiver becomes
        // their first argument, so `xs.push(3)` binds like `push(xs, 3)`.
        if (FindBuiltin(name) is { Operation: CollectionOperation or QuantityOperation } api)
            return BindBuiltin(api, receiver, arguments, span);
        Error("SS3009", $"Type '{type}' has no member '{name}'.{Hint(name, MemberNames(type))}", nameToken.Span);
        return BindError(arguments, span);
    }

    /// <summary>
    /// Binds a call of a declared function: `pre` holds arguments bound already (receivers).
    /// </summary>
    private BoundExpression BindCallWith(FunctionSymbol function, IReadOnlyList<BoundExpression> pre, IReadOnlyList<ExpressionSyntax> arguments, IReadOnlyList<TypeSyntax> typeArguments, SourceSpan span, Dictionary<string, TypeSymbol>? map)
    {
        // The map is copied so that inference here never changes the caller's dictionary. The copy
        // also uses this binder's comparer for type-parameter names.
        map = map is null ? new(comparer) : new(map, comparer);
        if (typeArguments.Count > 0)
        {
            var names = function.TypeParameters.Keys.ToList();
            // A type-argument count mismatch is reported, and Zip then pairs only as many names
            // and arguments as both lists hold.
            if (typeArguments.Count != names.Count)
                Error("SS3003", $"Function '{DisplayName(function)}' takes {names.Count} type argument(s), not {typeArguments.Count}.", span);
            foreach (var (name, syntax) in names.Zip(typeArguments)) map[name] = BindType(syntax);
        }
        // Receivers are unified against the leading parameters before the other arguments are
        // bound, so a type parameter fixed by the receiver already shapes the expected types of
        // later arguments.
        for (int i = 0; i < pre.Count && i < function.Parameters.Count; i++) Unify(function.Parameters[i].ResolvedType, pre[i].ResolvedType, map);
        var returnType = ReturnTypeOf(function);
        var bound = BindArguments(function, pre.Count, pre, arguments, map, span, $"Function '{DisplayName(function)}'");
        // Type parameters still unresolved after inference stay in the substituted return type.
        return new BoundFunctionCall(function, bound, span, Substitute(returnType, map));
    }

    /// <summary>
    /// Binds the arguments after the first `skip` parameters, infers type parameters and converts.
    /// </summary>
    private List<BoundExpression> BindArguments(FunctionSymbol function, int skip, IReadOnlyList<BoundExpression> pre, IReadOnlyList<ExpressionSyntax> arguments, Dictionary<string, TypeSymbol> map, SourceSpan span, string what)
    {
        var parameters = function.Parameters;
        var bound = new List<BoundExpression>();
        for (int i = 0; i < arguments.Count; i++)
        {
            // Argument i fills parameter skip+i, and extra arguments have no declared type.
            var declared = skip + i < parameters.Count ? parameters[skip + i].ResolvedType : null;
            var expected = declared is null ? null : Substitute(declared, map);
            // An expected type is passed only when it is fully concrete. For example, with `f<T>(T
            // a, List<T> b)` called as `f(1, xs)`, the first argument binds without expectation
            // and sets T to int, so the second is bound against `List<int>`.
            var argument = BindValue(arguments[i], expected is not null && !ContainsTypeParameter(expected) ? expected : null);
            if (declared is not null) Unify(declared, argument.ResolvedType, map);
            bound.Add(argument);
        }
        int count = parameters.Count - skip;
        // The count is checked after every argument is bound, so argument diagnostics are never
        // lost to an arity error.
        if (arguments.Count != count) Error("SS3003", $"{what} expects {count} argument(s) but got {arguments.Count}.", span);
        // Only inferred or explicit type parameters are checked against constraints; unbound ones
        // produce no SS3013.
        foreach (var (name, constraint) in function.TypeParameters)
            if (map.TryGetValue(name, out var actual) && !Satisfies(actual, constraint))
                Error("SS3013", $"Type '{actual}' does not satisfy the constraint '{constraint}' of type parameter '{name}' of '{DisplayName(function)}'.", span);
        // Pre-bound receivers are copied as they are, with no conversion.
        var result = new List<BoundExpression>(pre);
        for (int i = 0; i < bound.Count; i++)
        {
            var target = skip + i < parameters.Count ? Substitute(parameters[skip + i].ResolvedType, map) : null;
            // An argument is converted only when its parameter type is fully concrete after
            // substitution; extra arguments and still-generic targets keep their bound form.
            result.Add(target is null || ContainsTypeParameter(target) ? bound[i] : Convert(bound[i], target));
        }
        return result;
    }

    /// <summary>
    /// The built-in type a type keyword used as a callee converts to: `int(x)`, `string(x)`.
    /// </summary>
    private static TypeSymbol? ConversionTarget(SyntaxToken token) =>
        token.Kind is TokenKind.VoidKeyword or TokenKind.UnitKeyword ? null : KeywordType(token);

    /// <summary>
    /// `int(x)`, `double(x)`, `string(x)`, ...: an explicit conversion (strings are parsed at run
    /// time).
    /// </summary>
    private BoundExpression BindConversionCall(TypeSymbol target, CallExpressionSyntax syntax)
    {
        // A conversion takes exactly one argument; on any other count, the arguments are only
        // bound for their diagnostics.
        if (syntax.Arguments.Count != 1)
        {
            Error("SS3003", $"'{target}(...)' expects 1 argument but got {syntax.Arguments.Count}.", syntax.Span);
            return BindError(syntax.Arguments, syntax.Span);
        }
        var value = BindValue(syntax.Arguments[0]);
        var type = value.ResolvedType;
        // The rules are: an error type passes; anything converts to or from string; a numeric or
        // bool target accepts numeric, bool or dimensionless real values; and a numeric target
        // accepts an enum. For example, `int(true)` is valid, while `double(3 km)` is not, because
        // its dimension is not none.
        bool valid = IsError(type) || target.Kind == SemanticType.String || type.Kind == SemanticType.String
            || (target.IsNumeric || target.Kind == SemanticType.Bool) && (type.IsNumeric || type.Kind == SemanticType.Bool || type.Kind == SemanticType.Real && type.Dimension.IsNone)
            || target.IsNumeric && type.UserType?.Kind == UserTypeKind.Enum;
        if (!valid) Error("SS3001", $"Cannot convert a value of type '{type}' to '{target}'.", syntax.Arguments[0].Span);
        // The conversion node is returned even after an error, so the expression keeps the
        // requested type.
        return new BoundConversion(value, syntax.Span, target);
    }

    private BoundExpression BindBuiltin(StandardApi api, BoundExpression? receiver, IReadOnlyList<ExpressionSyntax> syntaxArguments, SourceSpan span)
    {
        var name = api.Name;
        // A receiver counts as an argument, so `xs.len()` has a count of 1.
        int count = syntaxArguments.Count + (receiver is null ? 0 : 1);
        bool Arity(int min, int max)
        {
            if (count >= min && count <= max) return true;
            Error("SS3003", $"'{name}' expects {(min == max ? min.ToString() : $"{min} to {max}")} argument(s) but got {count}.", span);
            return false;
        }
        // Each call binds the syntax arguments again, so each path below calls it at most once.
        List<BoundExpression> Arguments() => (receiver is null ? [] : new List<BoundExpression> { receiver }).Concat(syntaxArguments.Select(a => BindValue(a))).ToList();
        BoundExpression Wrong(BoundExpression argument, string needed)
        {
            // Arguments that are already error-typed get no second message, and the argument is
            // returned unchanged.
            if (!IsError(argument.ResolvedType)) Error("SS3001", $"'{name}' needs {needed}, not '{argument.ResolvedType}'.", argument.Span);
            return argument;
        }
        switch (api.Operation)
        {
            case null when name == "print":
                // print checks neither arity nor argument types.
                return new BoundPrintCall(Arguments(), span, TypeSymbol.Unit);
            case null when name == "jacobian":
            {
                var arguments = Arguments();
                if (!Arity(1, 1)) return new BoundError(span, TypeSymbol.Matrix(TypeSymbol.Double));
                // The single argument must itself bind to a user-function call; the result is
                // always a matrix of double, even on failure.
                if (arguments[0] is BoundFunctionCall call) return new BoundJacobianCall(call, span, TypeSymbol.Matrix(TypeSymbol.Double));
                Wrong(arguments[0], "a call of a user function, such as jacobian(f(x, y))");
                return new BoundError(span, TypeSymbol.Matrix(TypeSymbol.Double));
            }
            case null when name == "nonlinearSolve":
            {
                // On a wrong count, the arguments are bound only for their diagnostics.
                if (!Arity(4, 4)) { Arguments(); return new BoundError(span, TypeSymbol.Error); }
                var call = receiver ?? BindValue(syntaxArguments[0]);
                // Without a receiver, the first syntax argument is the call, so the three
                // remaining ones are always the absolute tolerance, the relative tolerance and the
                // iteration limit.
                var rest = syntaxArguments.Skip(receiver is null ? 1 : 0).ToArray();
                var absolute = BindConverted(rest[0], TypeSymbol.Double);
                var relative = BindConverted(rest[1], TypeSymbol.Double);
                var iterations = BindConverted(rest[2], TypeSymbol.Int);
                // The call must pass exactly one argument, the starting value, and the solve's
                // result has that argument's type.
                if (call is BoundFunctionCall { Arguments.Count: 1 } function)
                    return new BoundNonlinearSolveCall(function, absolute, relative, iterations, span, function.Arguments[0].ResolvedType);
                Wrong(call, "a call of a one-parameter user function, such as nonlinearSolve(f(x0), 1e-9, 1e-9, 50)");
                return new BoundError(span, TypeSymbol.Error);
            }
            case MathOperation operation:
            {
                var arguments = Arguments();
                // A wrong count or an error-typed argument still yields a math call of type
                // double, which keeps later type checks quiet.
                if (!Arity(1, 1) || IsError(arguments[0].ResolvedType)) return new BoundMathCall(operation, arguments.FirstOrDefault() ?? new BoundError(span, TypeSymbol.Error), span, TypeSymbol.Double);
                var argument = arguments[0];
                var type = argument.ResolvedType;
                if (type.Kind == SemanticType.Real && !type.Dimension.IsNone)
                {
                    var d = type.Dimension;
                    if (operation == MathOperation.Abs) return new BoundMathCall(operation, argument, span, type);
                    // Square root halves even dimension exponents; for example, an area with
                    // length exponent 2 gives a length with exponent 1, while a length gives
                    // SS3006.
                    if (operation == MathOperation.SquareRoot && new[] { d.Length, d.Mass, d.Time, d.Current, d.Temperature, d.Amount, d.Luminosity }.All(e => e % 2 == 0))
                        return new BoundMathCall(operation, argument, span, TypeSymbol.Real(new Dimension(d.Length / 2, d.Mass / 2, d.Time / 2, d.Current / 2, d.Temperature / 2, d.Amount / 2, d.Luminosity / 2)));
                    Error("SS3006", $"'{name}' needs a dimensionless argument{(operation == MathOperation.SquareRoot ? " or one whose dimension exponents are even" : "")}, not '{type}'.", argument.Span);
                    return new BoundMathCall(operation, argument, span, TypeSymbol.Error);
                }
                // abs of an integer keeps its integer type instead of widening to double.
                if (operation == MathOperation.Abs && type.IsInteger) return new BoundMathCall(operation, argument, span, type);
                // Numeric arguments are converted to double, while dimensionless reals and numeric
                // type parameters pass through as they are; the result is double in every case.
                if (type.IsNumeric || type.Kind == SemanticType.Real || IsNumericParameter(type))
                    return new BoundMathCall(operation, type.IsNumeric ? Convert(argument, TypeSymbol.Double) : argument, span, TypeSymbol.Double);
                return new BoundMathCall(operation, Wrong(argument, "a number"), span, TypeSymbol.Double);
            }
            case CollectionOperation operation: return BindCollectionCall(operation, name, Arguments(), Arity, span);
            case QuantityOperation operation:
            {
                // inUnit takes two arguments and every other quantity operation takes one; on a
                // mismatch, the arguments are bound only for diagnostics.
                if (!Arity(operation == QuantityOperation.InUnit ? 2 : 1, operation == QuantityOperation.InUnit ? 2 : 1))
                    return new BoundQuantityCall(operation, BindError(syntaxArguments, span), null, span, TypeSymbol.Double);
                // A plain number is accepted as a quantity as well as a real.
                var quantity = receiver ?? BindValue(syntaxArguments[0]);
                if (quantity.ResolvedType.Kind is not (SemanticType.Real or SemanticType.Error) && !quantity.ResolvedType.IsNumeric) Wrong(quantity, "a quantity such as 3 km");
                if (operation == QuantityOperation.Magnitude) return new BoundQuantityCall(operation, quantity, null, span, TypeSymbol.Double);
                // The unit is always the last syntax argument, which is also the only one in the
                // method form `q.inUnit(km)`.
                var unit = BindUnitArgument(syntaxArguments[^1]);
                // Dimensions are compared only when the quantity is a real; for example, `inUnit(3
                // km, s)` reports SS3006, while a plain number is not checked.
                if (unit is not null && quantity.ResolvedType.Kind == SemanticType.Real && quantity.ResolvedType.Dimension != unit.Dimension)
                    Error("SS3006", $"Dimension mismatch: cannot express a quantity in {quantity.ResolvedType.Dimension} in '{unit.Symbol}' ({unit.Dimension}).", syntaxArguments[^1].Span);
                return new BoundQuantityCall(operation, quantity, unit, span, TypeSymbol.Double);
            }
            case IoOperation operation:
            {
                var arguments = Arguments();
                // A null parameter entry means that position is left unconverted. The fallback row
                // applies to every other IoOperation: a string stream, then an argument of any
                // type, returning unit.
                var (parameters, result) = operation switch
                {
                    IoOperation.ReadLine => (Array.Empty<TypeSymbol?>(), TypeSymbol.String),
                    IoOperation.ReadText => ([TypeSymbol.String], TypeSymbol.String),
                    IoOperation.WriteText => ([TypeSymbol.String, TypeSymbol.String], TypeSymbol.Unit),
                    IoOperation.OpenFile => ([TypeSymbol.String], TypeSymbol.Stream(TypeSymbol.String)),
                    _ => (new TypeSymbol?[] { TypeSymbol.Stream(TypeSymbol.String), null }, TypeSymbol.Unit),
                };
                // A wrong count is reported, but the node is still built; conversion covers only
                // positions that have a declared type.
                Arity(parameters.Length, parameters.Length);
                var converted = arguments.Select((a, i) => i < parameters.Length && parameters[i] is { } p ? Convert(a, p) : a).ToArray();
                return new BoundIoCall(operation, converted, span, result);
            }
            case DataOperation operation:
            {
                var arguments = Arguments();
                Arity(operation == DataOperation.ReadCsv ? 1 : 2, operation == DataOperation.ReadCsv ? 1 : 2);
                // The first argument, the file path, is always converted to string.
                if (arguments.Count > 0) arguments[0] = Convert(arguments[0], TypeSymbol.String);
                // WriteCsv rows must be a matrix, or an array or list whose elements are arrays,
                // lists, vectors, tuples or error-typed.
                if (operation == DataOperation.WriteCsv && arguments.Count > 1 && arguments[1].ResolvedType is var rows
                    && !(rows.Kind == SemanticType.Matrix || rows.Kind is SemanticType.Array or SemanticType.List && rows.ElementType!.Kind is SemanticType.Array or SemanticType.List or SemanticType.Vector or SemanticType.Tuple or SemanticType.Error))
                    Wrong(arguments[1], "rows: a 2-D array");
                return new BoundDataCall(operation, arguments, span, operation == DataOperation.ReadCsv ? TypeSymbol.Array(TypeSymbol.Array(TypeSymbol.String)) : TypeSymbol.Unit);
            }
            case HeterogeneousOperation operation:
            {
                var arguments = Arguments();
                Arity(2, 2);
                // Error types satisfy both shape tests, so an earlier failure does not add a
                // second message.
                bool IsVector(TypeSymbol t) => IsError(t) || t.Kind is SemanticType.Vector or SemanticType.Array or SemanticType.List && (t.ElementType!.IsNumeric || IsError(t.ElementType));
                bool IsMatrix(TypeSymbol t) => IsError(t) || t.Kind == SemanticType.Matrix || t.Kind == SemanticType.Array && IsVector(t.ElementType!);
                for (int i = 0; i < arguments.Count; i++)
                {
                    // DenseMatrixMultiply requires both arguments to be matrices,
                    // DenseMatrixVector requires only its first, and the other operations require
                    // vectors.
                    bool matrix = operation == HeterogeneousOperation.DenseMatrixMultiply || operation == HeterogeneousOperation.DenseMatrixVector && i == 0;
                    if (matrix ? !IsMatrix(arguments[i].ResolvedType) : !IsVector(arguments[i].ResolvedType)) Wrong(arguments[i], matrix ? "a matrix" : "a vector or a number array");
                }
                var first = arguments.FirstOrDefault()?.ResolvedType ?? TypeSymbol.Error;
                var last = arguments.LastOrDefault()?.ResolvedType ?? TypeSymbol.Error;
                // VectorSum keeps the first vector's length when it is a Vector and otherwise
                // returns a double array. DenseMatrixVector returns a vector only when its last
                // argument is one.
                var result = operation switch
                {
                    HeterogeneousOperation.VectorSum => first.Kind == SemanticType.Vector ? TypeSymbol.Vector(TypeSymbol.Double, first.Shape[0]) : TypeSymbol.Array(TypeSymbol.Double),
                    HeterogeneousOperation.VectorDot => TypeSymbol.Double,
                    HeterogeneousOperation.DenseMatrixVector => last.Kind == SemanticType.Vector ? TypeSymbol.Vector(TypeSymbol.Double) : TypeSymbol.Array(TypeSymbol.Double),
                    _ => TypeSymbol.Matrix(TypeSymbol.Double),
                };
                return new BoundHeterogeneousCall(operation, arguments, span, result);
            }
            case GpuQueryOperation operation:
                Arity(0, 0);
                // GPU queries take no arguments; GpuAvailable is a bool and every other query is
                // an int.
                return new BoundGpuQuery(operation, Arguments(), span, operation == GpuQueryOperation.GpuAvailable ? TypeSymbol.Bool : TypeSymbol.Int);
            default:
                // This branch catches built-ins that have no operation and are not print, jacobian
                // or nonlinearSolve.
                Error("SS3009", $"The built-in '{name}' cannot be called here.", span);
                return BindError(syntaxArguments, span);
        }
    }

    private BoundExpression BindCollectionCall(CollectionOperation operation, string name, List<BoundExpression> arguments, Func<int, int, bool> arity, SourceSpan span)
    {
        // Push, Contains and Remove take the collection plus one value; every other operation
        // takes only the collection.
        int needed = operation is CollectionOperation.Push or CollectionOperation.Contains or CollectionOperation.Remove ? 2 : 1;
        // Pop, Sum, Min and Max start with an error type and receive the element type only after
        // validation passes.
        var result = operation switch
        {
            CollectionOperation.Len => TypeSymbol.Int,
            CollectionOperation.Contains or CollectionOperation.Remove => TypeSymbol.Bool,
            CollectionOperation.Push or CollectionOperation.Sort or CollectionOperation.Reverse => TypeSymbol.Unit,
            _ => TypeSymbol.Error,
        };
        // When the arity fails, the node keeps its provisional result type.
        if (!arity(needed, needed)) return new BoundCollectionCall(operation, arguments, span, result);
        var collection = arguments[0].ResolvedType;
        if (IsError(collection)) return new BoundCollectionCall(operation, arguments, span, result);
        var element = ElementOf(collection);
        // Every operation not listed, such as Sum, Min or Max, needs an array, list, set or vector
        // whose elements are numeric, dimensioned reals, numeric type parameters or error-typed.
        bool valid = operation switch
        {
            CollectionOperation.Len => IsCollection(collection),
            CollectionOperation.Push or CollectionOperation.Pop or CollectionOperation.Sort or CollectionOperation.Reverse => collection.Kind is SemanticType.Array or SemanticType.List,
            CollectionOperation.Contains => collection.Kind is SemanticType.Array or SemanticType.List or SemanticType.Set or SemanticType.String or SemanticType.Vector,
            CollectionOperation.Remove => collection.Kind is SemanticType.Array or SemanticType.List or SemanticType.Set,
            _ => collection.Kind is SemanticType.Array or SemanticType.List or SemanticType.Set or SemanticType.Vector
                && (element!.IsNumeric || element.Kind == SemanticType.Real || IsNumericParameter(element) || IsError(element)),
        };
        if (!valid)
        {
            Error("SS3001", $"'{name}' cannot be applied to a value of type '{collection}'.", arguments[0].Span);
            return new BoundCollectionCall(operation, arguments, span, result);
        }
        // The value argument is converted to the element type; for example, `push(xs, 3)` on a
        // list of double converts 3 to double.
        if (needed == 2) arguments[1] = Convert(arguments[1], element!);
        if (operation is CollectionOperation.Pop or CollectionOperation.Sum or CollectionOperation.Min or CollectionOperation.Max) result = element!;
        return new BoundCollectionCall(operation, arguments, span, result);
    }

    /// <summary>
    /// The unit named by the second argument of `inUnit(q, km)` (also `km/h`, `m^2` or "km").
    /// </summary>
    private UnitSymbol? BindUnitArgument(ExpressionSyntax syntax)
    {
        if (syntax is LiteralExpressionSyntax { Value: string text })
        {
            // A quoted unit must name a known unit exactly; otherwise SS3019 is reported and null
            // is returned.
            if (FindUnit(text) is { } named) return named;
            Error("SS3019", $"Unknown unit '{text}'.", syntax.Span);
            return null;
        }
        // A bare identifier is tried as a unit name first; if it is not one, it goes to expression
        // evaluation like `km/h`.
        if (syntax is NameExpressionSyntax name && FindUnit(name.Identifier.Text) is { } unit) return unit;
        // An evaluated unit expression gets its symbol text rebuilt from the syntax, and a failed
        // evaluation returns null without a diagnostic from this method.
        return EvaluateUnit(syntax) is { } value ? new UnitSymbol(UnitText(syntax), value.Dimension, value.Factor) : null;
    }

    /// <summary>
    /// The text is rebuilt from the syntax tree: `km/h` gives "km/h", parentheses are kept, and a
    /// quantity literal with terms m^2 and s^-1 and number 3 gives "3 m^2*s^-1". Any other syntax
    /// gives "?".
    /// </summary>
    private static string UnitText(ExpressionSyntax syntax) => syntax switch
    {
        NameExpressionSyntax name => name.Identifier.Text,
        LiteralExpressionSyntax literal => literal.Token.Text,
        ParenthesizedExpressionSyntax inner => "(" + UnitText(inner.Expression) + ")",
        BinaryExpressionSyntax binary => UnitText(binary.Left) + binary.OperatorToken.Text + UnitText(binary.Right),
        QuantityLiteralExpressionSyntax quantity => quantity.NumberToken.Text + " " + string.Join("*", quantity.Terms.Select(t => t.Name.Text + (t.Power == 1 ? "" : "^" + t.Power))),
        _ => "?",
    };
}
