/*
 * Binding of statements: declarations, assignments, control flow, try/throw, resource scopes and
 * GPU regions. Every statement keeps its syntax span, so its document name travels with it.
 */
namespace SS.Compiler;

internal sealed partial class Binder
{
    /// <summary>
    /// Dispatches on the statement's syntax kind and returns one bound node that keeps syntax.Span.
    /// Several cases save the shared `scope` field, install a child Scope, bind inside it and then
    /// restore the saved one, so the names they declare vanish once the statement ends. Statement
    /// kinds with no case here bind to an empty block and report no error.
    /// </summary>
    private BoundStatement BindStatement(StatementSyntax syntax)
    {
        switch (syntax)
        {
            case BlockStatementSyntax block: return BindBlock(block);
            case VariableDeclarationSyntax declaration: return BindVariableDeclaration(declaration);
            case DestructuringDeclarationSyntax declaration: return BindDestructuring(declaration);
            case AssignmentStatementSyntax assignment: return BindAssignment(assignment);
            case ExpressionStatementSyntax statement: return BindExpressionStatement(statement);
            case IfStatementSyntax branch:
            {
                // The condition is bound against Bool first, so NullTest can inspect its bound
                // form. For `if (x == null) A else B`, whenNotNull is false: A binds unnarrowed
                // and B binds with x read as its payload type. Without a null test, variable is
                // null and both branches bind normally.
                var condition = BindCondition(branch.Condition);
                var (variable, whenNotNull) = NullTest(condition);
                var thenBlock = Narrowed(variable, whenNotNull, () => BindStatement(branch.ThenBlock));
                var elseStatement = branch.ElseStatement is null ? null : Narrowed(variable, !whenNotNull, () => BindStatement(branch.ElseStatement));
                return new BoundIf(condition, thenBlock, elseStatement, syntax.Span);
            }
            case WhileStatementSyntax loop:
            {
                // The condition is bound outside BindLoopBody, so only the body counts as being
                // inside the loop for break and continue.
                var condition = BindCondition(loop.Condition);
                return new BoundWhile(condition, BindLoopBody(loop.Body), syntax.Span);
            }
            case ForStatementSyntax loop: return BindFor(loop);
            case CStyleForStatementSyntax loop:
            {
                // The initializer's names live in this extra scope, so they are visible in the
                // condition, increment and body but not after the loop.
                var saved = scope;
                scope = new Scope(scope, comparer);
                var initializer = loop.Initializer is null ? null : BindStatement(loop.Initializer);
                // A missing condition becomes a literal true, so the loop runs until a break or
                // return leaves it.
                var condition = loop.Condition is null ? new BoundLiteral(true, syntax.Span, TypeSymbol.Bool) : BindCondition(loop.Condition);
                // The increment is bound before the body and outside loopDepth, so names declared
                // in the body are not visible to it.
                var increment = loop.Increment is null ? null : BindStatement(loop.Increment);
                var body = BindLoopBody(loop.Body);
                scope = saved;
                return new BoundCStyleFor(initializer, condition, increment, body, syntax.Span);
            }
            case SwitchStatementSyntax choice: return BindSwitch(choice);
            case TryStatementSyntax attempt:
            {
                // The try body is bound before the catch scope exists, so the code and message
                // names cannot be seen inside it.
                var body = BindBlock(attempt.Body);
                var saved = scope;
                scope = new Scope(scope, comparer);
                VariableSymbol? code = null, message = null;
                // The code and message names are declared as String variables, and only when they
                // are written with non-empty text. An unnamed part leaves its symbol null.
                if (attempt.CodeName is { Text.Length: > 0 } codeName) Declare(code = new VariableSymbol(codeName.Text, TypeSymbol.String, codeName.Span));
                if (attempt.MessageName is { Text.Length: > 0 } messageName) Declare(message = new VariableSymbol(messageName.Text, TypeSymbol.String, messageName.Span));
                // The catch body binds in the scope holding code and message. The finally body is
                // bound after the scope is restored, so those names are not visible there.
                var catchBody = attempt.CatchBody is null ? null : BindBlock(attempt.CatchBody);
                scope = saved;
                return new BoundTry(body, code, message, catchBody, attempt.FinallyBody is null ? null : BindBlock(attempt.FinallyBody), syntax.Span);
            }
            case ThrowStatementSyntax raise:
                // Code and message are each optional and are bound as plain values, with no
                // conversion to a target type.
                return new BoundThrow(raise.Code is null ? null : BindValue(raise.Code), raise.Message is null ? null : BindValue(raise.Message), syntax.Span);
            case ReturnStatementSyntax result: return BindReturn(result);
            case LoopControlStatementSyntax control:
            {
                // `break` is accepted inside a loop or a switch section, because BindSwitch raises
                // breakDepth. `continue` needs a real loop. For example, in a switch outside any
                // loop, breakDepth is 1 and loopDepth is 0: break passes, continue reports SS3012.
                // The node is built either way.
                bool isBreak = control.Keyword.Kind == TokenKind.BreakKeyword;
                if (isBreak ? loopDepth + breakDepth == 0 : loopDepth == 0)
                    Error("SS3012", $"'{(isBreak ? "break" : "continue")}' is only allowed inside a loop.", syntax.Span);
                return new BoundLoopControl(isBreak, syntax.Span);
            }
            case ResourceScopeStatementSyntax resource:
            {
                // The resource variable is declared in its own scope, so the body can use it but
                // code after the statement cannot.
                var saved = scope;
                scope = new Scope(scope, comparer);
                var declaration = BindVariableDeclaration(resource.Declaration);
                var body = BindBlock(resource.Body);
                scope = saved;
                return new BoundResourceScope(declaration, body, syntax.Span);
            }
            // A GPU region adds nothing at bind time beyond wrapping its block, which has its own
            // scope.
            case GpuStatementSyntax gpu: return new BoundGpuBlock(BindBlock(gpu.Body), syntax.Span);
            case UnitDeclarationSyntax unit: return BindUnitDeclaration(unit);
            case FunctionDeclarationSyntax declaration:
            {
                // BindBlock's pre-pass normally records this declaration in syntaxInfos. It is
                // declared here only when no record exists for this syntax. A null info means
                // declaring failed, and the statement binds to an empty block.
                if (!syntaxInfos.TryGetValue(declaration, out var info)) info = DeclareFunction(declaration, scope, module);
                if (info is null) return new BoundBlock([], syntax.Span);
                // EnsureBound binds the body if needed. A body still missing afterwards is
                // replaced by an empty block, so the node always has a body.
                EnsureBound(info);
                return new BoundFunctionDeclaration(info.Symbol, info.Bound ?? new BoundBlock([], syntax.Span), syntax.Span);
            }
            case TypeDeclarationSyntax declaration:
                // A nested type declaration is reported at its name and contributes an empty
                // block.
                Error("SS3022", "Types can only be declared at the top level of a file.", declaration.Name.Span);
                return new BoundBlock([], syntax.Span);
            default:
                // Unhandled statement kinds bind to an empty block and report nothing here.
                return new BoundBlock([], syntax.Span);
        }
    }

