/*
 * Types: resolving written types, element types of containers, implicit conversions (numeric
 * widening, T to T? and Result, derived to base type, arrays to vectors and matrices), common types
 * of several values, and generic type parameters (unification, substitution, constraints).
 */
namespace SS.Compiler;

internal sealed partial class Binder
{
    /// <summary>
    /// Null counts as an error type too, so callers need no separate null check. Most checks below
    /// treat an error on either side as fitting, so one earlier error does not set off further
    /// diagnostics.
    /// </summary>
    private static bool IsError(TypeSymbol? type) => type is null || type.Kind == SemanticType.Error;

    /// <summary>
    /// What an Optional holds, or a Result on success; any other type itself.
    /// </summary>
    private static TypeSymbol Payload(TypeSymbol type) => type.Kind switch
    {
        SemanticType.Optional => type.ElementType!,
        SemanticType.Result => type.ElementTypes[0],
        _ => type,
    };

    /// <summary>
    /// The type of one element of a container, as a loop or an index reads it: a row of a matrix, a
    /// one-character string of a string; null for a type that holds no elements.
    /// </summary>
    private static TypeSymbol? ElementOf(TypeSymbol type) => type.Kind switch
    {
        SemanticType.Array or SemanticType.List or SemanticType.Set or SemanticType.Vector or SemanticType.Range or SemanticType.Stream => type.ElementType,
        SemanticType.String => TypeSymbol.String,
        SemanticType.Matrix => TypeSymbol.Array(type.ElementType!),
        SemanticType.Tensor => type.Shape.Count > 1 ? TypeSymbol.Tensor(type.ElementType!, type.Shape.Skip(1).ToArray()) : type.ElementType,
        _ => null,
    };

    /// <summary>
    /// Resolves a written type. If the syntax lists tuple elements, each is bound recursively into
    /// a tuple; otherwise it is a named type. The result is then wrapped once per array rank and
    /// finally in Optional if marked nullable. Example: `int[][]?` becomes
    /// Optional(Array(Array(Int))).
    /// </summary>
    private TypeSymbol BindType(TypeSyntax syntax)
    {
        TypeSymbol type = syntax.TupleElements.Count > 0 ? TypeSymbol.Tuple(syntax.TupleElements.Select(BindType).ToArray()) : NamedType(syntax);
        // Stops before wrapping, because IsError only looks at the outer kind. An array or
        // Optional around Error would no longer count as an error.
        if (IsError(type)) return TypeSymbol.Error;
        for (int i = 0; i < syntax.ArrayRank; i++) type = TypeSymbol.Array(type);
        // Array ranks are applied before the nullable mark, so `int[]?` is an optional array. A
        // nullable mark on a type that is already Optional adds no second layer.
        return syntax.IsNullable && type.Kind != SemanticType.Optional ? TypeSymbol.Optional(type) : type;
    }

    /// <summary>
    /// The type a built-in type keyword names; null for any other token.
    /// </summary>
    private static TypeSymbol? KeywordType(SyntaxToken token) => token.Kind switch
    {
        TokenKind.IntKeyword => TypeSymbol.Int,
        TokenKind.LongKeyword => TypeSymbol.Long,
        TokenKind.FloatKeyword => TypeSymbol.Float,
        TokenKind.DoubleKeyword => TypeSymbol.Double,
        TokenKind.F32Keyword => TypeSymbol.Float32,
        TokenKind.F64Keyword => TypeSymbol.Float64,
        TokenKind.DecimalKeyword => TypeSymbol.Decimal,
        TokenKind.BoolKeyword => TypeSymbol.Bool,
        TokenKind.StringKeyword => TypeSymbol.String,
        TokenKind.VoidKeyword or TokenKind.UnitKeyword => TypeSymbol.Unit,
        _ => null,
    };

