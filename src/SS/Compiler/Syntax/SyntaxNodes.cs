/*
 * The syntax tree the parser builds. Every statement node derives directly from StatementSyntax
 * and every expression node from ExpressionSyntax, so walkers can switch over them freely. A node
 * the parser had to make up while recovering from an error has tokens with empty text.
 */
namespace SS.Compiler;

public abstract record SyntaxNode(SourceSpan Span);

public abstract record StatementSyntax(SourceSpan Span) : SyntaxNode(Span);

public abstract record ExpressionSyntax(SourceSpan Span) : SyntaxNode(Span);

public sealed record CompilationUnitSyntax(ModuleDeclarationSyntax? ModuleDeclaration, IReadOnlyList<ImportDirectiveSyntax> Imports, IReadOnlyList<StatementSyntax> Statements, SourceSpan Span) : SyntaxNode(Span);

public sealed record ModuleDeclarationSyntax(SyntaxToken Name, SourceSpan Span) : SyntaxNode(Span);

public sealed record ImportDirectiveSyntax(SyntaxToken Name, SyntaxToken? Alias, SourceSpan Span) : SyntaxNode(Span)
{
    /// <summary>
    /// The name the import is reachable under: the alias when given, else the module name.
    /// </summary>
    public string BindingName => (Alias ?? Name).Text;
}

/// <summary>
/// `int`, `Point`, `List&lt;int&gt;`, `double[][]`, `int?`, `(int, string)`. A tuple type has its
/// elements in TupleElements and a NameToken whose text is the written tuple.
/// </summary>
public sealed record TypeSyntax(SyntaxToken NameToken, IReadOnlyList<TypeSyntax> TypeArguments, int ArrayRank, bool IsNullable, IReadOnlyList<TypeSyntax> TupleElements, SourceSpan Span) : SyntaxNode(Span);

/// <summary>
/// `Type name`, `name: Type` or the receiver `this Type name`.
/// </summary>
public sealed record ParameterSyntax(SyntaxToken? ThisKeyword, TypeSyntax Type, SyntaxToken Identifier, SourceSpan Span) : SyntaxNode(Span);

/// <summary>
/// `T` or `T: numeric`.
/// </summary>
public sealed record TypeParameterSyntax(SyntaxToken Identifier, SyntaxToken? Constraint, SourceSpan Span) : SyntaxNode(Span);

public sealed record ModifierSyntax(SyntaxKind Kind);

public sealed record BlockStatementSyntax(SyntaxToken OpenBraceToken, IReadOnlyList<StatementSyntax> Statements, SourceSpan Span) : StatementSyntax(Span);

/// <summary>
/// `[export] [external] function [get|set] [Type.]name[&lt;T&gt;](params) [-> R | -> (A, B)] body`.
/// Body is never null: an expression body `=> e` becomes a block holding `return e`, and a function
/// with no body (external) gets an empty block. Methods of a type are also FunctionDeclarationSyntax
/// (see MethodDeclarationSyntax), with the receiver `this` as their first parameter.
/// </summary>
public sealed record FunctionDeclarationSyntax(
    SyntaxToken? ExportKeyword,
    SyntaxToken? ExternalKeyword,
    SyntaxToken? AccessorKeyword,
    SyntaxToken? ReceiverTypeName,
    SyntaxToken Identifier,
    IReadOnlyList<TypeParameterSyntax> TypeParameters,
    IReadOnlyList<ParameterSyntax> Parameters,
    TypeSyntax? ReturnType,
    IReadOnlyList<TypeSyntax> TupleReturnTypes,
    BlockStatementSyntax Body,
    SourceSpan Span) : StatementSyntax(Span);

/// <summary>
/// `[export] [let|var|const|readonly] [Type] name = expr` or `Type name = expr`.
/// </summary>
public sealed record VariableDeclarationSyntax(SyntaxToken? ExportKeyword, SyntaxToken? ModifierKeyword, TypeSyntax? DeclaredType, SyntaxToken Identifier, ExpressionSyntax? Initializer, SourceSpan Span) : StatementSyntax(Span);

/// <summary>
/// `let (a, b) = expr`; `_` discards.
/// </summary>
public sealed record DestructuringDeclarationSyntax(SyntaxToken? ModifierKeyword, IReadOnlyList<SyntaxToken> Names, ExpressionSyntax Initializer, SourceSpan Span) : StatementSyntax(Span);

/// <summary>
/// A field, auto-property, event or indexer of a type. Kind says which. A property has Getter and
/// (optionally) Setter; an indexer has IndexParameter and accessors whose Body is a block.
/// </summary>
public sealed record MemberDeclarationSyntax(
    SyntaxKind Kind,
    IReadOnlyList<ModifierSyntax> Modifiers,
    TypeSyntax Type,
    SyntaxToken Name,
    ParameterSyntax? IndexParameter,
    AccessorSyntax? Getter,
    AccessorSyntax? Setter,
    ExpressionSyntax? Initializer,
    SourceSpan Span) : SyntaxNode(Span);

