/*
 * The bound tree: what the binder makes of the syntax, with every name resolved and every
 * expression typed. Each concrete node derives directly from BoundStatement or BoundExpression, so
 * walkers can switch over all of them in one switch. A statement's document is the SourceName of
 * its span. The interpreter runs this tree as it is.
 */
namespace SS.Compiler;

public sealed record BoundProgram(IReadOnlyList<BoundStatement> Statements, GpuExecutionOptions GpuOptions);

public abstract record BoundStatement(SourceSpan Span)
{
    public string? SourceName => Span.Start.SourceName;
}

public abstract record BoundExpression(SourceSpan Span, TypeSymbol ResolvedType);

public sealed record BoundUnitDeclaration(UnitSymbol Unit, SourceSpan Span) : BoundStatement(Span);

/// <summary>
/// A type declaration. Its methods follow it in the program as BoundFunctionDeclarations.
/// </summary>
public sealed record BoundUserTypeDeclaration(UserTypeSymbol Type, SourceSpan Span) : BoundStatement(Span);

/// <summary>
/// `break` (IsBreak) or `continue`.
/// </summary>
public sealed record BoundLoopControl(bool IsBreak, SourceSpan Span) : BoundStatement(Span);

public sealed record BoundVariableDeclaration(VariableSymbol Variable, BoundExpression Initializer, SourceSpan Span) : BoundStatement(Span);

/// <summary>
/// `let (a, b) = e`: the first declaration holds e in a compiler variable, each later one reads one
/// tuple element of it (BoundIndex with a constant index). Discards get no declaration.
/// </summary>
public sealed record BoundDestructuringDeclaration(IReadOnlyList<BoundVariableDeclaration> Declarations, SourceSpan Span) : BoundStatement(Span);

public sealed record BoundAssignment(VariableSymbol Variable, BoundExpression Expression, SourceSpan Span) : BoundStatement(Span);

public sealed record BoundExpressionStatement(BoundExpression Expression, SourceSpan Span) : BoundStatement(Span);

public sealed record BoundBlock(IReadOnlyList<BoundStatement> Statements, SourceSpan Span) : BoundStatement(Span);

public sealed record BoundIf(BoundExpression Condition, BoundStatement ThenBlock, BoundStatement? ElseStatement, SourceSpan Span) : BoundStatement(Span);

public sealed record BoundWhile(BoundExpression Condition, BoundStatement Body, SourceSpan Span) : BoundStatement(Span);

/// <summary>
/// `for x in collection`: arrays, lists, sets, ranges, strings, vectors.
/// </summary>
public sealed record BoundFor(VariableSymbol Variable, BoundExpression Collection, BoundStatement Body, SourceSpan Span) : BoundStatement(Span);

/// <summary>
/// A missing condition binds as the literal true.
/// </summary>
public sealed record BoundCStyleFor(BoundStatement? Initializer, BoundExpression Condition, BoundStatement? Increment, BoundStatement Body, SourceSpan Span) : BoundStatement(Span);

public sealed record BoundSwitch(BoundExpression Expression, IReadOnlyList<BoundSwitchArm> Arms, SourceSpan Span) : BoundStatement(Span);

/// <summary>
/// A switch-statement section; Label null is `default`.
/// </summary>
public sealed record BoundSwitchArm(BoundExpression? Label, BoundStatement Body);

/// <summary>
/// Values is empty for a bare return; several values return a tuple.
/// </summary>
public sealed record BoundReturn(IReadOnlyList<BoundExpression> Values, SourceSpan Span) : BoundStatement(Span);

public sealed record BoundFunctionDeclaration(FunctionSymbol Function, BoundBlock Body, SourceSpan Span) : BoundStatement(Span)
{
    public ExtensionMemberKind ExtensionMemberKind => Function.ExtensionMemberKind;
}

/// <summary>
/// `a[i] = v`; IndexSpan is the `[i]` part.
/// </summary>
public sealed record BoundIndexAssignment(BoundExpression Target, BoundExpression Index, BoundExpression Value, SourceSpan IndexSpan, SourceSpan Span) : BoundStatement(Span);

/// <summary>
/// `o.f = v` for a field or auto-property (Field) of the object Target.
/// </summary>
public sealed record BoundFieldAssignment(BoundExpression Target, MemberSymbol Field, BoundExpression Value, SourceSpan Span) : BoundStatement(Span);

/// <summary>
/// `try { } catch (code, message) { } finally { }`; the catch variables are strings.
/// </summary>
public sealed record BoundTry(BoundBlock Body, VariableSymbol? CodeVariable, VariableSymbol? MessageVariable, BoundBlock? CatchBody, BoundBlock? FinallyBody, SourceSpan Span) : BoundStatement(Span);

