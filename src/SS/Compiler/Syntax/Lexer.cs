/*
 * The SS lexer: turns source text into keywords, names, numbers, strings and punctuation, ending
 * in one EndOfFile token. Whitespace and comments produce no tokens, and neither do line breaks
 * (the parser compares token lines). A bad character becomes an Invalid token with a diagnostic;
 * the lexer never throws. `///` comments are kept aside for the documentation processor.
 */
using System.Globalization;

namespace SS.Compiler;

/// <summary>
/// Lex resets all state at the start, so one Lexer can lex its text again. Positions count lines
/// from 1 and columns from 1 in UTF-16 chars.
/// </summary>
public sealed class Lexer(string text, string? sourceName = null)
{
    /// <summary>
    /// Keyword texts: each TokenKind from IntKeyword to SetKeyword, lower-cased, without "Keyword".
    /// </summary>
    private static readonly Dictionary<string, TokenKind> Keywords = Enumerable
        .Range((int)TokenKind.IntKeyword, TokenKind.SetKeyword - TokenKind.IntKeyword + 1).Select(value => (TokenKind)value)
        .ToDictionary(kind => kind.ToString()[..^"Keyword".Length].ToLowerInvariant(), StringComparer.Ordinal);

    /// <summary>
    /// A null source reads as empty text, giving just one EndOfFile token.
    /// </summary>
    private readonly string text = text ?? "";
    private readonly List<SyntaxToken> tokens = [];
    private readonly List<Diagnostic> diagnostics = [];
    /// <summary>
    /// Cursor shared by every helper. line and column describe the same point as position and
    /// change only in Advance.
    /// </summary>
    private int position, line = 1, column = 1;

    /// <summary>
    /// The `///` comments the last Lex call skipped, as tokens holding the comment text.
    /// </summary>
    internal List<SyntaxToken> DocumentationComments { get; } = [];

    public LexResult Lex()
    {
        // Clears whatever a previous call left, DocumentationComments included.
        tokens.Clear(); diagnostics.Clear(); DocumentationComments.Clear();
        position = 0; line = 1; column = 1;
        while (true)
        {
            SkipTrivia();
            SourcePosition start = Here();
            if (position >= text.Length)
            {
                // EndOfFile has empty text and a zero-length span after any trailing trivia.
                tokens.Add(new SyntaxToken(TokenKind.EndOfFile, "", new SourceSpan(start, start)));
                break;
            }
            char c = text[position];
            // char.IsLetter also accepts non-ASCII letters, while numbers start only at ASCII 0-9.
            // Anything else, including a lone '&' or '|', goes to LexPunctuation.
            if (char.IsLetter(c) || c == '_') LexWord(start);
            else if (char.IsAsciiDigit(c)) LexNumber(start);
            else if (c == '"') LexString(start);
            else LexPunctuation(start, c);
        }
        return new LexResult(text, sourceName, tokens.ToArray(), diagnostics.ToArray());
    }

    private SourcePosition Here() => new(position, line, column, sourceName);
    /// <summary>
    /// Returns '\0' past the end, so lookahead tests such as "a digit after the dot" fail at the
    /// end of text without a bounds check.
    /// </summary>
    private char Peek(int offset) => position + offset < text.Length ? text[position + offset] : '\0';

    /// <summary>
    /// A '\n' moves to column 1 of the next line. Every other char, including '\r' and each half of
    /// a surrogate pair, adds one column.
    /// </summary>
    private void Advance()
    {
        if (text[position] == '\n') { line++; column = 1; }
        else column++;
        position++;
    }

    /// <summary>
    /// Token text is the exact source slice, so a string token keeps its quotes and backslashes
    /// while its value holds the unescaped text.
    /// </summary>
    private void Add(TokenKind kind, SourcePosition start, object? value = null) =>
        tokens.Add(new SyntaxToken(kind, text[start.Offset..position], new SourceSpan(start, Here()), value));

    private void Report(string code, string message, SourcePosition start) =>
        diagnostics.Add(new Diagnostic(code, DiagnosticSeverity.Error, message, new SourceSpan(start, Here())));