    /// <summary>
    /// Lookup order is keyword tokens, then the current type parameters, then FindUserType, then
    /// built-in names. The first match wins, so a type parameter or user type of the same name
    /// hides a built-in one.
    /// </summary>
    private TypeSymbol NamedType(TypeSyntax syntax)
    {
        var token = syntax.NameToken;
        var simple = KeywordType(token);
        if (simple is not null) return simple;
        var name = token.Text;
        // An empty name yields Error without reporting a diagnostic here.
        if (name.Length == 0) return TypeSymbol.Error;
        // Type arguments are bound before any lookup, so their own errors are reported even when
        // the name turns out to be a type parameter, which ignores them.
        var arguments = syntax.TypeArguments.Select(BindType).ToArray();
        if (typeParameters.TryGetValue(name, out var parameter)) return parameter;
        if (FindUserType(name) is { } user)
        {
            // A generic user type written without arguments is accepted only inside its own
            // declaration (currentType). Any other count mismatch is SS3005. Example: inside
            // `Box<T>`, `Box` is allowed; elsewhere it has 0 arguments against 1 and fails.
            if (arguments.Length != user.TypeParameters.Count && !(arguments.Length == 0 && user == currentType))
            {
                Error("SS3005", $"Type '{user.Name}' takes {user.TypeParameters.Count} type argument(s), not {arguments.Length}.", syntax.Span);
                return TypeSymbol.Error;
            }
            // With no arguments, a generic type inside its own declaration binds through SelfType.
            // A non-generic user type gets TypeSymbol.User with an empty argument list.
            return arguments.Length == 0 && user.TypeParameters.Count > 0 ? SelfType(user) : TypeSymbol.User(user, arguments);
        }
        // Built-in types return Error silently when an argument is an error, since that argument
        // was already reported when it was bound.
        if (arguments.Any(IsError)) return TypeSymbol.Error;
        // `count` is the exact number of type arguments required, and a negative count means one
        // or more. Defaults apply only when no arguments are written. Examples: `Vector` becomes
        // Vector(Double) and `Func<int, string>` becomes a delegate from Int returning String.
        // `Func` alone fails because it has no defaults. `Action` alone becomes a parameterless
        // delegate returning Unit.
        TypeSymbol? Generic(int count, Func<TypeSymbol[], TypeSymbol> make, TypeSymbol[]? defaults = null)
        {
            if (arguments.Length == 0 && defaults is not null) return make(defaults);
            if (arguments.Length == count || count < 0 && arguments.Length > 0) return make(arguments);
            Error("SS3005", $"Type '{name}' takes {(count < 0 ? "at least 1" : count.ToString())} type argument(s), not {arguments.Length}.", syntax.Span);
            return TypeSymbol.Error;
        }
        // BuiltInTypeName returns the list's own spelling of a name that the comparer matches. The
        // switch can therefore test exact spellings whatever matching the comparer allows. `Type`
        // ignores any written arguments.
        var builtIn = BuiltInTypeName(name) switch
        {
            "List" => Generic(1, a => TypeSymbol.List(a[0])),
            "Set" => Generic(1, a => TypeSymbol.Set(a[0])),
            "Optional" => Generic(1, a => TypeSymbol.Optional(a[0])),
            "Stream" => Generic(1, a => TypeSymbol.Stream(a[0]), [TypeSymbol.String]),
            "Range" => Generic(1, a => TypeSymbol.Range(a[0]), [TypeSymbol.Int]),
            "Vector" => Generic(1, a => TypeSymbol.Vector(a[0]), [TypeSymbol.Double]),
            "Matrix" => Generic(1, a => TypeSymbol.Matrix(a[0]), [TypeSymbol.Double]),
            "Tensor" => Generic(1, a => TypeSymbol.Tensor(a[0], []), [TypeSymbol.Double]),
            "Result" => Generic(2, a => TypeSymbol.Result(a[0], a[1])),
            "Func" => Generic(-1, a => TypeSymbol.Delegate(a[..^1], a[^1])),
            "Action" => Generic(-1, a => TypeSymbol.Delegate(a, TypeSymbol.Unit), []),
            "Type" => TypeSymbol.TypeType,
            "unit" or "void" => TypeSymbol.Unit,
            "string" => TypeSymbol.String,
            "bool" => TypeSymbol.Bool,
            "int" => TypeSymbol.Int,
            "long" => TypeSymbol.Long,
            "double" => TypeSymbol.Double,
            "float" => TypeSymbol.Float,
            _ => null,
        };
        if (builtIn is not null) return builtIn;
        // Suggestions come from module types, type parameters and BuiltInTypeNames. `Range`,
        // `unit` and `void` are recognized but never suggested.
        Error("SS3005", $"Unknown type '{name}'.{Hint(name, module.Types.Keys.Concat(typeParameters.Keys).Concat(BuiltInTypeNames))}", token.Span);
        return TypeSymbol.Error;
    }

