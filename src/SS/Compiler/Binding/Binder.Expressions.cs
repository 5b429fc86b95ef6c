/*
 * Binding of expressions other than calls and member accesses: literals and quantities, names,
 * operators (with dimension checks for reals), ranges, indexing and slices, array, matrix and tuple
 * literals, object creation, typeof and switch expressions.
 */
namespace SS.Compiler;

internal sealed partial class Binder
{
    private BoundExpression BindExpression(ExpressionSyntax syntax, TypeSymbol? expected = null)
    {
        switch (syntax)
        {
            // Parentheses and the cases below that take `expected` pass it on, so a literal inside
            // them can take the declared type. Unknown syntax falls to the default arm and becomes
            // an error node without a diagnostic of its own.
            case LiteralExpressionSyntax literal: return BindLiteral(literal, expected);
            case QuantityLiteralExpressionSyntax quantity:
                // The stored value is the written number times the unit factor. For example, 2
                // with a unit whose Factor is 1000 stores 2000. When UnitTerms gives no single
                // named unit, a UnitSymbol is built from the combined text, dimension and factor,
                // so the result keeps a preferred unit for display. A null from UnitTerms yields
                // an error node; no diagnostic is added at this point.
                return UnitTerms(quantity.Terms) is { } unit
                    ? new BoundQuantityLiteral(quantity.Value * unit.Factor, syntax.Span, TypeSymbol.Real(unit.Dimension, unit.Single ?? new UnitSymbol(unit.Text, unit.Dimension, unit.Factor)))
                    : new BoundError(syntax.Span, TypeSymbol.Error);
            case NameExpressionSyntax name: return BindName(name.Identifier, syntax.Span);
            case ThisExpressionSyntax:
                // `this` is read with its declared type and skips the narrowing map that
                // ReadVariable consults.
                if (thisVariable is not null) return new BoundVariable(thisVariable, syntax.Span, thisVariable.ResolvedType);
                Error("SS3002", "'this' can only be used inside an instance method or constructor.", syntax.Span);
                return new BoundError(syntax.Span, TypeSymbol.Error);
            case ParenthesizedExpressionSyntax inner: return BindExpression(inner.Expression, expected);
            case UnaryExpressionSyntax unary: return BindUnary(unary);
            case BinaryExpressionSyntax binary: return BindBinary(binary);
            case RangeExpressionSyntax range: return BindRange(range);
            case PostfixExpressionSyntax postfix: return BindIncrement(postfix);
            case CallExpressionSyntax call: return BindCall(call);
            case IndexExpressionSyntax index: return BindIndex(index);
            case MemberAccessExpressionSyntax access: return BindMemberAccess(access);
            case ArrayLiteralExpressionSyntax array: return BindArray(array, expected);
            case TupleExpressionSyntax tuple: return BindTuple(tuple, expected);
            case ObjectCreationExpressionSyntax creation: return BindNew(creation);
            case TypeofExpressionSyntax typeOf:
            {
                // The type form binds a type. The expression form binds a value, so a unit-typed
                // expression is reported, and takes its resolved type. With neither, the type is
                // Error. The result is a literal whose value is the TypeSymbol itself, typed as
                // TypeType.
                var type = typeOf.Type is not null ? BindType(typeOf.Type) : typeOf.Expression is not null ? BindValue(typeOf.Expression).ResolvedType : TypeSymbol.Error;
                return new BoundLiteral(type, syntax.Span, TypeSymbol.TypeType);
            }
            case SwitchExpressionSyntax choice: return BindSwitchExpression(choice, expected);
            // Syntax kinds not listed above bind to an error node without reporting anything here.
            default: return new BoundError(syntax.Span, TypeSymbol.Error);
        }
    }

    /// <summary>
    /// An expression whose value is used: reports one that has none (a call of a unit function).
    /// </summary>
    private BoundExpression BindValue(ExpressionSyntax syntax, TypeSymbol? expected = null)
    {
        var bound = BindExpression(syntax, expected);
        // Only the unit type is rejected. Error-typed results pass through unchanged, so an
        // earlier error is not reported twice.
        if (bound.ResolvedType.Kind == SemanticType.Unit)
        {
            Error("SS3001", "This expression has no value (its type is 'unit').", syntax.Span);
            return new BoundError(bound.Span, TypeSymbol.Error);
        }
        return bound;
    }

    private static BoundExpression BindLiteral(LiteralExpressionSyntax literal, TypeSymbol? expected)
    {
        // The fallback arm covers null and any value not of the listed runtime types. It takes the
        // expected type only when that type is usable, is not Null itself, and accepts null
        // implicitly. Otherwise the literal stays typed Null, and later code such as array and
        // tuple inference treats that as not inferable.
        var type = literal.Value switch
        {
            int => TypeSymbol.Int,
            long => TypeSymbol.Long,
            double => TypeSymbol.Double,
            float => TypeSymbol.Float,
            decimal => TypeSymbol.Decimal,
            string or char => TypeSymbol.String,
            bool => TypeSymbol.Bool,
            _ => expected is not null && !IsError(expected) && expected.Kind != SemanticType.Null && IsImplicit(TypeSymbol.Null, expected) ? expected : TypeSymbol.Null,
        };
        // A char literal is stored as a one-character string and typed String, so later stages
        // never see a char value.
        return new BoundLiteral(literal.Value is char c ? c.ToString() : literal.Value, literal.Span, type);
    }