    /// <summary>
    /// `x != null` (or `x == null`, whenNotNull false) on an Optional variable.
    /// </summary>
    private static (VariableSymbol? Variable, bool WhenNotNull) NullTest(BoundExpression condition) => condition switch
    {
        BoundBinary { OperatorKind: TokenKind.NotEqual or TokenKind.EqualEqual } test when (Tested(test.Left, test.Right) ?? Tested(test.Right, test.Left)) is { } variable
            => (variable, test.OperatorKind == TokenKind.NotEqual),
        _ => (null, false),
    };

    /// <summary>
    /// A match needs an Optional-typed variable on one side and a null literal on the other, bare
    /// or wrapped in a single BoundConversion. NullTest tries both orders, so `null != x` is
    /// recognised as well as `x != null`.
    /// </summary>
    private static VariableSymbol? Tested(BoundExpression value, BoundExpression other) =>
        value is BoundVariable { Variable.ResolvedType.Kind: SemanticType.Optional } variable && other is BoundLiteral { Value: null } or BoundConversion { Expression: BoundLiteral { Value: null } } ? variable.Variable : null;

    /// <summary>
    /// Binds a branch in which an Optional variable known to hold a value reads as its payload
    /// type.
    /// </summary>
    private T Narrowed<T>(VariableSymbol? variable, bool active, Func<T> bind)
    {
        // Nothing is narrowed when there is no variable, when the branch is not the value-holding
        // one, or when the variable is already narrowed. In that last case the outer Narrowed
        // keeps ownership of the entry. For example, in `if (x != null) { if (x != null) … }` the
        // inner test only binds, and only the outer one removes the entry.
        if (variable is null || !active || narrowed.ContainsKey(variable)) return bind();
        // The narrowed type is the Optional's element type, which the lookup uses while the branch
        // binds.
        narrowed[variable] = variable.ResolvedType.ElementType!;
        // The finally removes the entry even when binding throws, so narrowing never leaks into
        // later statements.
        try { return bind(); }
        finally { narrowed.Remove(variable); }
    }