    /// <summary>
    /// Loops so that runs of whitespace, line comments and block comments are all skipped before
    /// the next token.
    /// </summary>
    private void SkipTrivia()
    {
        while (position < text.Length)
        {
            char c = text[position];
            if (char.IsWhiteSpace(c) || c == '\uFEFF') Advance();
            else if (c == '/' && Peek(1) == '/')
            {
                SourcePosition start = Here();
                while (position < text.Length && text[position] != '\n') Advance();
                // The scan stops before the '\n', which the whitespace branch consumes next. Any
                // comment starting with three slashes, four or more included, is kept, minus a
                // trailing '\r' from a CRLF line end.
                if (text.AsSpan(start.Offset, position - start.Offset).StartsWith("///"))
                    DocumentationComments.Add(new SyntaxToken(TokenKind.Invalid, text[start.Offset..position].TrimEnd('\r'), new SourceSpan(start, Here())));
            }
            else if (c == '/' && Peek(1) == '*')
            {
                SourcePosition start = Here();
                Advance(); Advance();
                while (position < text.Length && !(text[position] == '*' && Peek(1) == '/')) Advance();
                // An unclosed block comment consumes the rest of the text, and SS1003 spans from
                // its start to the end.
                if (position >= text.Length) Report("SS1003", "Unterminated comment.", start);
                else { Advance(); Advance(); }
            }
            else break;
        }
    }

    private void LexWord(SourcePosition start)
    {
        while (position < text.Length && (char.IsLetterOrDigit(text[position]) || text[position] == '_')) Advance();
        string word = text[start.Offset..position];
        // Keywords matches whole words case-sensitively. Its keys are lower-cased enum names
        // (IntKeyword gives "int"), so "Int" lexes as an identifier.
        Add(Keywords.TryGetValue(word, out TokenKind kind) ? kind : TokenKind.Identifier, start);
    }