public sealed record BoundThrow(BoundExpression? Code, BoundExpression? Message, SourceSpan Span) : BoundStatement(Span);

public sealed record BoundGpuBlock(BoundBlock Body, SourceSpan Span) : BoundStatement(Span);

/// <summary>
/// `using let f = openFile(...) { ... }`: the resource is closed when the body ends.
/// </summary>
public sealed record BoundResourceScope(BoundVariableDeclaration Declaration, BoundBlock Body, SourceSpan Span) : BoundStatement(Span);

/// <summary>
/// A constant: int, long, double, string, bool or null. A function name used as a value is a
/// literal whose Value is the FunctionSymbol (delegate type); `typeof(x)` is a literal whose Value
/// is the TypeSymbol (type Type).
/// </summary>
public sealed record BoundLiteral(object? Value, SourceSpan Span, TypeSymbol ResolvedType) : BoundExpression(Span, ResolvedType);

/// <summary>
/// A quantity literal, its value in coherent SI units; its type is real with the written unit
/// preferred.
/// </summary>
public sealed record BoundQuantityLiteral(double CoherentValue, SourceSpan Span, TypeSymbol ResolvedType) : BoundExpression(Span, ResolvedType);

/// <summary>
/// A variable, parameter, `this`, or a static field (a variable named "Type.field").
/// </summary>
public sealed record BoundVariable(VariableSymbol Variable, SourceSpan Span, TypeSymbol ResolvedType) : BoundExpression(Span, ResolvedType);

/// <summary>
/// `x++` / `x--`: the value is the old value.
/// </summary>
public sealed record BoundIncrement(VariableSymbol Variable, bool IsIncrement, SourceSpan Span, TypeSymbol ResolvedType) : BoundExpression(Span, ResolvedType);

public sealed record BoundEnumValue(UserTypeSymbol Declaration, string Name, SourceSpan Span, TypeSymbol ResolvedType) : BoundExpression(Span, ResolvedType);

public sealed record BoundRange(BoundExpression Start, BoundExpression End, bool IsInclusive, SourceSpan Span, TypeSymbol ResolvedType) : BoundExpression(Span, ResolvedType);

public sealed record BoundSlice(BoundExpression Target, BoundExpression Range, SourceSpan Span, TypeSymbol ResolvedType) : BoundExpression(Span, ResolvedType);

/// <summary>
/// `new T(args)`; Constructor is null when the type declares none (fields keep their initializers).
/// </summary>
public sealed record BoundObjectCreation(UserTypeSymbol Declaration, FunctionSymbol? Constructor, IReadOnlyList<BoundExpression> Arguments, SourceSpan Span, TypeSymbol ResolvedType) : BoundExpression(Span, ResolvedType);

/// <summary>
/// Reads a field or auto-property of an object.
/// </summary>
public sealed record BoundFieldAccess(BoundExpression Target, MemberSymbol Field, SourceSpan Span, TypeSymbol ResolvedType) : BoundExpression(Span, ResolvedType);

/// <summary>
/// A built-in property: Name, FullName of a Type; Rank, Shape, Rows, Columns of a container.
/// </summary>
public sealed record BoundPropertyAccess(BoundExpression Target, string Name, SourceSpan Span, TypeSymbol ResolvedType) : BoundExpression(Span, ResolvedType);

/// <summary>
/// A call through an interface-typed receiver, dispatched on the receiver's runtime type.
/// </summary>
public sealed record BoundInterfaceCall(BoundExpression Receiver, InterfaceMemberSymbol Member, IReadOnlyList<BoundExpression> Arguments, SourceSpan Span, TypeSymbol ResolvedType) : BoundExpression(Span, ResolvedType);

/// <summary>
/// `a?.b`: evaluates Target; when it holds no value (null, or an error Result) the result is null,
/// else Access runs with Variable bound to the payload.
/// </summary>
public sealed record BoundConditionalAccess(BoundExpression Target, VariableSymbol Variable, BoundExpression Access, SourceSpan Span, TypeSymbol ResolvedType) : BoundExpression(Span, ResolvedType);

public sealed record BoundUnary(TokenKind OperatorKind, BoundExpression Operand, SourceSpan Span, TypeSymbol ResolvedType) : BoundExpression(Span, ResolvedType);

public sealed record BoundBinary(BoundExpression Left, TokenKind OperatorKind, BoundExpression Right, SourceSpan Span, TypeSymbol ResolvedType) : BoundExpression(Span, ResolvedType);

/// <summary>
/// Converts Expression to ResolvedType (numeric widening, T to Optional/Result, array literal to
/// List/Set/Vector, ...).
/// </summary>
public sealed record BoundConversion(BoundExpression Expression, SourceSpan Span, TypeSymbol ResolvedType) : BoundExpression(Span, ResolvedType);