    /// <summary>
    /// Builds a span from the first span's start to the second span's end. The order of the two
    /// arguments matters.
    /// </summary>
    private static SourceSpan Span(SourceSpan start, SourceSpan end) => new(start.Start, end.End);

    private BoundExpression BindName(SyntaxToken identifier, SourceSpan span)
    {
        var name = identifier.Text;
        // An empty identifier binds to an error node without a new diagnostic.
        if (name.Length == 0) return new BoundError(span, TypeSymbol.Error);
        // Lookup order: a local variable first, then an instance member through an implicit
        // `this`, then a global variable, then a free function, a static method of the current
        // type, and a constant. So a local hides a field of the same name, while a field hides a
        // global variable.
        var (variable, global) = FindVariable(name);
        if (variable is not null && !global) return ReadVariable(variable, span);
        if (ImplicitReceiver(name, span) is { } receiver) return BindMemberOn(receiver, identifier, span);
        if (variable is not null) return ReadVariable(variable, span);
        if (FindFunction(name, -1) is { } function) return FunctionValue(function, span);
        if (currentType is not null && FindMethod(currentType, name) is { IsStatic: true } method) return FunctionValue(method, span);
        // Constants are always bound as Double literals, whatever their stored value.
        if (FindConstant(name) is { } constant) return new BoundLiteral(constant.Value, span, TypeSymbol.Double);
        // Names that resolve only to a type, module or namespace get a specific message instead of
        // "undefined".
        if (FindUserType(name) is not null || FindModule(name) is not null || FindNamespace(name) is not null)
        {
            Error("SS3002", $"'{name}' is a type, module or namespace, not a value; use one of its members.", identifier.Span);
            return new BoundError(span, TypeSymbol.Error);
        }
        Error("SS3002", $"Undefined name '{name}'.{Hint(name, VisibleNames())}", identifier.Span);
        return new BoundError(span, TypeSymbol.Error);
    }

    /// <summary>
    /// If flow analysis has recorded a narrower type for the variable in `narrowed`, reads use that
    /// type; otherwise they use the declared type.
    /// </summary>
    private BoundVariable ReadVariable(VariableSymbol variable, SourceSpan span) =>
        new(variable, span, narrowed.TryGetValue(variable, out var payload) ? payload : variable.ResolvedType);

    /// <summary>
    /// `this` when the name is an instance field, property or event of the type whose method is
    /// being bound.
    /// </summary>
    private BoundExpression? ImplicitReceiver(string name, SourceSpan span)
    {
        // Applies only inside an instance method or constructor, and only for a non-static stored
        // member found by FindStoredMember.
        if (thisVariable is null || currentType is null || FindStoredMember(currentType, name) is not { IsStatic: false }) return null;
        // The implicit `this` gets a zero-width span at the start of the name, so it covers no
        // source text of its own.
        return new BoundVariable(thisVariable, new SourceSpan(span.Start, span.Start), thisVariable.ResolvedType);
    }

    /// <summary>
    /// A function name used as a value: a literal holding the FunctionSymbol, of delegate type.
    /// </summary>
    private BoundExpression FunctionValue(FunctionSymbol function, SourceSpan span)
    {
        var returnType = ReturnTypeOf(function);
        // For an instance method, the first parameter is the receiver and is dropped from the
        // delegate type. For example, an instance method with parameters (this, a: int) gives a
        // delegate taking only int; a free or static function keeps all its parameters.
        var parameters = function.Parameters.Skip(function.DeclaringType is not null && !function.IsStatic ? 1 : 0).Select(p => p.ResolvedType).ToArray();
        return new BoundLiteral(function, span, TypeSymbol.Delegate(parameters, returnType));
    }

    private BoundExpression BindUnary(UnaryExpressionSyntax syntax)
    {
        var operand = BindValue(syntax.Operand);
        var type = operand.ResolvedType;
        var kind = syntax.OperatorToken.Kind;
        // When the operand is already in error, `not` and `!` still produce Bool. A condition
        // built on them then does not cause a second error, while `-` and `+` produce Error.
        if (IsError(type)) return new BoundUnary(kind, operand, syntax.Span, kind is TokenKind.NotKeyword or TokenKind.Bang ? TypeSymbol.Bool : TypeSymbol.Error);
        // `not`/`!` need Bool. Unary `-`/`+` accept built-in numerics, reals of any dimension, and
        // type parameters that IsNumericParameter accepts. Any other operator token is invalid.
        bool valid = kind switch
        {
            TokenKind.NotKeyword or TokenKind.Bang => type.Kind == SemanticType.Bool,
            TokenKind.Minus or TokenKind.Plus => type.IsNumeric || type.Kind == SemanticType.Real || IsNumericParameter(type),
            _ => false,
        };
        if (!valid)
        {
            Error("SS3011", $"Operator '{syntax.OperatorToken.Text}' cannot be applied to a value of type '{type}'.", syntax.OperatorToken.Span);
            return new BoundUnary(kind, operand, syntax.Span, TypeSymbol.Error);
        }
        // A valid unary operation keeps the operand's type, including a real's dimension and unit.
        return new BoundUnary(kind, operand, syntax.Span, type);
    }