    /// <summary>
    /// Binds a block's statements in order. With newScope true its declarations disappear when it
    /// ends. The caller's scope is always restored.
    /// </summary>
    private BoundBlock BindBlock(BlockStatementSyntax block, bool newScope = true)
    {
        var saved = scope;
        if (newScope) scope = new Scope(scope, comparer);
        // Local functions are visible in their whole block (so they may call each other). A block bound
        // again (its function's return type became known) declares them afresh, in the new scope.
        foreach (var declaration in block.Statements.OfType<FunctionDeclarationSyntax>()) DeclareFunction(declaration, scope, module);
        // There is exactly one bound statement per syntax statement, in source order. Function
        // declarations that were declared up front still bind here, in place.
        var statements = new List<BoundStatement>(block.Statements.Count);
        foreach (var statement in block.Statements) statements.Add(BindStatement(statement));
        scope = saved;
        return new BoundBlock(statements, block.Span);
    }

    /// <summary>
    /// loopDepth counts the enclosing loop bodies that BindStatement consults for break and
    /// continue. The finally restores it even if binding throws.
    /// </summary>
    private BoundStatement BindLoopBody(StatementSyntax body)
    {
        loopDepth++;
        try { return BindStatement(body); }
        finally { loopDepth--; }
    }

    /// <summary>
    /// Every condition in if, while and C-style for goes through this method, with Bool as the
    /// target type.
    /// </summary>
    private BoundExpression BindCondition(ExpressionSyntax syntax) => BindConverted(syntax, TypeSymbol.Bool);

    /// <summary>
    /// `let`, `const` and `readonly` declare variables that are bound once.
    /// </summary>
    private static bool BindsOnce(TokenKind? modifier) => modifier is TokenKind.LetKeyword or TokenKind.ConstKeyword or TokenKind.ReadonlyKeyword;

    /// <summary>
    /// There are four cases: type and initializer, where the value is converted to the type;
    /// initializer only, where the type is inferred from it; type only, where the variable takes
    /// the type's default value; and neither, which reports SS3014 and uses a BoundError.
    /// </summary>
    private BoundVariableDeclaration BindVariableDeclaration(VariableDeclarationSyntax syntax)
    {
        var modifier = syntax.ModifierKeyword?.Kind;
        var declared = syntax.DeclaredType is null ? null : BindType(syntax.DeclaredType);
        BoundExpression initializer;
        if (syntax.Initializer is not null)
            initializer = declared is null ? BindValue(syntax.Initializer) : BindConverted(syntax.Initializer, declared);
        else if (declared is not null) initializer = DefaultValue(declared, syntax.Identifier.Span);
        else
        {
            Error("SS3014", $"Cannot infer the type of '{syntax.Identifier.Text}' without an initializer; give it a type or a value.", syntax.Identifier.Span);
            initializer = new BoundError(syntax.Identifier.Span, TypeSymbol.Error);
        }
        // A declared type always wins, except in the scientific-container case below.
        var type = declared ?? initializer.ResolvedType;
        // When the declared type is a scientific container and the initializer has the same kind
        // and an equal element type, the variable takes the initializer's type symbol instead of
        // the declared one.
        if (declared is { IsScientificContainer: true } && initializer.ResolvedType.Kind == declared.Kind && initializer.ResolvedType.ElementType?.Equals(declared.ElementType) == true)
            type = initializer.ResolvedType;
        // `var x = null` is rejected because nothing tells which Optional type to use. The
        // variable gets the Error type so later uses do not report again.
        if (declared is null && type.Kind == SemanticType.Null)
        {
            Error("SS3014", $"Cannot infer the type of '{syntax.Identifier.Text}' from 'null'; give it a type such as 'int?'.", syntax.Identifier.Span);
            type = TypeSymbol.Error;
        }
        // The variable is declared only after its initializer is bound, so a same-named reference
        // inside the initializer resolves to an outer symbol, not to this one.
        var variable = new VariableSymbol(syntax.Identifier.Text, type, syntax.Identifier.Span, BindsOnce(modifier));
        Declare(variable);
        return new BoundVariableDeclaration(variable, initializer, syntax.Span);
    }