    /// <summary>
    /// Used for suggestions, and together with the extra names in BuiltInTypeName, for recognizing
    /// built-in types.
    /// </summary>
    private static readonly string[] BuiltInTypeNames = ["List", "Set", "Optional", "Stream", "Vector", "Matrix", "Tensor", "Result", "Func", "Action", "Type", "int", "long", "double", "float", "string", "bool"];

    /// <summary>
    /// Yields null for a name that no entry matches under the comparer.
    /// </summary>
    private string? BuiltInTypeName(string name) => BuiltInTypeNames.Concat(["Range", "unit", "void"]).FirstOrDefault(item => comparer.Equals(item, name));

    /// <summary>
    /// Widening order of numeric kinds; non-numeric kinds get -1. Kinds of equal rank, such as Int
    /// and UInt or Float and Float32, convert to each other under the rank test in IsImplicit.
    /// Example: Long (2) converts to Double (4), but Double does not convert to Long.
    /// </summary>
    private static int Rank(TypeSymbol type) => type.Kind switch
    {
        SemanticType.SByte or SemanticType.Byte or SemanticType.Short or SemanticType.UShort => 0,
        SemanticType.Int or SemanticType.UInt => 1,
        SemanticType.Long or SemanticType.ULong => 2,
        SemanticType.Half or SemanticType.Float16 or SemanticType.BFloat16 or SemanticType.Float or SemanticType.Float32 => 3,
        SemanticType.Double or SemanticType.Float64 => 4,
        SemanticType.Decimal => 5,
        _ => -1,
    };

    /// <summary>
    /// Ties keep `a`, so Wider(Int, UInt) is Int.
    /// </summary>
    private static TypeSymbol Wider(TypeSymbol a, TypeSymbol b) => Rank(b) > Rank(a) ? b : a;