    private BoundExpression BindBinary(BinaryExpressionSyntax syntax)
    {
        var kind = syntax.OperatorToken.Kind;
        var left = BindValue(syntax.Left);
        // For == and != the right side is bound with the left side's type as expected, so in `x ==
        // null` the null literal takes x's type instead of Null.
        var right = BindValue(syntax.Right, kind is TokenKind.EqualEqual or TokenKind.NotEqual ? left.ResolvedType : null);
        TypeSymbol l = left.ResolvedType, r = right.ResolvedType;
        bool comparison = kind is TokenKind.EqualEqual or TokenKind.NotEqual or TokenKind.Less or TokenKind.LessEqual or TokenKind.Greater or TokenKind.GreaterEqual;
        bool logical = kind is TokenKind.AmpersandAmpersand or TokenKind.PipePipe;
        // As with unary operators, a failed operand still gives comparisons and logical operators
        // a Bool type, which limits follow-on errors.
        if (IsError(l) || IsError(r)) return new BoundBinary(left, kind, right, syntax.Span, comparison || logical ? TypeSymbol.Bool : TypeSymbol.Error);
        BoundExpression Result(TypeSymbol type) => new BoundBinary(left, kind, right, syntax.Span, type);
        // Converts both operands to the given type before building the node; Result keeps them as
        // bound.
        BoundExpression Numeric(TypeSymbol type) => new BoundBinary(Convert(left, type), kind, Convert(right, type), syntax.Span, type);
        BoundExpression Mismatch(string detail)
        {
            Error("SS3006", $"Dimension mismatch: cannot apply '{syntax.OperatorToken.Text}' to {detail}.", syntax.OperatorToken.Span);
            return Result(comparison ? TypeSymbol.Bool : TypeSymbol.Error);
        }
        // `numbers` treats numeric type parameters like built-in numerics. Reals are excluded, so
        // a real operand goes through the dimension paths below.
        bool numbers = (l.IsNumeric || IsNumericParameter(l)) && (r.IsNumeric || IsNumericParameter(r));
        bool reals = l.Kind == SemanticType.Real || r.Kind == SemanticType.Real;
        if (logical)
        {
            if (l.Kind == SemanticType.Bool && r.Kind == SemanticType.Bool) return Result(TypeSymbol.Bool);
        }
        else if (kind is TokenKind.EqualEqual or TokenKind.NotEqual)
        {
            // Numeric equality converts both sides to the type Wider picks, then replaces the
            // node's type with Bool through `with`.
            if (numbers) return Numeric(Wider(l, r)) with { ResolvedType = TypeSymbol.Bool };
            // Two reals of different dimensions, for example a length and a time, are reported as
            // a dimension mismatch rather than compared.
            if (l.Kind == SemanticType.Real && r.Kind == SemanticType.Real && l.Dimension != r.Dimension) return Mismatch($"'{l}' and '{r}'");
            // Otherwise equality is allowed between equal types, types convertible in either
            // direction, anything and null, and anything and a type parameter. Every other pair
            // falls through to SS3011 below.
            if (l.Equals(r) || IsImplicit(l, r) || IsImplicit(r, l) || l.Kind == SemanticType.Null || r.Kind == SemanticType.Null
                || l.Kind == SemanticType.TypeParameter || r.Kind == SemanticType.TypeParameter) return Result(TypeSymbol.Bool);
        }
        else if (comparison)
        {
            if (numbers) return Numeric(Wider(l, r)) with { ResolvedType = TypeSymbol.Bool };
            if (l.Kind == SemanticType.String && r.Kind == SemanticType.String) return Result(TypeSymbol.Bool);
            // A plain number counts as dimensionless here. A length compared with 5 is a mismatch,
            // while a dimensionless real compared with 5 is accepted.
            if (reals && (l.Kind == SemanticType.Real || l.IsNumeric) && (r.Kind == SemanticType.Real || r.IsNumeric))
                return RealDimension(l) == RealDimension(r) ? Result(TypeSymbol.Bool) : Mismatch($"'{l}' and '{r}'");
            // A type parameter can be ordered only against the same type parameter.
            if (l.Kind == SemanticType.TypeParameter && l.Equals(r)) return Result(TypeSymbol.Bool);
        }
        else if (kind == TokenKind.Plus && (l.Kind == SemanticType.String || r.Kind == SemanticType.String))
            return Result(TypeSymbol.String);
        else if (kind is TokenKind.Plus or TokenKind.Minus or TokenKind.Star or TokenKind.Slash or TokenKind.Percent)
        {
            // In arithmetic, a type-parameter operand decides the result type, so T + int stays T.
            // Otherwise both sides are converted to the type Wider picks.
            if (numbers) return Numeric(l.Kind == SemanticType.TypeParameter ? l : r.Kind == SemanticType.TypeParameter ? r : Wider(l, r));
            if (reals && (l.Kind == SemanticType.Real || l.IsNumeric) && (r.Kind == SemanticType.Real || r.IsNumeric))
            {
                Dimension dl = RealDimension(l), dr = RealDimension(r);
                // The result's preferred unit comes from the left operand. If the left is a plain
                // number, it comes from the right, as in 3 * km.
                var unit = l.PreferredUnit ?? (l.Kind == SemanticType.Real ? null : r.PreferredUnit);
                switch (kind)
                {
                    case TokenKind.Plus or TokenKind.Minus or TokenKind.Percent:
                        // +, - and % need equal dimensions. Mixing a real with a plain number
                        // passes only when the real is dimensionless, because the number counts as
                        // dimensionless. The unit comes from the left, else the right.
                        return dl == dr ? Result(TypeSymbol.Real(dl, l.Kind == SemanticType.Real && r.Kind == SemanticType.Real || dl.IsNone ? unit ?? r.PreferredUnit : null))
                            : Mismatch($"'{l}' and '{r}' ({dl} and {dr})");
                    case TokenKind.Star:
                        // Dimensions multiply, and a preferred unit survives only when the other
                        // factor is a plain number. For example, 3 * (2 km) keeps km, while km * s
                        // has no preferred unit.
                        return Result(TypeSymbol.Real(dl * dr, l.IsNumeric ? r.PreferredUnit : r.IsNumeric ? l.PreferredUnit : null));
                    default:
                        // This arm is division. Dimensions divide, and the unit of the dividend is
                        // kept only when the divisor is a plain number, so (6 km) / 2 stays in km.
                        return Result(TypeSymbol.Real(dl / dr, r.IsNumeric ? l.PreferredUnit : null));
                }
            }
        }
        else if (kind == TokenKind.Caret)
        {
            // The exponent is known only when the right side is an integer literal or a negated
            // integer literal. Anything else leaves it null.
            var exponent = syntax.Right is LiteralExpressionSyntax { Value: int power } ? power
                : syntax.Right is UnaryExpressionSyntax { OperatorToken.Kind: TokenKind.Minus, Operand: LiteralExpressionSyntax { Value: int negative } } ? -negative : (int?)null;
            if (l.Kind == SemanticType.Real && (r.IsNumeric || r.Kind == SemanticType.Real && r.Dimension.IsNone))
            {
                // A dimensionless real raised to any power keeps its own type.
                if (l.Dimension.IsNone) return Result(l);
                if (exponent is not { } n) return Mismatch($"a quantity with an exponent that is not an integer literal");
                // The unit is raised to the same power. For example, km with Factor 1000 to the
                // power 2 becomes "km^2" with factor 1,000,000 and a squared dimension. An
                // exponent of 1 keeps the symbol unchanged.
                var unit = l.PreferredUnit is { } basis ? new UnitSymbol(n == 1 ? basis.Symbol : basis.Symbol + "^" + n, basis.Dimension.Power(n), Math.Pow(basis.Factor, n)) : null;
                return Result(TypeSymbol.Real(l.Dimension.Power(n), unit));
            }
            // An integer result needs integer operands and a literal exponent of at least 0. A
            // null exponent makes the comparison false, so 2 ^ n and 2 ^ -1 both give Double.
            if (numbers) return Result(l.IsInteger && r.IsInteger && exponent >= 0 ? Wider(l, r) : TypeSymbol.Double);
        }
        // Reached by any operator and operand pair that no branch above accepted.
        Error("SS3011", $"Operator '{syntax.OperatorToken.Text}' cannot be applied to operands of type '{l}' and '{r}'.", syntax.OperatorToken.Span);
        return Result(comparison || logical ? TypeSymbol.Bool : TypeSymbol.Error);
    }