    /// <summary>
    /// `let (a, b) = e`: a compiler variable holds e, then each name reads one element of it.
    /// </summary>
    private BoundStatement BindDestructuring(DestructuringDeclarationSyntax syntax)
    {
        // The initializer is bound and stored once in the temporary, so each name reads from it
        // without evaluating the expression again.
        var value = BindValue(syntax.Initializer);
        var type = value.ResolvedType;
        var modifier = syntax.ModifierKeyword?.Kind;
        // The counter makes each temporary's name unique, and the temporary is bound once. It is
        // the first declaration in the list, so it is initialised before any element is read.
        var temporary = new VariableSymbol($"<destructure{++temporaries}>", type, syntax.Initializer.Span, true);
        var declarations = new List<BoundVariableDeclaration> { new(temporary, value, syntax.Span) };
        // A tuple must have exactly as many elements as there are names. Arrays, lists and vectors
        // are accepted with no count check at bind time. Other kinds are reported, and names are
        // still declared afterwards so later code can bind.
        if (type.Kind == SemanticType.Tuple && type.ElementTypes.Count != syntax.Names.Count)
            Error("SS3001", $"Cannot destructure a tuple of {type.ElementTypes.Count} elements into {syntax.Names.Count} names.", syntax.Initializer.Span);
        else if (type.Kind is not (SemanticType.Tuple or SemanticType.Array or SemanticType.List or SemanticType.Vector or SemanticType.Error))
            Error("SS3001", $"Cannot destructure a value of type '{type}'; a tuple is needed.", syntax.Initializer.Span);
        for (int i = 0; i < syntax.Names.Count; i++)
        {
            var name = syntax.Names[i];
            // Discarded names are skipped, but i still advances. In `let (_, b) = t`, b reads
            // element 1.
            if (name.Text is "_" or "") continue;
            // A tuple gives each position its own type, and positions past the end get Error.
            // Arrays, lists and vectors give every name the common element type, or Error if there
            // is none.
            var elementType = type.Kind == SemanticType.Tuple ? (i < type.ElementTypes.Count ? type.ElementTypes[i] : TypeSymbol.Error)
                : type.ElementType ?? TypeSymbol.Error;
            // Each name reads `temporary[i]` with a literal Int index, typed as that element.
            var read = new BoundIndex(new BoundVariable(temporary, name.Span, type), new BoundLiteral(i, name.Span, TypeSymbol.Int), name.Span, elementType);
            var variable = new VariableSymbol(name.Text, elementType, name.Span, BindsOnce(modifier));
            Declare(variable);
            declarations.Add(new BoundVariableDeclaration(variable, read, syntax.Span));
        }
        return new BoundDestructuringDeclaration(declarations, syntax.Span);
    }

    private BoundStatement BindFor(ForStatementSyntax syntax)
    {
        // The collection is bound in the outer scope, before the loop variable exists, so it
        // cannot refer to the variable.
        var collection = BindValue(syntax.Collection);
        var type = collection.ResolvedType;
        // An Error collection type skips the element lookup, so one mistake is not reported twice.
        // A type with no element type is reported as not iterable.
        var element = IsError(type) ? TypeSymbol.Error : ElementOf(type);
        if (element is null)
        {
            Error("SS3001", $"Cannot loop over a value of type '{type}'.", syntax.Collection.Span);
            element = TypeSymbol.Error;
        }
        var saved = scope;
        scope = new Scope(scope, comparer);
        var variable = new VariableSymbol(syntax.Identifier.Text, element, syntax.Identifier.Span);
        Declare(variable);
        var body = BindLoopBody(syntax.Body);
        scope = saved;
        return new BoundFor(variable, collection, body, syntax.Span);
    }

    /// <summary>
    /// breakDepth is raised for all sections, which lets `break` leave a section even outside a
    /// loop.
    /// </summary>
    private BoundStatement BindSwitch(SwitchStatementSyntax syntax)
    {
        var value = BindValue(syntax.Expression);
        var arms = new List<BoundSwitchArm>();
        breakDepth++;
        foreach (var section in syntax.Sections)
        {
            BoundExpression? label = null;
            // A section without a label gets a null label.
            if (section.Label is not null)
            {
                // Each label is bound with the scrutinee's type as the expected type, then checked
                // against it. Every section body binds as its own scoped block.
                label = BindExpression(section.Label, value.ResolvedType);
                CheckComparable(value.ResolvedType, label, section.Label.Span);
            }
            arms.Add(new BoundSwitchArm(label, BindBlock(section.Body)));
        }
        breakDepth--;
        return new BoundSwitch(value, arms, syntax.Span);
    }

    /// <summary>
    /// A label is accepted when either type is Error, the two types are equal, or IsImplicit holds
    /// in either direction. Anything else reports SS3001 at the label.
    /// </summary>
    private void CheckComparable(TypeSymbol scrutinee, BoundExpression label, SourceSpan span)
    {
        var type = label.ResolvedType;
        if (IsError(scrutinee) || IsError(type) || scrutinee.Equals(type) || IsImplicit(type, scrutinee) || IsImplicit(scrutinee, type)) return;
        Error("SS3001", $"A case of type '{type}' cannot match a value of type '{scrutinee}'.", span);
    }