    /// <summary>
    /// True when a value of type `from` may be used where `to` is expected (perhaps through a
    /// BoundConversion).
    /// </summary>
    private static bool IsImplicit(TypeSymbol from, TypeSymbol to)
    {
        if (IsError(from) || IsError(to) || from.Equals(to)) return true;
        switch (to.Kind)
        {
            case SemanticType.Optional:
                // Accepts null, any value converting to the payload, or an Optional whose payload
                // converts. By recursion, int converts to `double?`.
                return from.Kind == SemanticType.Null || IsImplicit(from, to.ElementType!) || from.Kind == SemanticType.Optional && IsImplicit(from.ElementType!, to.ElementType!);
            case SemanticType.Result:
                // A value fits a Result when it converts to either of its two element types.
                return IsImplicit(from, to.ElementTypes[0]) || IsImplicit(from, to.ElementTypes[1]);
            case SemanticType.UserType:
                // Null fits any user type except an enum. Otherwise the source must be assignable
                // to the target. Type arguments must also match, unless the target has none or the
                // source is a different user type whose arguments are not compared.
                return from.Kind == SemanticType.Null && to.UserType!.Kind != UserTypeKind.Enum
                    || from.UserType is { } user && user.IsAssignableTo(to.UserType!) && (to.TypeArguments.Count == 0 || from.TypeArguments.SequenceEqual(to.TypeArguments) || user != to.UserType);
            case SemanticType.Delegate:
                // Apart from identical types, which pass earlier, only null converts to a
                // delegate.
                return from.Kind == SemanticType.Null;
            case SemanticType.Real:
                // Quantities convert only within one dimension. Plain numbers convert only to a
                // dimensionless Real.
                return from.Kind == SemanticType.Real ? from.Dimension == to.Dimension : from.IsNumeric && to.Dimension.IsNone;
            case SemanticType.Vector or SemanticType.Matrix or SemanticType.Tensor:
                // Within one container kind, element types must be equal (no widening), and the
                // shape must fit.
                if (from.Kind == to.Kind) return from.ElementType!.Equals(to.ElementType) && ShapeFits(from.Shape, to.Shape);
                // Arrays widen into vectors and arrays of arrays into matrices, element by
                // element. Example: `int[]` fits Vector<double> and `int[][]` fits Matrix<double>.
                // A Tensor accepts only another Tensor.
                if (to.Kind == SemanticType.Vector) return from.Kind == SemanticType.Array && IsNumericWidening(from.ElementType!, to.ElementType!);
                if (to.Kind == SemanticType.Matrix) return from.Kind == SemanticType.Array && from.ElementType!.Kind == SemanticType.Array && IsNumericWidening(from.ElementType.ElementType!, to.ElementType!);
                return false;
            case SemanticType.Array:
                // The reverse direction allows no widening. A vector becomes an array of the same
                // element type, and a matrix becomes an array of arrays of the same element type.
                return from.Kind is SemanticType.Vector && from.ElementType!.Equals(to.ElementType)
                    || from.Kind == SemanticType.Matrix && to.ElementType!.Kind == SemanticType.Array && from.ElementType!.Equals(to.ElementType.ElementType);
            case SemanticType.Tuple:
                // Tuples must have the same arity, and each element must convert to its
                // counterpart.
                return from.Kind == SemanticType.Tuple && from.ElementTypes.Count == to.ElementTypes.Count && from.ElementTypes.Zip(to.ElementTypes).All(p => IsImplicit(p.First, p.Second));
        }
        // Reached by all target kinds not handled above. A numeric target accepts a numeric source
        // of equal or lower rank, or a dimensionless Real; every other target is refused.
        if (to.IsNumeric) return from.IsNumeric && Rank(from) <= Rank(to) || from.Kind == SemanticType.Real && from.Dimension.IsNone;
        return false;
    }

    private static bool IsNumericWidening(TypeSymbol from, TypeSymbol to) => from.Equals(to) || from.IsNumeric && to.IsNumeric && Rank(from) <= Rank(to);

    /// <summary>
    /// An empty target shape accepts any shape. Otherwise the ranks must match, and each target
    /// dimension must be negative (unknown) or equal. Example: [3] fits [-1], [3] does not fit [4],
    /// and [2,3] fits [].
    /// </summary>
    private static bool ShapeFits(IReadOnlyList<int> from, IReadOnlyList<int> to) =>
        to.Count == 0 || from.Count == to.Count && from.Zip(to).All(p => p.Second < 0 || p.First == p.Second);

    /// <summary>
    /// Binds an expression for a place of the given type, converting it (or reporting SS3001).
    /// </summary>
    private BoundExpression BindConverted(ExpressionSyntax syntax, TypeSymbol target) => Convert(BindExpression(syntax, target), target);

    /// <summary>
    /// Returns the expression unchanged when no conversion is needed, and wraps it in
    /// BoundConversion when one is implicit. Otherwise it reports an error and still returns the
    /// original, so binding can continue.
    /// </summary>
    private BoundExpression Convert(BoundExpression expression, TypeSymbol target)
    {
        var type = expression.ResolvedType;
        if (IsError(type) || IsError(target) || type.Equals(target)) return expression;
        // A Real of the same dimension, or a same-kind container with an equal element type and a
        // fitting shape, is used as it stands with no BoundConversion, even when the full types
        // differ.
        if (type.Kind == target.Kind && (type.Kind == SemanticType.Real && type.Dimension == target.Dimension
            || type.IsScientificContainer && type.ElementType!.Equals(target.ElementType) && ShapeFits(type.Shape, target.Shape))) return expression;
        if (IsImplicit(type, target)) return new BoundConversion(expression, expression.Span, target);
        // The diagnostic is chosen most specific first: a dimension mismatch, then a unit value,
        // then the general message.
        if (target.Kind == SemanticType.Real && type.Kind == SemanticType.Real)
            Error("SS3006", $"Dimension mismatch: expected a quantity in {target.Dimension}, but this is in {type.Dimension}.", expression.Span);
        else if (type.Kind == SemanticType.Unit)
            Error("SS3001", $"This expression has no value (its type is 'unit'); '{target}' is needed.", expression.Span);
        else
            Error("SS3001", $"Cannot convert a value of type '{type}' to '{target}'.", expression.Span);
        return expression;
    }