    /// <summary>
    /// A non-real type counts as dimensionless, so plain numbers can mix with dimensionless reals.
    /// </summary>
    private static Dimension RealDimension(TypeSymbol type) => type.Kind == SemanticType.Real ? type.Dimension : Dimension.None;

    private BoundExpression BindRange(RangeExpressionSyntax syntax)
    {
        var start = BindValue(syntax.Start);
        var end = BindValue(syntax.End);
        TypeSymbol s = start.ResolvedType, e = end.ResolvedType;
        // Error or non-integer bounds still produce a Range of Int, so code that iterates the
        // range can keep binding.
        if (IsError(s) || IsError(e)) return new BoundRange(start, end, syntax.IsInclusive, syntax.Span, TypeSymbol.Range(TypeSymbol.Int));
        if (!s.IsInteger || !e.IsInteger)
        {
            Error("SS3011", $"A range needs integer bounds, not '{s}' and '{e}'.", syntax.Span);
            return new BoundRange(start, end, syntax.IsInclusive, syntax.Span, TypeSymbol.Range(TypeSymbol.Int));
        }
        var type = Wider(s, e);
        // Both bounds are converted to the type Wider picks, and the range type carries it. For
        // example, an int start and a long end give a range of long.
        return new BoundRange(Convert(start, type), Convert(end, type), syntax.IsInclusive, syntax.Span, TypeSymbol.Range(type));
    }