    private BoundStatement BindReturn(ReturnStatementSyntax syntax)
    {
        // Binds every returned value without a target type. The error paths use it so the values
        // still bind and report their own problems.
        BoundExpression[] Values() => syntax.Values.Select(v => BindValue(v)).ToArray();
        if (function is null)
        {
            Error("SS3010", "'return' is only allowed inside a function.", syntax.Span);
            return new BoundReturn(Values(), syntax.Span);
        }
        var symbol = function.Symbol;
        var name = DisplayName(symbol);
        // With an inferred return type, the values' types decide: none gives Unit, one gives that
        // value's type, and several give a tuple. For example, `return a, b` gives a tuple of a's
        // and b's types.
        if (function.InferReturn)
        {
            var values = Values();
            var type = values.Length switch
            {
                0 => TypeSymbol.Unit,
                1 => values[0].ResolvedType,
                _ => TypeSymbol.Tuple(values.Select(v => v.ResolvedType).ToArray()),
            };
            // The first return, or any return after the type became Error, sets the type. Later
            // returns widen it through CommonType. If no common type exists, the return reports
            // SS3010 unless its own type is Error.
            if (!function.ReturnSeen || IsError(symbol.ReturnType)) symbol.ReturnType = type;
            else if (CommonType([symbol.ReturnType, type]) is { } common) symbol.ReturnType = common;
            else if (!IsError(type))
                Error("SS3010", $"Function '{name}' returns '{symbol.ReturnType}' elsewhere but '{type}' here.", syntax.Span);
            function.ReturnSeen = true;
            return new BoundReturn(values, syntax.Span);
        }
        // With a declared return type: a Unit function takes no value, a non-Unit function needs
        // one, a single value is converted to the type, and several values must match a tuple of
        // the same arity element by element. Other shapes report SS3010.
        var expected = symbol.ReturnType;
        if (expected.Kind == SemanticType.Unit)
        {
            if (syntax.Values.Count > 0) Error("SS3010", $"Function '{name}' does not return a value.", syntax.Values[0].Span);
            return new BoundReturn(Values(), syntax.Span);
        }
        if (syntax.Values.Count == 0)
        {
            if (!IsError(expected)) Error("SS3010", $"Function '{name}' must return a value of type '{expected}'.", syntax.Span);
            return new BoundReturn([], syntax.Span);
        }
        if (syntax.Values.Count == 1) return new BoundReturn([BindConverted(syntax.Values[0], expected)], syntax.Span);
        if (expected.Kind == SemanticType.Tuple && expected.ElementTypes.Count == syntax.Values.Count)
            return new BoundReturn(syntax.Values.Select((v, i) => BindConverted(v, expected.ElementTypes[i])).ToArray(), syntax.Span);
        if (!IsError(expected)) Error("SS3010", $"Function '{name}' returns '{expected}', not {syntax.Values.Count} values.", syntax.Span);
        return new BoundReturn(Values(), syntax.Span);
    }

    private BoundStatement BindUnitDeclaration(UnitDeclarationSyntax syntax)
    {
        var name = syntax.Identifier.Text;
        // If the definition cannot be evaluated, where EvaluateUnit has already reported why, the
        // unit falls back to factor 1 and no dimension.
        var (factor, dimension) = EvaluateUnit(syntax.Definition) ?? (1, Dimension.None);
        var unit = new UnitSymbol(name, dimension, factor);
        if (name.Length > 0)
        {
            // A name already used by a local unit or a built-in one reports SS3007 and keeps the
            // earlier unit. An empty name is never registered.
            if (units.ContainsKey(name) || Units.TryGet(name, out _)) Error("SS3007", $"Unit '{name}' is already declared.", syntax.Identifier.Span);
            else units[name] = unit;
        }
        return new BoundUnitDeclaration(unit, syntax.Span);
    }

    /// <summary>
    /// The coherent value and dimension of a unit definition such as `1000 m` or `km / h`.
    /// </summary>
    private (double Factor, Dimension Dimension)? EvaluateUnit(ExpressionSyntax syntax)
    {
        // Recursive over the definition's syntax. Any null operand makes the whole result null,
        // and the error is reported where it arose. For example, `1000 m` gives 1000 times m's
        // factor with m's dimension. A unit with factor 1000 raised `^2` gives 1e6 with its
        // dimension squared. `a / b` divides the factors and divides the dimensions.
        switch (syntax)
        {
            case QuantityLiteralExpressionSyntax quantity:
                return UnitTerms(quantity.Terms) is { } terms ? (quantity.Value * terms.Factor, terms.Dimension) : null;
            // The conversion uses the invariant culture, so a literal's value does not depend on
            // the machine's locale.
            case LiteralExpressionSyntax { Value: int or long or double } literal:
                return (System.Convert.ToDouble(literal.Value, System.Globalization.CultureInfo.InvariantCulture), Dimension.None);
            case NameExpressionSyntax name:
                if (FindUnit(name.Identifier.Text) is { } unit) return (unit.Factor, unit.Dimension);
                Error("SS3019", $"Unknown unit '{name.Identifier.Text}'.", name.Span);
                return null;
            case ParenthesizedExpressionSyntax inner: return EvaluateUnit(inner.Expression);
            // Only an int literal exponent matches here. Any other right operand of `^` falls
            // through to the default error.
            case BinaryExpressionSyntax { OperatorToken.Kind: TokenKind.Caret, Right: LiteralExpressionSyntax { Value: int power } } binary:
                return EvaluateUnit(binary.Left) is { } basis ? (Math.Pow(basis.Factor, power), basis.Dimension.Power(power)) : null;
            case UnaryExpressionSyntax { OperatorToken.Kind: TokenKind.Minus } negative:
                return EvaluateUnit(negative.Operand) is { } value ? (-value.Factor, value.Dimension) : null;
            case BinaryExpressionSyntax { OperatorToken.Kind: TokenKind.Star or TokenKind.Slash } binary:
                if (EvaluateUnit(binary.Left) is not { } left || EvaluateUnit(binary.Right) is not { } right) return null;
                return binary.OperatorToken.Kind == TokenKind.Star ? (left.Factor * right.Factor, left.Dimension * right.Dimension)
                    : (left.Factor / right.Factor, left.Dimension / right.Dimension);
            default:
                Error("SS3019", "A unit is defined by a quantity such as '1000 m'.", syntax.Span);
                return null;
        }
    }

