/*
 * Token kinds, modifier and member kinds, tokens and the lexer's result. Keyword kinds end in
 * "Keyword" and punctuation kinds do not (the editor classifies tokens by that suffix); the
 * built-in numeric and bool type keywords stay contiguous from IntKeyword to BoolKeyword.
 */
namespace SS.Compiler;

public enum TokenKind
{
    EndOfFile, Invalid, Number, String, Identifier,
    // Built-in type keywords: keep IntKeyword .. BoolKeyword contiguous and exclusive.
    IntKeyword, LongKeyword, FloatKeyword, DoubleKeyword, F32Keyword, F64Keyword, DecimalKeyword, BoolKeyword,
    StringKeyword, VoidKeyword, UnitKeyword,
    LetKeyword, VarKeyword, ConstKeyword, ReadonlyKeyword, PublicKeyword, PrivateKeyword, MutableKeyword,
    FunctionKeyword, ConstructorKeyword, UsingKeyword, TryKeyword, CatchKeyword, FinallyKeyword, ThrowKeyword,
    ReturnKeyword, IfKeyword, ElseKeyword, WhileKeyword, ForKeyword, InKeyword, RefKeyword, OutKeyword,
    BreakKeyword, ContinueKeyword, SwitchKeyword, CaseKeyword, DefaultKeyword, TypeofKeyword, RecordKeyword,
    StructKeyword, ClassKeyword, InterfaceKeyword, EnumKeyword, ModuleKeyword, ImportKeyword, AsKeyword,
    ExportKeyword, TrueKeyword, FalseKeyword, NotKeyword, StaticKeyword, OverrideKeyword, NewKeyword,
    ThisKeyword, NullKeyword, GpuKeyword, EventKeyword, GetKeyword, SetKeyword,
    // Punctuation.
    Plus, Minus, Star, Slash, Percent, Caret, PlusPlus, MinusMinus, Equal, EqualEqual, NotEqual, Bang,
    Less, LessEqual, Greater, GreaterEqual, AmpersandAmpersand, PipePipe, OpenParen, CloseParen,
    OpenBrace, CloseBrace, OpenBracket, CloseBracket, Comma, Dot, DotDot, DotDotEqual, Colon, Semicolon,
    Arrow, FatArrow, Question, QuestionDot,
}

/// <summary>
/// Kinds of type members and of their modifier keywords.
/// </summary>
public enum SyntaxKind
{
    FieldDeclaration, PropertyDeclaration, EventDeclaration, IndexerDeclaration,
    PublicKeyword, PrivateKeyword, StaticKeyword, OverrideKeyword, ReadonlyKeyword, MutableKeyword,
}

public static class SyntaxKindExtensions
{
    public static bool IsAny(this SyntaxKind kind, params SyntaxKind[] kinds) => kinds.Contains(kind);
}

public sealed class SyntaxToken(TokenKind kind, string text, SourceSpan span, object? value = null)
{
    public TokenKind Kind { get; } = kind;
    /// <summary>
    /// The exact source text ("" for a token the parser made up while recovering).
    /// </summary>
    public string Text { get; } = text;
    public SourceSpan Span { get; } = span;
    /// <summary>
    /// The value of a number (int, long or double) or string literal.
    /// </summary>
    public object? Value { get; } = value;
}

public sealed record LexResult(string Text, string? SourceName, IReadOnlyList<SyntaxToken> Tokens, IReadOnlyList<Diagnostic> Diagnostics);