    private BoundExpression BindIncrement(PostfixExpressionSyntax syntax)
    {
        bool increment = syntax.OperatorToken.Kind == TokenKind.PlusPlus;
        // Only a plain name that FindVariable resolves to a variable can be incremented. A field
        // reached through an implicit `this` or an element is rejected, unless its binding already
        // failed.
        if (syntax.Operand is not NameExpressionSyntax name || FindVariable(name.Identifier.Text).Variable is not { } variable)
        {
            var operand = BindValue(syntax.Operand);
            if (!IsError(operand.ResolvedType))
                Error("SS3016", $"'{syntax.OperatorToken.Text}' needs a variable here; a field or element can be incremented as a statement of its own.", syntax.Span);
            return new BoundError(syntax.Span, TypeSymbol.Error);
        }
        var type = variable.ResolvedType;
        // The read-only check comes first, so a read-only non-number reports only SS3004. The
        // increment node is built even after either error.
        if (variable.IsReadOnly) Error("SS3004", $"Cannot change '{variable.Name}': it is bound once (let, const or readonly).", name.Span);
        else if (!IsError(type) && !type.IsNumeric && !IsNumericParameter(type))
            Error("SS3011", $"Operator '{syntax.OperatorToken.Text}' needs a number, not '{type}'.", syntax.OperatorToken.Span);
        return new BoundIncrement(variable, increment, syntax.Span, type);
    }

    private BoundExpression BindIndex(IndexExpressionSyntax syntax)
    {
        var target = BindValue(syntax.Target);
        var type = target.ResolvedType;
        // An index that is a range makes a slice. Arrays, lists and strings keep their type. A
        // vector slice loses its length, and a matrix slice keeps its column count but marks the
        // row count -1.
        if (syntax.Index is RangeExpressionSyntax rangeSyntax)
        {
            var range = BindRange(rangeSyntax);
            var sliced = type.Kind switch
            {
                SemanticType.Array or SemanticType.List or SemanticType.String => type,
                SemanticType.Vector => TypeSymbol.Vector(type.ElementType!),
                SemanticType.Matrix => TypeSymbol.Matrix(type.ElementType!, -1, type.Shape[1]),
                SemanticType.Error => type,
                _ => null,
            };
            if (sliced is null) { Error("SS3011", $"A value of type '{type}' cannot be sliced.", syntax.Span); sliced = TypeSymbol.Error; }
            return new BoundSlice(target, range, syntax.Span, sliced);
        }
        // An error-typed target still binds its index, so errors inside the index are reported.
        if (IsError(type)) return new BoundIndex(target, BindValue(syntax.Index), syntax.Span, TypeSymbol.Error);
        // An indexer, either the type's own or an extension, is called through its getter. The
        // indexer takes priority over tuple and built-in indexing. The call span runs from the end
        // of the target to the end of the brackets.
        if (IndexerOf(type) is { } indexer)
            return BindCallWith(indexer.Getter, [target], [syntax.Index], [], new SourceSpan(syntax.Target.Span.End, syntax.Span.End), indexer.Map);
        if (type.Kind == SemanticType.Tuple)
        {
            var index = BindValue(syntax.Index);
            // A tuple index must be a literal int inside the element count. For example, a 3-tuple
            // accepts 0, 1 or 2, and each position gets its own element type.
            if (index is BoundLiteral { Value: int position } && position >= 0 && position < type.ElementTypes.Count)
                return new BoundIndex(target, index, syntax.Span, type.ElementTypes[position]);
            Error("SS3001", $"A tuple index must be an integer constant from 0 to {type.ElementTypes.Count - 1}.", syntax.Index.Span);
            return new BoundIndex(target, index, syntax.Span, TypeSymbol.Error);
        }
        // Sets and streams are never indexable here, whatever ElementOf would return for them.
        var element = type.Kind is SemanticType.Set or SemanticType.Stream ? null : ElementOf(type);
        // The index is bound and converted to Int before the element check, so errors in the index
        // are reported even when the target cannot be indexed.
        var boundIndex = BindConverted(syntax.Index, TypeSymbol.Int);
        if (element is null)
        {
            Error("SS3011", $"A value of type '{type}' cannot be indexed.", syntax.Span);
            return new BoundIndex(target, boundIndex, syntax.Span, TypeSymbol.Error);
        }
        return new BoundIndex(target, boundIndex, syntax.Span, element);
    }