    /// <summary>
    /// Factor, dimension and written text of a unit expression like `m/s^2`; null (reported) for an
    /// unknown unit.
    /// </summary>
    private (double Factor, Dimension Dimension, string Text, UnitSymbol? Single)? UnitTerms(IReadOnlyList<UnitTermSyntax> terms)
    {
        // The factor starts at 1 and the dimension at None, and each term multiplies in
        // unit.Factor and unit.Dimension raised to the term's power. With no terms the result is
        // factor 1, no dimension and text "1".
        double factor = 1;
        var dimension = Dimension.None;
        var numerator = new List<string>();
        var denominator = new List<string>();
        UnitSymbol? single = null;
        foreach (var term in terms)
        {
            // The first unknown name reports SS3019, with a hint drawn from local and built-in
            // unit symbols, and makes the whole result null.
            if (FindUnit(term.Name.Text) is not { } unit)
            {
                Error("SS3019", $"Unknown unit '{term.Name.Text}'.{Hint(term.Name.Text, units.Keys.Concat(Units.BuiltIn.Select(u => u.Symbol)))}", term.Name.Span);
                return null;
            }
            factor *= Math.Pow(unit.Factor, term.Power);
            dimension *= unit.Dimension.Power(term.Power);
            int power = Math.Abs(term.Power);
            (term.Power < 0 ? denominator : numerator).Add(unit.Symbol + (power == 1 ? "" : "^" + power));
            // Single is set only for exactly one term with power 1. For more terms it stays null.
            single = terms.Count == 1 && term.Power == 1 ? unit : null;
        }
        // Numerator parts are joined by "*" and each denominator part is prefixed by "/". For
        // example, terms m and s^-2 give "m/s^2", and s^-1 alone gives "1/s".
        var text = (numerator.Count == 0 ? "1" : string.Join("*", numerator)) + (denominator.Count == 0 ? "" : "/" + string.Join("/", denominator));
        return (factor, dimension, text, single);
    }

    private BoundStatement BindAssignment(AssignmentStatementSyntax syntax)
    {
        var span = syntax.Span;
        switch (syntax.Target)
        {
            case NameExpressionSyntax name:
            {
                var text = name.Identifier.Text;
                // When the name is missing or resolves to a global, a member reachable through
                // ImplicitReceiver is tried first. Such a member takes precedence over a global of
                // the same name, but not over a non-global variable.
                var (variable, global) = FindVariable(text);
                if ((variable is null || global) && ImplicitReceiver(text, name.Span) is { } receiver)
                    return AssignMember(receiver, text, syntax.Value, name.Identifier, span);
                if (variable is null)
                {
                    // An undefined name reports SS3002 with a hint, and the value is still bound
                    // so its own errors are reported.
                    if (text.Length > 0) Error("SS3002", $"Undefined name '{text}'.{Hint(text, VisibleNames())}", name.Identifier.Span);
                    return new BoundExpressionStatement(BindValue(syntax.Value), span);
                }
                return AssignVariable(variable, syntax.Value, name.Identifier, span);
            }
            case IndexExpressionSyntax index: return BindIndexAssignment(index, syntax.Value, span);
            case MemberAccessExpressionSyntax access:
            {
                // A static target is tried before binding the target as a value: a static field of
                // a type, or a variable exported by an imported module. Anything else on a static
                // target cannot be assigned.
                if (StaticTarget(access.Target) is { } target)
                {
                    if (target.Type is { } type && StaticField(type, access.Name.Text) is { } field)
                        return AssignVariable(field, syntax.Value, access.Name, span);
                    if (target.Module is { } imported && ExportsOf<VariableSymbol>(imported, access.Name.Text).FirstOrDefault() is { } exported)
                        return AssignVariable(exported, syntax.Value, access.Name, span);
                    Error("SS3016", $"'{access.Name.Text}' cannot be assigned here.", access.Name.Span);
                    return new BoundExpressionStatement(BindValue(syntax.Value), span);
                }
                var receiver = BindValue(access.Target);
                return AssignMember(receiver, access.Name.Text, syntax.Value, access.Name, span);
            }
            default:
                Error("SS3016", "Only a variable, an element `a[i]` or a member `o.f` can be assigned.", syntax.Target.Span);
                return new BoundExpressionStatement(BindValue(syntax.Value), span);
        }
    }