    /// <summary>
    /// One type all the given types convert to (numbers widen, null makes an Optional); null when
    /// none exists.
    /// </summary>
    private static TypeSymbol? CommonType(IEnumerable<TypeSymbol> types)
    {
        // Scans in order. Null is only noted and errors are skipped. A later type that converts to
        // the result keeps the result, and a result that converts to the later type gives way to
        // it. Two user types meet at CommonBase, and anything else means there is no common type.
        // Example: [Int, null, Double] gives Int, then Double, then Optional(Double).
        TypeSymbol? result = null;
        bool sawNull = false;
        foreach (var type in types)
        {
            if (type.Kind == SemanticType.Null) { sawNull = true; continue; }
            if (IsError(type)) continue;
            if (result is null || IsImplicit(type, result)) result ??= type;
            else if (IsImplicit(result, type)) result = type;
            else if (result.UserType is { } a && type.UserType is { } b && CommonBase(a, b) is { } common) result = TypeSymbol.User(common);
            else return null;
        }
        // Only nulls gives Null; no usable types at all gives Error.
        if (result is null) return sawNull ? TypeSymbol.Null : TypeSymbol.Error;
        // Wraps in Optional only when the result cannot already hold null. Optional, delegate and
        // non-enum user types can hold it.
        return sawNull && !IsImplicit(TypeSymbol.Null, result) ? TypeSymbol.Optional(result) : result;
    }

    /// <summary>
    /// Walks `a`'s base chain upward and returns the first ancestor that `b` is assignable to.
    /// Failing that, it returns the first of `a`'s Interfaces that `b` is assignable to, or null.
    /// </summary>
    private static UserTypeSymbol? CommonBase(UserTypeSymbol a, UserTypeSymbol b)
    {
        for (var type = a; type is not null; type = type.BaseType)
            if (b.IsAssignableTo(type)) return type;
        return a.Interfaces.Select(i => i.UserType).FirstOrDefault(i => i is not null && b.IsAssignableTo(i));
    }

    /// <summary>
    /// A default value for a declaration with a type and no initializer.
    /// </summary>
    private static BoundExpression DefaultValue(TypeSymbol type, SourceSpan span) => type.Kind switch
    {
        SemanticType.Int => new BoundLiteral(0, span, type),
        SemanticType.Long => new BoundLiteral(0L, span, type),
        SemanticType.Double or SemanticType.Float64 or SemanticType.Float or SemanticType.Float32 => new BoundConversion(new BoundLiteral(0.0, span, TypeSymbol.Double), span, type),
        SemanticType.Decimal => new BoundLiteral(0m, span, type),
        SemanticType.Bool => new BoundLiteral(false, span, type),
        SemanticType.String => new BoundLiteral("", span, type),
        SemanticType.Real => new BoundQuantityLiteral(0, span, type),
        SemanticType.Array or SemanticType.List or SemanticType.Set => new BoundArray([], span, type),
        SemanticType.Vector when type.Shape.Count == 1 && type.Shape[0] > 0 => new BoundArray(Enumerable.Repeat<BoundExpression>(new BoundLiteral(0.0, span, type.ElementType!), type.Shape[0]).ToArray(), span, type),
        SemanticType.Vector or SemanticType.Tensor => new BoundArray([], span, type),
        SemanticType.Matrix when type.Shape.All(x => x > 0) => new BoundArray(Enumerable.Range(0, type.Shape[0]).Select(_ =>
            (BoundExpression)new BoundArray(Enumerable.Repeat<BoundExpression>(new BoundLiteral(0.0, span, type.ElementType!), type.Shape[1]).ToArray(), span, TypeSymbol.Array(type.ElementType!))).ToArray(), span, type),
        SemanticType.Matrix => new BoundArray([], span, type),
        SemanticType.Tuple => new BoundArray(type.ElementTypes.Select(t => DefaultValue(t, span)).ToArray(), span, type),
        _ => new BoundLiteral(null, span, type),
    };