/// <summary>
/// `get;`, `private set;`, `get => expr`, `set { ... }`. Body is null for an auto accessor.
/// </summary>
public sealed record AccessorSyntax(SyntaxToken Keyword, IReadOnlyList<ModifierSyntax> Modifiers, BlockStatementSyntax? Body, SourceSpan Span) : SyntaxNode(Span);

/// <summary>
/// A method or constructor of a type. Name and SourceName are both the name as written. Function
/// carries the receiver `this` first in its parameters unless the method is static.
/// </summary>
public sealed record MethodDeclarationSyntax(IReadOnlyList<ModifierSyntax> Modifiers, SyntaxToken Name, bool IsConstructor, FunctionDeclarationSyntax Function, SourceSpan Span) : SyntaxNode(Span)
{
    public SyntaxToken SourceName => Name;
}

/// <summary>
/// An interface member `Type Name(params)` (no body).
/// </summary>
public sealed record InterfaceMemberSyntax(TypeSyntax ReturnType, SyntaxToken Name, IReadOnlyList<ParameterSyntax> Parameters, SourceSpan Span) : SyntaxNode(Span);

/// <summary>
/// `[export] class|struct|record|interface|enum Name[&lt;T&gt;] [: Base, IFace] { members }`.
/// </summary>
public sealed record TypeDeclarationSyntax(
    SyntaxToken? ExportKeyword,
    SyntaxToken KindKeyword,
    SyntaxToken Name,
    IReadOnlyList<TypeParameterSyntax> TypeParameters,
    IReadOnlyList<TypeSyntax> BaseTypes,
    IReadOnlyList<MemberDeclarationSyntax> Fields,
    IReadOnlyList<MethodDeclarationSyntax> Methods,
    IReadOnlyList<InterfaceMemberSyntax> InterfaceMembers,
    IReadOnlyList<SyntaxToken> EnumMembers,
    SourceSpan Span) : StatementSyntax(Span);

/// <summary>
/// `unit km = 1000 m`.
/// </summary>
public sealed record UnitDeclarationSyntax(SyntaxToken Identifier, ExpressionSyntax Definition, SourceSpan Span) : StatementSyntax(Span);

public sealed record IfStatementSyntax(ExpressionSyntax Condition, StatementSyntax ThenBlock, StatementSyntax? ElseStatement, SourceSpan Span) : StatementSyntax(Span);

public sealed record WhileStatementSyntax(ExpressionSyntax Condition, StatementSyntax Body, SourceSpan Span) : StatementSyntax(Span);

/// <summary>
/// `for x in collection { ... }`.
/// </summary>
public sealed record ForStatementSyntax(SyntaxToken Identifier, ExpressionSyntax Collection, BlockStatementSyntax Body, SourceSpan Span) : StatementSyntax(Span);

/// <summary>
/// `for (init; cond; step) body`; each part may be missing.
/// </summary>
public sealed record CStyleForStatementSyntax(StatementSyntax? Initializer, ExpressionSyntax? Condition, StatementSyntax? Increment, StatementSyntax Body, SourceSpan Span) : StatementSyntax(Span);

/// <summary>
/// `switch e { case v: ... default: ... }`. A default section has a null Label.
/// </summary>
public sealed record SwitchStatementSyntax(ExpressionSyntax Expression, IReadOnlyList<SwitchSectionSyntax> Sections, SourceSpan Span) : StatementSyntax(Span);

public sealed record SwitchSectionSyntax(ExpressionSyntax? Label, BlockStatementSyntax Body, SourceSpan Span) : SyntaxNode(Span);

/// <summary>
/// `try { } catch (code, message) { } finally { }`.
/// </summary>
public sealed record TryStatementSyntax(BlockStatementSyntax Body, SyntaxToken? CodeName, SyntaxToken? MessageName, BlockStatementSyntax? CatchBody, BlockStatementSyntax? FinallyBody, SourceSpan Span) : StatementSyntax(Span);

/// <summary>
/// `throw "Code", "Message"`.
/// </summary>
public sealed record ThrowStatementSyntax(ExpressionSyntax? Code, ExpressionSyntax? Message, SourceSpan Span) : StatementSyntax(Span);

/// <summary>
/// `return`, `return x` or `return a, b`.
/// </summary>
public sealed record ReturnStatementSyntax(IReadOnlyList<ExpressionSyntax> Values, SourceSpan Span) : StatementSyntax(Span);

/// <summary>
/// `break` or `continue`.
/// </summary>
public sealed record LoopControlStatementSyntax(SyntaxToken Keyword, SourceSpan Span) : StatementSyntax(Span);

/// <summary>
/// `using let f = openFile("out.txt") { ... }`.
/// </summary>
public sealed record ResourceScopeStatementSyntax(VariableDeclarationSyntax Declaration, BlockStatementSyntax Body, SourceSpan Span) : StatementSyntax(Span);

/// <summary>
/// `gpu { ... }`.
/// </summary>
public sealed record GpuStatementSyntax(BlockStatementSyntax Body, SourceSpan Span) : StatementSyntax(Span);