    /// <summary>
    /// `12` (int, or long when it does not fit), `1.5`, `2e-3` (double); `1..3` keeps the dots.
    /// </summary>
    private void LexNumber(SourcePosition start)
    {
        bool isReal = false;
        while (char.IsAsciiDigit(Peek(0))) Advance();
        // The dot joins the number only when a digit follows it. So `1..3` lexes as 1, `..`, 3,
        // and `1.e5` stops at 1.
        if (Peek(0) == '.' && char.IsAsciiDigit(Peek(1)))
        {
            isReal = true;
            Advance();
            while (char.IsAsciiDigit(Peek(0))) Advance();
        }
        // An exponent needs a digit right after `e` or after its sign. Otherwise `2e` lexes as 2
        // followed by the identifier `e`.
        if ((Peek(0) is 'e' or 'E') && (char.IsAsciiDigit(Peek(1)) || (Peek(1) is '+' or '-' && char.IsAsciiDigit(Peek(2)))))
        {
            isReal = true;
            Advance();
            if (Peek(0) is '+' or '-') Advance();
            while (char.IsAsciiDigit(Peek(0))) Advance();
        }
        string digits = text[start.Offset..position];
        object value;
        // Whole numbers take the smaller of int and long that holds them, so 3000000000 becomes a
        // long. A value past long.MaxValue is reported as SS1004 and becomes 0L.
        if (isReal)
        {
            // digits holds only digits, one dot and an exponent, so parsing cannot fail. An
            // overflow such as `1e999` yields infinity, which is reported and replaced by 0.
            double real = double.Parse(digits, NumberStyles.Float, CultureInfo.InvariantCulture);
            if (double.IsInfinity(real)) { Report("SS1004", $"Number '{digits}' is too large.", start); real = 0; }
            value = real;
        }
        else if (int.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out int small)) value = small;
        else if (long.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out long large)) value = large;
        else { Report("SS1004", $"Integer '{digits}' is too large.", start); value = 0L; }
        Add(TokenKind.Number, start, value);
    }

    /// <summary>
    /// `"..."` with the escapes \" \\ \n \t (and \r, \0); the token's value is the unescaped text.
    /// </summary>
    private void LexString(SourcePosition start)
    {
        // Collects the unescaped text. The Advance below consumes the opening quote.
        var value = new System.Text.StringBuilder();
        Advance();
        while (true)
        {
            // A line break or the end of text ends the string with SS1002. The '\n' is left for
            // trivia, and the token keeps what was read so far.
            if (position >= text.Length || text[position] == '\n')
            {
                Report("SS1002", "Unterminated string literal.", start);
                break;
            }
            char c = text[position];
            if (c == '"') { Advance(); break; }
            // A backslash at the end of text or before a line break is kept as an ordinary
            // character, and the next pass then reports the string as unterminated.
            if (c == '\\' && position + 1 < text.Length && text[position + 1] != '\n')
            {
                char escaped = text[position + 1];
                // An unknown escape keeps both characters: `\q` stays `\q` in the value.
                value.Append(escaped switch { 'n' => "\n", 't' => "\t", 'r' => "\r", '0' => "\0", '"' => "\"", '\\' => "\\", _ => "\\" + escaped });
                Advance(); Advance();
                continue;
            }
            value.Append(c);
            Advance();
        }
        Add(TokenKind.String, start, value.ToString());
    }

    private void LexPunctuation(SourcePosition start, char c)
    {
        // next is '\0' at the end of text, which matches no two-character operator. Each case
        // prefers the longest operator ("..=" over ".." over "."). A surrogate pair becomes one
        // Invalid token of length 2, so the message shows the whole character.
        char next = Peek(1);
        (TokenKind kind, int length) = c switch
        {
            '+' => next == '+' ? (TokenKind.PlusPlus, 2) : (TokenKind.Plus, 1),
            '-' => next == '-' ? (TokenKind.MinusMinus, 2) : next == '>' ? (TokenKind.Arrow, 2) : (TokenKind.Minus, 1),
            '*' => (TokenKind.Star, 1),
            '/' => (TokenKind.Slash, 1),
            '%' => (TokenKind.Percent, 1),
            '^' => (TokenKind.Caret, 1),
            '=' => next == '=' ? (TokenKind.EqualEqual, 2) : next == '>' ? (TokenKind.FatArrow, 2) : (TokenKind.Equal, 1),
            '!' => next == '=' ? (TokenKind.NotEqual, 2) : (TokenKind.Bang, 1),
            '<' => next == '=' ? (TokenKind.LessEqual, 2) : (TokenKind.Less, 1),
            '>' => next == '=' ? (TokenKind.GreaterEqual, 2) : (TokenKind.Greater, 1),
            '&' when next == '&' => (TokenKind.AmpersandAmpersand, 2),
            '|' when next == '|' => (TokenKind.PipePipe, 2),
            '(' => (TokenKind.OpenParen, 1),
            ')' => (TokenKind.CloseParen, 1),
            '{' => (TokenKind.OpenBrace, 1),
            '}' => (TokenKind.CloseBrace, 1),
            '[' => (TokenKind.OpenBracket, 1),
            ']' => (TokenKind.CloseBracket, 1),
            ',' => (TokenKind.Comma, 1),
            ':' => (TokenKind.Colon, 1),
            ';' => (TokenKind.Semicolon, 1),
            '.' => next == '.' ? (Peek(2) == '=' ? (TokenKind.DotDotEqual, 3) : (TokenKind.DotDot, 2)) : (TokenKind.Dot, 1),
            '?' => next == '.' ? (TokenKind.QuestionDot, 2) : (TokenKind.Question, 1),
            _ => (TokenKind.Invalid, char.IsHighSurrogate(c) && char.IsLowSurrogate(next) ? 2 : 1),
        };
        for (int i = 0; i < length; i++) Advance();
        // Invalid tokens are reported and still added to the token list.
        if (kind == TokenKind.Invalid) Report("SS1001", $"Invalid character '{text[start.Offset..position]}'.", start);
        Add(kind, start);
    }
}