    /// <summary>
    /// Recurses through the element type, the element types (tuple members, delegate parameters,
    /// Result parts) and the type arguments.
    /// </summary>
    private static bool ContainsTypeParameter(TypeSymbol type) =>
        type.Kind == SemanticType.TypeParameter || type.ElementType is { } element && ContainsTypeParameter(element)
        || type.ElementTypes.Any(ContainsTypeParameter) || type.TypeArguments.Any(ContainsTypeParameter);

    /// <summary>
    /// Binds the type parameters in `declared` so that `actual` fits it; false on a conflict.
    /// </summary>
    private static bool Unify(TypeSymbol declared, TypeSymbol actual, Dictionary<string, TypeSymbol> map)
    {
        // Builds bindings in `map` and is shared across calls, so the order of arguments matters.
        if (IsError(actual) || IsError(declared)) return true;
        if (declared.Kind == SemanticType.TypeParameter)
        {
            // For a type parameter, null binds nothing. The first actual type is recorded. A later
            // type that converts to the binding keeps it, and one the binding converts to replaces
            // it. Example: Int, then Double gives T = Double, and then String is a conflict.
            if (actual.Kind == SemanticType.Null) return true;
            if (!map.TryGetValue(declared.ParameterName, out var existing)) { map[declared.ParameterName] = actual; return true; }
            if (IsImplicit(actual, existing)) return true;
            if (IsImplicit(existing, actual)) { map[declared.ParameterName] = actual; return true; }
            return false;
        }
        // Unify only binds parameters; a declared type without any is not checked against `actual`
        // here.
        if (!ContainsTypeParameter(declared)) return true;
        // A plain value given for `T?` or a Result is unified with the payload, so `int` binds T
        // to Int.
        if (declared.Kind is SemanticType.Optional or SemanticType.Result && actual.Kind != declared.Kind) return Unify(Payload(declared), actual, map);
        // Among vectors, matrices and arrays of differing kinds, the element types are unified.
        // For a Matrix declared and an array given, the inner element is used, falling back to the
        // element itself. Example: Matrix<T> with `int[][]` binds T to Int. Other kind mismatches
        // fail.
        if (declared.Kind != actual.Kind)
            return declared.Kind is SemanticType.Vector or SemanticType.Matrix or SemanticType.Array && actual.Kind is SemanticType.Vector or SemanticType.Array or SemanticType.Matrix
                && actual.ElementType is not null && Unify(declared.ElementType!, actual.Kind == SemanticType.Array && declared.Kind == SemanticType.Matrix ? actual.ElementType.ElementType ?? actual.ElementType : actual.ElementType, map);
        if (declared.ElementType is not null && actual.ElementType is not null && !Unify(declared.ElementType, actual.ElementType, map)) return false;
        // Element lists of different lengths are skipped rather than failing.
        if (declared.ElementTypes.Count == actual.ElementTypes.Count && !declared.ElementTypes.Zip(actual.ElementTypes).All(p => Unify(p.First, p.Second, map))) return false;
        // A derived user type passed for a generic base is accepted without binding anything.
        if (declared.UserType is not null && actual.UserType is { } user && user != declared.UserType)
        {
            // A derived type's base or interface with type arguments: use what the declaration names.
            return true;
        }
        // Type argument lists of different lengths are accepted without binding.
        return declared.TypeArguments.Count != actual.TypeArguments.Count || declared.TypeArguments.Zip(actual.TypeArguments).All(p => Unify(p.First, p.Second, map));
    }