public sealed record BoundPrintCall(IReadOnlyList<BoundExpression> Arguments, SourceSpan Span, TypeSymbol ResolvedType) : BoundExpression(Span, ResolvedType);

public sealed record BoundMathCall(MathOperation Operation, BoundExpression Argument, SourceSpan Span, TypeSymbol ResolvedType) : BoundExpression(Span, ResolvedType)
{
    public IReadOnlyList<BoundExpression> Arguments => [Argument];
}

/// <summary>
/// A call of a declared function. Methods and extensions get the receiver as Arguments[0]; an
/// instance method call dispatches on the receiver's runtime type. The span starts at the callee
/// name and ends after the argument list.
/// </summary>
public sealed record BoundFunctionCall(FunctionSymbol Function, IReadOnlyList<BoundExpression> Arguments, SourceSpan Span, TypeSymbol ResolvedType) : BoundExpression(Span, ResolvedType);

/// <summary>
/// Calls a function value.
/// </summary>
public sealed record BoundDelegateCall(BoundExpression Target, IReadOnlyList<BoundExpression> Arguments, SourceSpan Span, TypeSymbol ResolvedType) : BoundExpression(Span, ResolvedType);

public sealed record BoundJacobianCall(BoundFunctionCall FunctionCall, SourceSpan Span, TypeSymbol ResolvedType) : BoundExpression(Span, ResolvedType);

public sealed record BoundNonlinearSolveCall(BoundFunctionCall FunctionCall, BoundExpression AbsoluteTolerance, BoundExpression RelativeTolerance, BoundExpression MaximumIterations, SourceSpan Span, TypeSymbol ResolvedType) : BoundExpression(Span, ResolvedType);

public sealed record BoundHeterogeneousCall(HeterogeneousOperation Operation, IReadOnlyList<BoundExpression> Arguments, SourceSpan Span, TypeSymbol ResolvedType) : BoundExpression(Span, ResolvedType);

public sealed record BoundGpuQuery(GpuQueryOperation Operation, IReadOnlyList<BoundExpression> Arguments, SourceSpan Span, TypeSymbol ResolvedType) : BoundExpression(Span, ResolvedType);

/// <summary>
/// `magnitude(q)` or `inUnit(q, unit)`; Unit is the unit named by the second argument.
/// </summary>
public sealed record BoundQuantityCall(QuantityOperation Operation, BoundExpression Quantity, UnitSymbol? Unit, SourceSpan Span, TypeSymbol ResolvedType) : BoundExpression(Span, ResolvedType);

/// <summary>
/// A collection built-in; the collection is Arguments[0] (also for `xs.push(1)`).
/// </summary>
public sealed record BoundCollectionCall(CollectionOperation Operation, IReadOnlyList<BoundExpression> Arguments, SourceSpan Span, TypeSymbol ResolvedType) : BoundExpression(Span, ResolvedType);

public sealed record BoundIoCall(IoOperation Operation, IReadOnlyList<BoundExpression> Arguments, SourceSpan Span, TypeSymbol ResolvedType) : BoundExpression(Span, ResolvedType);

public sealed record BoundDataCall(DataOperation Operation, IReadOnlyList<BoundExpression> Arguments, SourceSpan Span, TypeSymbol ResolvedType) : BoundExpression(Span, ResolvedType);

/// <summary>
/// `[a, b]` or `(a, b)`: the value's shape follows ResolvedType (array, matrix, list, set, vector,
/// tuple).
/// </summary>
public sealed record BoundArray(IReadOnlyList<BoundExpression> Elements, SourceSpan Span, TypeSymbol ResolvedType) : BoundExpression(Span, ResolvedType);

/// <summary>
/// `a[i]`: arrays, lists, strings, tuples (constant index), matrices (a row), vectors.
/// </summary>
public sealed record BoundIndex(BoundExpression Target, BoundExpression Index, SourceSpan Span, TypeSymbol ResolvedType) : BoundExpression(Span, ResolvedType);

/// <summary>
/// What an expression that could not be bound becomes.
/// </summary>
public sealed record BoundError(SourceSpan Span, TypeSymbol ResolvedType) : BoundExpression(Span, ResolvedType);

public sealed record BoundSwitchExpression(BoundExpression Expression, IReadOnlyList<BoundSwitchExpressionArm> Arms, SourceSpan Span, TypeSymbol ResolvedType) : BoundExpression(Span, ResolvedType);

/// <summary>
/// One arm: a type pattern (PatternType, with DeclarationVariable bound to the value), a constant
/// (Pattern) or the discard (both null).
/// </summary>
public sealed record BoundSwitchExpressionArm(TypeSymbol? PatternType, BoundExpression? Pattern, VariableSymbol? DeclarationVariable, BoundExpression Value);