/// <summary>
/// `target = value` where target is a name, `a[i]` or `o.f`.
/// </summary>
public sealed record AssignmentStatementSyntax(ExpressionSyntax Target, ExpressionSyntax Value, SourceSpan Span) : StatementSyntax(Span);

public sealed record ExpressionStatementSyntax(ExpressionSyntax Expression, SourceSpan Span) : StatementSyntax(Span);

/// <summary>
/// A number, string, `true`, `false` or `null`; Value is the token's value (bool for true/false,
/// null for null).
/// </summary>
public sealed record LiteralExpressionSyntax(SyntaxToken Token, object? Value, SourceSpan Span) : ExpressionSyntax(Span);

/// <summary>
/// A number followed by a unit expression: `9.81 m/s^2`.
/// </summary>
public sealed record QuantityLiteralExpressionSyntax(SyntaxToken NumberToken, double Value, IReadOnlyList<UnitTermSyntax> Terms, SourceSpan Span) : ExpressionSyntax(Span);

/// <summary>
/// One unit factor of a quantity literal: `s^2` in the denominator has Power -2.
/// </summary>
public sealed record UnitTermSyntax(SyntaxToken Name, int Power);

public sealed record NameExpressionSyntax(SyntaxToken Identifier, SourceSpan Span) : ExpressionSyntax(Span);

public sealed record ThisExpressionSyntax(SourceSpan Span) : ExpressionSyntax(Span);

/// <summary>
/// `-x`, `not x`, `!x`.
/// </summary>
public sealed record UnaryExpressionSyntax(SyntaxToken OperatorToken, ExpressionSyntax Operand, SourceSpan Span) : ExpressionSyntax(Span);

public sealed record BinaryExpressionSyntax(ExpressionSyntax Left, SyntaxToken OperatorToken, ExpressionSyntax Right, SourceSpan Span) : ExpressionSyntax(Span);

/// <summary>
/// `a..b` or `a..=b`.
/// </summary>
public sealed record RangeExpressionSyntax(ExpressionSyntax Start, ExpressionSyntax End, bool IsInclusive, SourceSpan Span) : ExpressionSyntax(Span);

/// <summary>
/// `x++` or `x--`.
/// </summary>
public sealed record PostfixExpressionSyntax(ExpressionSyntax Operand, SyntaxToken OperatorToken, SourceSpan Span) : ExpressionSyntax(Span);

/// <summary>
/// `f(a, b)`, `o.m(a)`, `first&lt;int&gt;(xs)`, `int(x)`.
/// </summary>
public sealed record CallExpressionSyntax(ExpressionSyntax Target, IReadOnlyList<TypeSyntax> TypeArguments, IReadOnlyList<ExpressionSyntax> Arguments, SourceSpan Span) : ExpressionSyntax(Span);

/// <summary>
/// `a[i]`; a slice when Index is a range.
/// </summary>
public sealed record IndexExpressionSyntax(ExpressionSyntax Target, ExpressionSyntax Index, SourceSpan Span) : ExpressionSyntax(Span);

/// <summary>
/// `a.b` or `a?.b`.
/// </summary>
public sealed record MemberAccessExpressionSyntax(ExpressionSyntax Target, SyntaxToken Name, bool IsConditional, SourceSpan Span) : ExpressionSyntax(Span);

/// <summary>
/// `[1, 2, 3]`.
/// </summary>
public sealed record ArrayLiteralExpressionSyntax(IReadOnlyList<ExpressionSyntax> Elements, SourceSpan Span) : ExpressionSyntax(Span);

/// <summary>
/// `(1, "a")`.
/// </summary>
public sealed record TupleExpressionSyntax(IReadOnlyList<ExpressionSyntax> Elements, SourceSpan Span) : ExpressionSyntax(Span);

public sealed record ParenthesizedExpressionSyntax(ExpressionSyntax Expression, SourceSpan Span) : ExpressionSyntax(Span);

/// <summary>
/// `new Name(args)` or `new Box&lt;int&gt;(args)`.
/// </summary>
public sealed record ObjectCreationExpressionSyntax(TypeSyntax Type, IReadOnlyList<ExpressionSyntax> Arguments, SourceSpan Span) : ExpressionSyntax(Span);

/// <summary>
/// `typeof(x)` or `typeof(int)`: exactly one of Expression and Type is set.
/// </summary>
public sealed record TypeofExpressionSyntax(ExpressionSyntax? Expression, TypeSyntax? Type, SourceSpan Span) : ExpressionSyntax(Span);

/// <summary>
/// `v switch { Circle c => c.radius, 0 => 1, _ => 0 }`.
/// </summary>
public sealed record SwitchExpressionSyntax(ExpressionSyntax Expression, IReadOnlyList<SwitchArmSyntax> Arms, SourceSpan Span) : ExpressionSyntax(Span);

/// <summary>
/// One arm: a type pattern (`Circle c =>`, PatternType and Designation), a constant pattern
/// (Pattern) or the discard `_` (all three null).
/// </summary>
public sealed record SwitchArmSyntax(TypeSyntax? PatternType, SyntaxToken? Designation, ExpressionSyntax? Pattern, ExpressionSyntax Value, SourceSpan Span) : SyntaxNode(Span);