    /// <summary>
    /// The indexer accessors for a receiver: the type's own indexer, else an extension indexer.
    /// </summary>
    private (FunctionSymbol Getter, FunctionSymbol? Setter, Dictionary<string, TypeSymbol>? Map)? IndexerOf(TypeSymbol type)
    {
        // Only the first entry of AllIndexers is used. The type-argument map lets a generic type's
        // indexer be substituted.
        if (type.UserType?.AllIndexers.FirstOrDefault() is { } own) return (own.Getter, own.Setter, TypeArguments(type));
        if (FindExtension(ExtensionMemberKind.ExtensionIndexer, "this", type) is { } getter)
            return (getter, FindExtension(ExtensionMemberKind.ExtensionIndexerSetter, "this", type), null);
        // A setter-only extension indexer on a user type fills both slots with the setter.
        if (FindExtension(ExtensionMemberKind.ExtensionIndexerSetter, "this", type) is { } setter && type.Kind is SemanticType.UserType)
            return (setter, setter, null);
        return null;
    }

    private BoundExpression BindArray(ArrayLiteralExpressionSyntax syntax, TypeSymbol? expected)
    {
        var span = syntax.Span;
        var elements = syntax.Elements;
        switch (expected?.Kind)
        {
            // An expected Optional or Result is unwrapped, and the literal is bound against its
            // payload type.
            case SemanticType.Optional or SemanticType.Result: return BindArray(syntax, Payload(expected));
            case SemanticType.Array or SemanticType.List or SemanticType.Set:
                // With an expected collection type, each element is converted to that element type
                // and the result takes the expected type as is.
                return new BoundArray(elements.Select(e => BindConverted(e, expected.ElementType!)).ToArray(), span, expected);
            case SemanticType.Vector:
                // A vector literal's length comes from the element count.
                return new BoundArray(elements.Select(e => BindConverted(e, expected.ElementType!)).ToArray(), span, TypeSymbol.Vector(expected.ElementType!, elements.Count));
            case SemanticType.Matrix or SemanticType.Tensor:
            {
                // A matrix or tensor literal is bound row by row through BindNested. A null shape
                // means the rows were ragged.
                var bound = BindNested(syntax, expected.ElementType!, out var shape);
                if (shape is null)
                {
                    Error("SS3001", $"The rows of a {(expected.Kind == SemanticType.Matrix ? "matrix" : "tensor")} must all have the same length.", span);
                    return new BoundArray(bound, span, expected);
                }
                // A matrix needs exactly two dimensions, so [1, 2] or a three-level nesting is
                // rejected when a matrix is expected.
                if (expected.Kind == SemanticType.Matrix && shape.Count != 2)
                {
                    Error("SS3001", "A matrix literal is a list of rows, such as [[1, 2], [3, 4]].", span);
                    return new BoundArray(bound, span, expected);
                }
                // A valid shape gives the full type. For example, [[1, 2], [3, 4]] gives a shape
                // of [2, 2], hence a 2-by-2 matrix.
                return new BoundArray(bound, span, expected.Kind == SemanticType.Matrix ? TypeSymbol.Matrix(expected.ElementType!, shape[0], shape[1]) : TypeSymbol.Tensor(expected.ElementType!, shape));
            }
        }
        // Without an expected type, an empty literal has nothing to infer from.
        if (elements.Count == 0)
        {
            Error("SS3014", "Cannot infer the element type of an empty array; give the variable a type such as 'int[]' or 'List<int>'.", span);
            return new BoundArray([], span, TypeSymbol.Array(TypeSymbol.Error));
        }
        // Rows of the same length make a matrix.
        if (elements.All(e => e is ArrayLiteralExpressionSyntax row && row.Elements.Count == ((ArrayLiteralExpressionSyntax)elements[0]).Elements.Count && row.Elements.Count > 0)
            && elements.SelectMany(e => ((ArrayLiteralExpressionSyntax)e).Elements).All(e => e is not ArrayLiteralExpressionSyntax))
        {
            // Every row is bound before the common type is chosen, so each scalar is converted to
            // that single type.
            var rows = elements.Select(e => ((ArrayLiteralExpressionSyntax)e).Elements.Select(item => BindValue(item)).ToArray()).ToArray();
            var scalar = CommonType(rows.SelectMany(row => row.Select(item => item.ResolvedType)));
            if (scalar is null)
            {
                Error("SS3001", "The elements of a matrix must have compatible types.", span);
                scalar = TypeSymbol.Error;
            }
            // Each row becomes its own Array node with the row's span, and the whole literal
            // becomes a Matrix of rows × columns.
            var boundRows = rows.Select((row, i) => (BoundExpression)new BoundArray(row.Select(item => Convert(item, scalar)).ToArray(), elements[i].Span, TypeSymbol.Array(scalar))).ToArray();
            return new BoundArray(boundRows, span, TypeSymbol.Matrix(scalar, rows.Length, rows[0].Length));
        }
        // In the plain array case, the element type is the common type of all items, and each item
        // is converted to it.
        var items = elements.Select(e => BindValue(e)).ToArray();
        var common = CommonType(items.Select(item => item.ResolvedType));
        if (common is null)
        {
            Error("SS3001", $"The elements of an array must have compatible types ('{string.Join("', '", items.Select(i => i.ResolvedType).Distinct())}').", span);
            common = TypeSymbol.Error;
        }
        else if (common.Kind == SemanticType.Null)
        {
            Error("SS3014", "Cannot infer the element type of an array of nulls.", span);
            common = TypeSymbol.Error;
        }
        return new BoundArray(items.Select(item => Convert(item, common)).ToArray(), span, TypeSymbol.Array(common));
    }