    private BoundStatement AssignVariable(VariableSymbol variable, ExpressionSyntax valueSyntax, SyntaxToken name, SourceSpan span)
    {
        // The value is converted to the variable's type before the read-only check, so conversion
        // errors are reported even for bind-once targets.
        var value = BindConverted(valueSyntax, variable.ResolvedType);
        // A bind-once variable may still be assigned while binding a constructor, but only if its
        // name contains '.'.
        if (variable.IsReadOnly && !(variable.Name.Contains('.') && function?.Symbol.IsConstructor == true))
            Error("SS3004", $"Cannot assign to '{name.Text}': it is bound once (let, const or readonly).", name.Span);
        return new BoundAssignment(variable, value, span);
    }

    /// <summary>
    /// `o.f = v` for fields, auto-properties, events, computed properties and extension property
    /// setters.
    /// </summary>
    private BoundStatement AssignMember(BoundExpression receiver, string name, ExpressionSyntax valueSyntax, SyntaxToken nameToken, SourceSpan span)
    {
        // Member lookup order is: stored members of a user type, then an extension property
        // setter. If neither is found, the error depends on whether an extension property without
        // a setter exists.
        var type = receiver.ResolvedType;
        if (IsError(type)) return new BoundExpressionStatement(BindValue(valueSyntax), span);
        if (type.UserType is { } user && FindStoredMember(user, name) is { } member)
        {
            // A static member that has a static field variable is assigned as that variable, which
            // applies the variable rules instead of the member rules.
            if (member.IsStatic && StaticField(member.DeclaringType, member.Name) is { } global)
                return AssignVariable(global, valueSyntax, nameToken, span);
            // The member's type is specialised with the receiver's type arguments before
            // conversion, so a generic field takes a value of its concrete type.
            var value = BindConverted(valueSyntax, Substitute(member.Type, TypeArguments(type)));
            bool inside = InsideType(member.DeclaringType);
            bool constructing = inside && function?.Symbol.IsConstructor == true;
            switch (member)
            {
                case FieldSymbol field:
                    // The private check comes first. A readonly field is reported only if that
                    // check passed and the code is not in a constructor of the declaring type.
                    if (field.Access == AccessModifier.Private && !inside) Error("SS3017", $"Field '{name}' of '{user.Name}' is private.", nameToken.Span);
                    else if (field.IsReadOnly && !constructing) Error("SS3004", $"Cannot assign to readonly field '{name}' outside a constructor of '{field.DeclaringType.Name}'.", nameToken.Span);
                    break;
                case PropertySymbol property:
                    // A property found in accessors is assigned by calling its setter with the
                    // receiver as the first argument and the value as the second. A property with
                    // no setter reports SS3016 and falls through to a plain member assignment.
                    if (accessors.TryGetValue(property, out var pair))
                    {
                        if (pair.Set is null) { Error("SS3016", $"Property '{name}' has no setter.", nameToken.Span); break; }
                        return new BoundExpressionStatement(new BoundFunctionCall(pair.Set, [receiver, value], Span(nameToken.Span, span), TypeSymbol.Unit), span);
                    }
                    // A property without a setter may still be assigned in a constructor of its
                    // own type. A private setter is reported only outside that type.
                    if (property.SetterAccess is null && !constructing) Error("SS3016", $"Property '{name}' has no setter.", nameToken.Span);
                    else if (property.SetterAccess == AccessModifier.Private && !inside) Error("SS3017", $"The setter of '{name}' is private.", nameToken.Span);
                    break;
                case EventSymbol userEvent:
                    if (userEvent.Access == AccessModifier.Private && !inside) Error("SS3017", $"Event '{name}' of '{user.Name}' is private.", nameToken.Span);
                    break;
            }
            // Errors above do not stop binding: a BoundFieldAssignment is still returned.
            return new BoundFieldAssignment(receiver, member, value, span);
        }
        if (FindExtension(ExtensionMemberKind.ExtensionPropertySetter, name, type) is { } setter)
        {
            return new BoundExpressionStatement(BindCallWith(setter, [receiver], [valueSyntax], [], Span(nameToken.Span, span), null), span);
        }
        if (type.UserType is not null && FindExtension(ExtensionMemberKind.ExtensionProperty, name, type) is not null)
            Error("SS3016", $"Property '{name}' has no setter.", nameToken.Span);
        else Error("SS3009", $"Type '{type}' has no member '{name}'.{Hint(name, MemberNames(type))}", nameToken.Span);
        return new BoundExpressionStatement(BindValue(valueSyntax), span);
    }