    /// <summary>
    /// Rebuilds the type with mapped parameters replaced; unmapped parameters stay as they are.
    /// Vector and Matrix keep only their first one or two shape dimensions, with -1 where there are
    /// none.
    /// </summary>
    private static TypeSymbol Substitute(TypeSymbol type, IReadOnlyDictionary<string, TypeSymbol> map)
    {
        if (map.Count == 0 || !ContainsTypeParameter(type)) return type;
        TypeSymbol S(TypeSymbol item) => Substitute(item, map);
        return type.Kind switch
        {
            SemanticType.TypeParameter => map.TryGetValue(type.ParameterName, out var actual) ? actual : type,
            SemanticType.Array => TypeSymbol.Array(S(type.ElementType!)),
            SemanticType.List => TypeSymbol.List(S(type.ElementType!)),
            SemanticType.Set => TypeSymbol.Set(S(type.ElementType!)),
            SemanticType.Stream => TypeSymbol.Stream(S(type.ElementType!)),
            SemanticType.Range => TypeSymbol.Range(S(type.ElementType!)),
            SemanticType.Optional => TypeSymbol.Optional(S(type.ElementType!)),
            SemanticType.Result => TypeSymbol.Result(S(type.ElementTypes[0]), S(type.ElementTypes[1])),
            SemanticType.Tuple => TypeSymbol.Tuple(type.ElementTypes.Select(S).ToArray()),
            SemanticType.Vector => TypeSymbol.Vector(S(type.ElementType!), type.Shape.Count > 0 ? type.Shape[0] : -1),
            SemanticType.Matrix => TypeSymbol.Matrix(S(type.ElementType!), type.Shape.Count > 0 ? type.Shape[0] : -1, type.Shape.Count > 1 ? type.Shape[1] : -1),
            SemanticType.Tensor => TypeSymbol.Tensor(S(type.ElementType!), type.Shape),
            SemanticType.Delegate => TypeSymbol.Delegate(type.ElementTypes.Select(S).ToArray(), S(type.ElementType!)),
            SemanticType.UserType => TypeSymbol.User(type.UserType!, type.TypeArguments.Select(S).ToArray()),
            _ => type,
        };
    }

    /// <summary>
    /// The type parameters of a generic user type bound to the type arguments of `type`.
    /// </summary>
    private Dictionary<string, TypeSymbol> TypeArguments(TypeSymbol type)
    {
        // Keys use the binder's comparer, matching how parameter names are looked up elsewhere in
        // this class.
        var map = new Dictionary<string, TypeSymbol>(comparer);
        // Pairs parameters with arguments by position, stopping at the shorter list. An argument
        // that is the parameter itself, as inside the type's own declaration, is left unmapped so
        // substitution keeps it.
        if (type.UserType is { } user)
            foreach (var (name, argument) in user.TypeParameters.Keys.Zip(type.TypeArguments))
                if (!(argument.Kind == SemanticType.TypeParameter && comparer.Equals(argument.ParameterName, name))) map[name] = argument;
        return map;
    }

    /// <summary>
    /// Errors and type parameters satisfy every constraint, and an unknown constraint name accepts
    /// any type. String counts as a reference type, not a value type.
    /// </summary>
    private static bool Satisfies(TypeSymbol type, string constraint) => IsError(type) || type.Kind == SemanticType.TypeParameter || constraint switch
    {
        "numeric" => type.IsNumeric,
        "value" => type.IsNumeric || type.Kind is SemanticType.Bool or SemanticType.Real or SemanticType.Tuple or SemanticType.Vector or SemanticType.Matrix
            || type.UserType?.Kind is UserTypeKind.Record or UserTypeKind.Struct or UserTypeKind.Union or UserTypeKind.Enum,
        "reference" => type.Kind is SemanticType.Delegate or SemanticType.String or SemanticType.Array or SemanticType.List or SemanticType.Set
            || type.UserType?.Kind is UserTypeKind.Class or UserTypeKind.Interface,
        _ => true,
    };

    /// <summary>
    /// True for a type parameter of the current function or type constrained `numeric` (which
    /// allows arithmetic).
    /// </summary>
    private bool IsNumericParameter(TypeSymbol type) => type.Kind == SemanticType.TypeParameter
        && (function?.Symbol.TypeParameters.GetValueOrDefault(type.ParameterName) == "numeric" || currentType?.TypeParameters.GetValueOrDefault(type.ParameterName) == "numeric");
}