    /// <summary>
    /// Nested array literals as a matrix or tensor of `element`; shape null when ragged.
    /// </summary>
    private BoundExpression[] BindNested(ArrayLiteralExpressionSyntax syntax, TypeSymbol element, out List<int>? shape)
    {
        // The shape starts with this level's count. An empty level, or one whose first element is
        // not a nested literal, is a leaf level: its elements are converted to the element type.
        shape = [syntax.Elements.Count];
        if (syntax.Elements.Count == 0 || syntax.Elements[0] is not ArrayLiteralExpressionSyntax)
            return syntax.Elements.Select(e => BindConverted(e, element)).ToArray();
        var result = new List<BoundExpression>();
        List<int>? inner = null;
        foreach (var item in syntax.Elements)
        {
            // A non-literal item among rows is bound without conversion and marks the whole
            // literal as ragged.
            if (item is not ArrayLiteralExpressionSyntax row) { result.Add(BindValue(item)); shape = null; continue; }
            var bound = BindNested(row, element, out var rowShape);
            // The first row's shape is the reference. A ragged row, or a row whose shape differs
            // from the first, clears the shape.
            if (rowShape is null || inner is not null && !inner.SequenceEqual(rowShape)) shape = null;
            inner ??= rowShape;
            // Each row keeps its own type: a Tensor if it has more than one dimension, else an
            // Array of the element type.
            result.Add(new BoundArray(bound, row.Span, rowShape?.Count > 1 ? TypeSymbol.Tensor(element, rowShape) : TypeSymbol.Array(element)));
        }
        // On success the full shape is this level's count followed by the rows' shape. For
        // example, [[1, 2, 3], [4, 5, 6]] gives [2] plus [3], so [2, 3].
        if (shape is not null && inner is not null) shape.AddRange(inner);
        return result.ToArray();
    }

    private BoundExpression BindTuple(TupleExpressionSyntax syntax, TypeSymbol? expected)
    {
        // As with arrays, an expected Optional or Result is unwrapped to its payload first.
        if (expected?.Kind is SemanticType.Optional or SemanticType.Result) return BindTuple(syntax, Payload(expected));
        // The expected tuple type is used only when its arity matches. Each element is then
        // converted to its position's type.
        if (expected?.Kind == SemanticType.Tuple && expected.ElementTypes.Count == syntax.Elements.Count)
            return new BoundArray(syntax.Elements.Select((e, i) => BindConverted(e, expected.ElementTypes[i])).ToArray(), syntax.Span, expected);
        var items = syntax.Elements.Select(e => BindValue(e)).ToArray();
        // Without a usable expected type, each element's own type is used. A null element becomes
        // Error, because its type cannot be inferred. The tuple is represented as an array node
        // with a tuple type.
        return new BoundArray(items, syntax.Span, TypeSymbol.Tuple(items.Select(i => i.ResolvedType.Kind == SemanticType.Null ? TypeSymbol.Error : i.ResolvedType).ToArray()));
    }

    private BoundExpression BindNew(ObjectCreationExpressionSyntax syntax)
    {
        // A bare name with no type arguments, array rank or `?` is checked for a generic user
        // type. If it is one, its self type is used so the type arguments can be inferred from the
        // constructor arguments.
        var generic = syntax.Type is { TypeArguments.Count: 0, ArrayRank: 0, IsNullable: false } ? FindUserType(syntax.Type.NameToken.Text) : null;
        var type = generic is { TypeParameters.Count: > 0 } ? SelfType(generic) : BindType(syntax.Type);
        var span = syntax.Span;
        // A List or Set created without arguments is bound as an empty collection literal of that
        // type.
        if (type.Kind is SemanticType.List or SemanticType.Set && syntax.Arguments.Count == 0) return new BoundArray([], span, type);
        if (type.UserType is not { Kind: not (UserTypeKind.Interface or UserTypeKind.Enum) } user)
        {
            if (!IsError(type)) Error("SS3001", $"Cannot create an instance of '{type}' with 'new'.", syntax.Type.Span);
            // Arguments are still bound after a failure, so errors inside them are reported.
            foreach (var argument in syntax.Arguments) BindValue(argument);
            return new BoundError(span, TypeSymbol.Error);
        }
        // Only the first constructor found in Methods is considered.
        var constructor = user.Methods.FirstOrDefault(m => m.IsConstructor);
        string what;
        if (constructor is not null)
        {
            // A private constructor can be used only from inside the type itself. The error is
            // reported, but binding continues.
            if (constructor.Access == AccessModifier.Private && currentType != user) Error("SS3017", $"The constructor of '{user.Name}' is private.", syntax.Type.Span);
            what = $"The constructor of '{user.Name}'";
        }
        else if (syntax.Arguments.Count > 0 && positional.TryGetValue(user, out var made))
        {
            // No constructor declared: the made-up one sets the instance fields in order (base fields first).
            constructor = made.Symbol;
            // The message lists the field names and skips the first parameter, which is the
            // receiver.
            what = $"'new {user.Name}(...)' (one argument per field: {string.Join(", ", constructor.Parameters.Skip(1).Select(p => p.Name))})";
        }
        else
        {
            // With no constructor, a call without arguments creates the object with no constructor
            // symbol. Extra arguments without a positional constructor get SS3003 but are still
            // bound.
            if (syntax.Arguments.Count > 0) Error("SS3003", $"Type '{user.Name}' has no constructor taking {syntax.Arguments.Count} argument(s).", span);
            return new BoundObjectCreation(user, null, syntax.Arguments.Select(a => BindValue(a)).ToArray(), span, type);
        }
        bool inferArguments = syntax.Type.TypeArguments.Count == 0 && user.TypeParameters.Count > 0;
        // Inference starts from an empty map when the type was written without type arguments.
        // Otherwise the written type's arguments are used.
        var map = inferArguments ? new Dictionary<string, TypeSymbol>(comparer) : TypeArguments(type);
        // Argument binding starts at parameter 1, skipping the receiver parameter as in the
        // Skip(1) above.
        var arguments = BindArguments(constructor, 1, [], syntax.Arguments, map, span, what);
        // With inference, the created type is the self type with the inferred arguments
        // substituted.
        return new BoundObjectCreation(user, constructor, arguments, span, inferArguments ? Substitute(type, map) : type);
    }