    private BoundStatement BindIndexAssignment(IndexExpressionSyntax target, ExpressionSyntax valueSyntax, SourceSpan span)
    {
        var collection = BindValue(target.Target);
        var type = collection.ResolvedType;
        // The index span runs from the end of the target to the end of the whole expression, so it
        // covers the bracketed part.
        var indexSpan = new SourceSpan(target.Target.Span.End, target.Span.End);
        if (IsError(type)) return new BoundIndexAssignment(collection, BindValue(target.Index), BindValue(valueSyntax), indexSpan, span);
        // A type with an indexer is assigned through its setter, called on the collection with the
        // index and value as arguments and mapped by indexer.Map. Without a setter the indexer is
        // read-only.
        if (IndexerOf(type) is { } indexer)
        {
            if (indexer.Setter is null)
            {
                Error("SS3016", $"The indexer of '{type}' is read-only.", target.Span);
                return new BoundExpressionStatement(BindValue(valueSyntax), span);
            }
            return new BoundExpressionStatement(BindCallWith(indexer.Setter, [collection], [target.Index, valueSyntax], [], indexSpan, indexer.Map), span);
        }
        // Only arrays, lists, vectors, matrices and tensors allow element assignment. Each takes
        // an Int index and a value converted to its element type.
        var element = type.Kind is SemanticType.Array or SemanticType.List or SemanticType.Vector or SemanticType.Matrix or SemanticType.Tensor ? ElementOf(type) : null;
        var index = BindConverted(target.Index, TypeSymbol.Int);
        if (element is null)
        {
            // Other kinds report SS3016, with a dedicated message for strings, and still bind the
            // index and value.
            Error("SS3016", type.Kind == SemanticType.String ? "Strings cannot be changed in place." : $"Elements of a '{type}' cannot be assigned.", target.Span);
            return new BoundIndexAssignment(collection, index, BindValue(valueSyntax), indexSpan, span);
        }
        return new BoundIndexAssignment(collection, index, BindConverted(valueSyntax, element), indexSpan, span);
    }

    private BoundStatement BindExpressionStatement(ExpressionStatementSyntax syntax)
    {
        // `o.f++` and `a[i]++` are assignments of the old value plus or minus one.
        if (syntax.Expression is PostfixExpressionSyntax postfix && (postfix.Operand is MemberAccessExpressionSyntax or IndexExpressionSyntax
            || postfix.Operand is NameExpressionSyntax name && FindVariable(name.Identifier.Text) is not (_, false) && ImplicitReceiver(name.Identifier.Text, name.Span) is not null))
        {
            // The operand is bound here only to check its type. The same operand syntax is bound
            // again as both target and left operand of the assignment.
            var current = BindValue(postfix.Operand);
            if (IsError(current.ResolvedType)) return new BoundExpressionStatement(current, syntax.Span);
            if (!current.ResolvedType.IsNumeric)
            {
                Error("SS3011", $"Operator '{postfix.OperatorToken.Text}' needs a number, not '{current.ResolvedType}'.", postfix.OperatorToken.Span);
                return new BoundExpressionStatement(current, syntax.Span);
            }
            // Builds `operand + 1` or `operand - 1` from the operator token's span. For example,
            // `a[i]++` becomes `a[i] = a[i] + 1`, which BindAssignment then binds like written
            // code.
            var stepped = new BinaryExpressionSyntax(postfix.Operand,
                new SyntaxToken(postfix.OperatorToken.Kind == TokenKind.PlusPlus ? TokenKind.Plus : TokenKind.Minus, postfix.OperatorToken.Kind == TokenKind.PlusPlus ? "+" : "-", postfix.OperatorToken.Span),
                new LiteralExpressionSyntax(new SyntaxToken(TokenKind.Number, "1", postfix.OperatorToken.Span, 1), 1, postfix.OperatorToken.Span), postfix.Span);
            return BindAssignment(new AssignmentStatementSyntax(postfix.Operand, stepped, syntax.Span));
        }
        return new BoundExpressionStatement(BindExpression(syntax.Expression), syntax.Span);
    }
}