    private BoundExpression BindSwitchExpression(SwitchExpressionSyntax syntax, TypeSymbol? expected)
    {
        var value = BindValue(syntax.Expression);
        var arms = new List<BoundSwitchExpressionArm>();
        foreach (var arm in syntax.Arms)
        {
            var saved = scope;
            // Each arm gets its own scope, restored before the next arm, so a pattern variable is
            // visible only in its own arm's value.
            scope = new Scope(scope, comparer);
            TypeSymbol? patternType = null;
            BoundExpression? pattern = null;
            VariableSymbol? variable = null;
            if (arm.PatternType is not null)
            {
                patternType = BindType(arm.PatternType);
                // A type pattern declares a variable unless the designation is empty or "_".
                if (arm.Designation is { Text.Length: > 0 } designation && designation.Text != "_")
                    Declare(variable = new VariableSymbol(designation.Text, patternType, designation.Span, true));
            }
            else if (arm.Pattern is not null)
            {
                // A value pattern is bound with the scrutinee's type as expected, so a null
                // pattern takes that type. It is then checked for comparability with the
                // scrutinee.
                pattern = BindExpression(arm.Pattern, value.ResolvedType);
                CheckComparable(value.ResolvedType, pattern, arm.Pattern.Span);
            }
            // With a usable expected type, each arm converts to it directly. Otherwise arms are
            // bound freely and unified below.
            var result = expected is null || IsError(expected) ? BindValue(arm.Value) : BindConverted(arm.Value, expected);
            scope = saved;
            arms.Add(new BoundSwitchExpressionArm(patternType, pattern, variable, result));
        }
        // The expected type wins. Without it, the arms' common type is used, and a null common
        // type means the arms cannot be unified.
        var type = expected is not null && !IsError(expected) ? expected : CommonType(arms.Select(a => a.Value.ResolvedType));
        if (type is null)
        {
            Error("SS3001", $"The arms of a switch expression have incompatible types ('{string.Join("', '", arms.Select(a => a.Value.ResolvedType).Distinct())}').", syntax.Span);
            type = TypeSymbol.Error;
        }
        // Every arm value is converted to the final type, even when it already has that type.
        var converted = arms.Select(a => a with { Value = Convert(a.Value, type) }).ToArray();
        return new BoundSwitchExpression(value, converted, syntax.Span, type);
    }

    /// <summary>
    /// `a?.b`: binds `access` on a compiler variable holding the payload of an Optional or Result.
    /// </summary>
    private BoundExpression BindConditional(BoundExpression target, Func<BoundExpression, BoundExpression> access, SourceSpan span)
    {
        var payload = Payload(target.ResolvedType);
        // Each call gets a fresh temporary name from the counter, such as "<payload3>". The
        // variable holds the unwrapped payload for the `access` callback.
        var variable = new VariableSymbol($"<payload{++temporaries}>", payload, target.Span, true);
        var inner = access(new BoundVariable(variable, target.Span, payload));
        var result = inner.ResolvedType;
        // The result is wrapped in Optional unless it is unit, Error or already Optional. So a?.b
        // gives Optional<int> when b is int, and does not nest Optional when b is already
        // Optional.
        var resultType = result.Kind is SemanticType.Unit or SemanticType.Error or SemanticType.Optional ? result : TypeSymbol.Optional(result);
        return new BoundConditionalAccess(target, variable, inner, span, resultType);
    }
}
