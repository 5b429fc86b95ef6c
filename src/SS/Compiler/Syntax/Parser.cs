/*
 * The SS parser: a recursive-descent parser from the lexer's tokens to the syntax tree of
 * SyntaxNodes.cs. Statements end at a line break or `;` (a line break inside ( ) or [ ], or after
 * an operator, does not end one). The parser never throws: it reports SS2xxx diagnostics, makes up
 * missing tokens (empty text, zero-length span) and always consumes at least one token when
 * nothing matches, so half-typed editor text still yields every declaration it can recover.
 * Choices the tree leaves open: a dotted name (`Geo.Point` as a type, `module a.b`) is one
 * identifier token; `throw e` alone sets Message (Code null); `typeof(Name)` with a plain name sets
 * Expression (a built-in, generic, array, nullable or tuple type sets Type); `-> (A, B)` sets both
 * ReturnType (the tuple) and TupleReturnTypes; a missing expression is a NameExpressionSyntax with
 * an empty identifier.
 */
namespace SS.Compiler;

/// <summary>
/// Diagnostics hold the lexer's diagnostics first, then the parser's in the order found.
/// </summary>
public sealed record ParseResult(CompilationUnitSyntax Root, IReadOnlyList<Diagnostic> Diagnostics);

/// <summary>
/// All parse state (cursor, depth, declared units, module, imports, diagnostics) lives on the
/// instance, and Parse resets it, so Parse can run again. Every method starts at the current token
/// and leaves the cursor just after what it consumed.
/// </summary>
public sealed class Parser(LexResult lexResult)
{
    /// <summary>
    /// The list always ends in EndOfFile, which Peek, Next and the lookahead scans rely on to stay
    /// in range.
    /// </summary>
    private readonly IReadOnlyList<SyntaxToken> tokens = WithEndOfFile(lexResult);
    private readonly List<Diagnostic> diagnostics = [];
    /// <summary>
    /// Names from every `unit Name =` in the file. They are gathered before parsing, so a quantity
    /// literal can use a unit declared further down.
    /// </summary>
    private HashSet<string> declaredUnits = [];
    /// <summary>
    /// Set by ParseModuleOrImport while statements are read, and put on the root at the end.
    /// </summary>
    private ModuleDeclarationSyntax? module;
    private readonly List<ImportDirectiveSyntax> imports = [];
    /// <summary>
    /// Index of the current token.
    /// </summary>
    private int position;
    /// <summary>
    /// Above zero inside ( ) or [ ], where line breaks do not end anything.
    /// </summary>
    private int depth;

    public ParseResult Parse()
    {
        // Resets the cursor so a repeated Parse starts from the first token.
        position = 0; depth = 0;
        diagnostics.Clear();
        // The lexer's diagnostics come first. Report's duplicate check only looks at SS2 codes, so
        // these never hide a parser error.
        diagnostics.AddRange(lexResult.Diagnostics);
        // Scans token triples only up to index tokens.Count - 3, so i + 2 stays in range. For
        // example, `unit N = kg*m` adds "N".
        declaredUnits = Enumerable.Range(0, Math.Max(0, tokens.Count - 2))
            .Where(i => tokens[i].Kind == TokenKind.UnitKeyword && tokens[i + 1].Kind == TokenKind.Identifier && tokens[i + 2].Kind == TokenKind.Equal)
            .Select(i => tokens[i + 1].Text).ToHashSet(StringComparer.Ordinal);
        module = null;
        imports.Clear();
        List<StatementSyntax> statements = ParseStatements(topLevel: true, inSwitch: false);
        // The root starts at the file's first character even when trivia precedes the first token.
        // The with expression keeps the first token's other fields, such as its source name.
        SourcePosition start = tokens[0].Span.Start with { Offset = 0, Line = 1, Column = 1 };
        var root = new CompilationUnitSyntax(module, imports.ToArray(), statements, new SourceSpan(start, tokens[^1].Span.End));
        return new ParseResult(root, diagnostics.ToArray());
    }

    private static IReadOnlyList<SyntaxToken> WithEndOfFile(LexResult lexed)
    {
        IReadOnlyList<SyntaxToken> tokens = lexed.Tokens;
        if (tokens.Count > 0 && tokens[^1].Kind == TokenKind.EndOfFile) return tokens;
        var end = tokens.Count > 0 ? tokens[^1].Span.End : new SourcePosition(0, 1, 1, lexed.SourceName);
        return [.. tokens, Synthetic(TokenKind.EndOfFile, end)];
    }

    private SyntaxToken Current => Peek(0);
    /// <summary>
    /// Offsets past the end return the final EndOfFile token, so lookahead by any amount never
    /// throws.
    /// </summary>
    private SyntaxToken Peek(int offset) => tokens[Math.Min(position + offset, tokens.Count - 1)];
    private bool At(TokenKind kind) => Current.Kind == kind;
    private bool AtEnd => Current.Kind == TokenKind.EndOfFile;
    /// <summary>
    /// The end of the last consumed token. Before anything is consumed, it is the first token's
    /// start.
    /// </summary>
    private SourcePosition PreviousEnd => position == 0 ? tokens[0].Span.Start : tokens[position - 1].Span.End;

    /// <summary>
    /// EndOfFile is never consumed, so repeated Next calls stay on it. Loops must also test AtEnd
    /// to stop.
    /// </summary>
    private SyntaxToken Next()
    {
        SyntaxToken token = Current;
        if (token.Kind != TokenKind.EndOfFile) position++;
        return token;
    }

    /// <summary>
    /// Consumes only on a match, so optional tokens can be probed freely.
    /// </summary>
    private bool Accept(TokenKind kind)
    {
        if (!At(kind)) return false;
        Next();
        return true;
    }

    /// <summary>
    /// True when the token at index starts a later line than the token before it ends.
    /// </summary>
    private bool NewLineBefore(int index) => index > 0 && index < tokens.Count && tokens[index].Span.Start.Line > tokens[index - 1].Span.End.Line;

    /// <summary>
    /// The current token starts a new line and we are not inside ( ) or [ ].
    /// </summary>
    private bool AtLineBreak => depth == 0 && NewLineBefore(position);

    /// <summary>
    /// A statement may end at end of file, `;`, `}` or a line break outside ( ) and [ ]. Only throw
    /// and return consult this, to decide whether a value follows.
    /// </summary>
    private bool AtStatementEnd => Current.Kind is TokenKind.EndOfFile or TokenKind.Semicolon or TokenKind.CloseBrace || AtLineBreak;

    /// <summary>
    /// The span runs from start to the end of the last consumed token. When nothing was consumed
    /// since start, that end lies before start and the span becomes empty there. Start at offset 10
    /// with the previous token ending at 8 gives an empty span at 8.
    /// </summary>
    private SourceSpan SpanFrom(SourcePosition start)
    {
        SourcePosition end = PreviousEnd;
        return end.Offset < start.Offset ? new SourceSpan(end, end) : new SourceSpan(start, end);
    }

    /// <summary>
    /// Zero-length span used for made-up tokens, blocks and error positions.
    /// </summary>
    private static SourceSpan Empty(SourcePosition at) => new(at, at);
    private static SyntaxToken Synthetic(TokenKind kind, SourcePosition at, string text = "") => new(kind, text, Empty(at));
    /// <summary>
    /// Made-up tokens sit at PreviousEnd with empty text, so they never cover real source.
    /// </summary>
    private SyntaxToken Missing(TokenKind kind) => Synthetic(kind, PreviousEnd);

    /// <summary>
    /// Where to report an unexpected token: the token itself when on the same line, else just after
    /// the previous one.
    /// </summary>
    private SourceSpan ErrorSpan => AtEnd || NewLineBefore(position) ? Empty(PreviousEnd) : Current.Span;

    /// <summary>
    /// Only the latest diagnostic is compared. Two parser errors in a row at one start offset keep
    /// the first, and an error at a new offset is always added.
    /// </summary>
    private void Report(string code, string message, SourceSpan span)
    {
        // One error per place: the first one is the useful one, the rest would be cascades.
        if (diagnostics.Count > 0 && diagnostics[^1].Span.Start.Offset == span.Start.Offset && diagnostics[^1].Code.StartsWith("SS2")) return;
        diagnostics.Add(new Diagnostic(code, DiagnosticSeverity.Error, message, span));
    }

    /// <summary>
    /// Reports "Expected {what} but found ..." at the current token.
    /// </summary>
    private void ReportExpected(string what, string code = "SS2001") =>
        Report(code, $"Expected {what} but found {(AtEnd ? "end of file" : $"'{Current.Text}'")}.", ErrorSpan);

    /// <summary>
    /// On a mismatch nothing is consumed. The caller gets a zero-length token at PreviousEnd, and
    /// parsing resumes at the unexpected token.
    /// </summary>
    private SyntaxToken Expect(TokenKind kind, string text)
    {
        if (At(kind)) return Next();
        ReportExpected($"'{text}'");
        return Missing(kind);
    }

    /// <summary>
    /// Works like Expect for names. Keywords are never accepted as names here.
    /// </summary>
    private SyntaxToken ExpectIdentifier()
    {
        if (At(TokenKind.Identifier)) return Next();
        ReportExpected("a name");
        return Missing(TokenKind.Identifier);
    }

    private bool AtVariableModifier => Current.Kind is TokenKind.LetKeyword or TokenKind.VarKeyword or TokenKind.ConstKeyword or TokenKind.ReadonlyKeyword;
    /// <summary>
    /// At a name that a declaration's `=`, `;`, `}`, end of file or line break follows.
    /// </summary>
    private bool AtDeclaredName => At(TokenKind.Identifier) && (Peek(1).Kind is TokenKind.Equal or TokenKind.Semicolon or TokenKind.CloseBrace or TokenKind.EndOfFile || NewLineBefore(position + 1));
    /// <summary>
    /// A type may start with a name, a type keyword, or `(` for a tuple type.
    /// </summary>
    private bool AtTypeStart => At(TokenKind.Identifier) || IsTypeKeyword(Current.Kind) || At(TokenKind.OpenParen);
    /// <summary>
    /// `external` is not a keyword. It counts only as an identifier with that text directly before
    /// `function`.
    /// </summary>
    private bool AtExternalFunction => At(TokenKind.Identifier) && Current.Text == "external" && Peek(1).Kind == TokenKind.FunctionKeyword;
    /// <summary>
    /// Both tests rely on TokenKind's order: every keyword lies from IntKeyword to SetKeyword, and
    /// the type keywords from IntKeyword to UnitKeyword.
    /// </summary>
    private static bool IsKeyword(TokenKind kind) => kind is >= TokenKind.IntKeyword and <= TokenKind.SetKeyword;
    private static bool IsTypeKeyword(TokenKind kind) => kind is >= TokenKind.IntKeyword and <= TokenKind.UnitKeyword;
    /// <summary>
    /// A unit name is an identifier declared by a `unit` line in this file, or one that
    /// Units.TryGet accepts.
    /// </summary>
    private bool IsUnitName(SyntaxToken token) => token.Kind == TokenKind.Identifier && (declaredUnits.Contains(token.Text) || Units.TryGet(token.Text, out _));

    /// <summary>
    /// Skips the rest of a broken statement: to the line end, `;` or `}`, jumping over whole { }
    /// groups.
    /// </summary>
    private void SkipRestOfLine()
    {
        while (!AtEnd && !At(TokenKind.CloseBrace) && !NewLineBefore(position))
        {
            if (Accept(TokenKind.Semicolon)) return;
            if (At(TokenKind.OpenBrace)) SkipBraces();
            else Next();
        }
    }

    /// <summary>
    /// Precondition: Current is `{`. Nesting counts 1, 2, 1, 0 for `{ { } }`, and the loop stops
    /// after the last `}`. At end of file it stops with the level still above 0.
    /// </summary>
    private void SkipBraces()
    {
        int level = 0;
        do
        {
            if (At(TokenKind.OpenBrace)) level++;
            else if (At(TokenKind.CloseBrace)) level--;
            Next();
        } while (level > 0 && !AtEnd);
    }

    /// <summary>
    /// Reads statements until end of file or a token that ends this list. Every pass consumes at
    /// least one token, so the loop always terminates.
    /// </summary>
    private List<StatementSyntax> ParseStatements(bool topLevel, bool inSwitch)
    {
        List<StatementSyntax> statements = [];
        while (!AtEnd)
        {
            if (At(TokenKind.CloseBrace))
            {
                // Inside a block the `}` belongs to the caller, which expects it.
                if (!topLevel) break;
                Report("SS2003", "Unexpected '}'.", Current.Span);
                Next();
                continue;
            }
            // In a switch section, the next label ends the section.
            if (inSwitch && Current.Kind is TokenKind.CaseKeyword or TokenKind.DefaultKeyword) break;
            if (Accept(TokenKind.Semicolon)) continue; // an empty statement
            if (Current.Kind is TokenKind.ModuleKeyword or TokenKind.ImportKeyword)
            {
                // Only a file's top level opens with these; inside a block they mean a `}` is missing.
                if (!topLevel) break;
                ParseModuleOrImport();
                continue;
            }
            // Breaking leaves the missing `}` to the caller's Expect, and the declaration is then
            // read at the outer level.
            if (!topLevel && (At(TokenKind.ExportKeyword) || StartsTopLevelDeclaration())) break;
            int before = position;
            StatementSyntax? statement = ParseStatement();
            if (statement is not null)
            {
                statements.Add(statement);
                // The end check runs only after a real statement. A null result goes straight to
                // the progress check.
                ExpectStatementEnd();
            }
            // When nothing was consumed, the token is reported and skipped, so an unknown token
            // cannot stall the loop.
            if (position == before)
            {
                Report("SS2003", $"Unexpected '{Current.Text}'; expected a statement or declaration.", Current.Span);
                Next();
            }
        }
        return statements;
    }

    /// <summary>
    /// A function or type declaration at column 1 inside a block means the block's `}` is missing.
    /// </summary>
    private bool StartsTopLevelDeclaration() => Current.Span.Start.Column == 1 && (Current.Kind is TokenKind.FunctionKeyword or TokenKind.ClassKeyword
        or TokenKind.StructKeyword or TokenKind.RecordKeyword or TokenKind.InterfaceKeyword or TokenKind.EnumKeyword
        || AtExternalFunction);

    /// <summary>
    /// Precondition: at `module` or `import`. `import a.b as c` keeps the alias c. A second
    /// `module` line is reported and dropped, and the first one is kept.
    /// </summary>
    private void ParseModuleOrImport()
    {
        SyntaxToken keyword = Next();
        SyntaxToken name = ParseDottedName();
        if (keyword.Kind == TokenKind.ModuleKeyword)
        {
            if (module is null) module = new ModuleDeclarationSyntax(name, SpanFrom(keyword.Span.Start));
            else Report("SS2008", "A file has only one 'module' line.", keyword.Span);
        }
        else
        {
            SyntaxToken? alias = Accept(TokenKind.AsKeyword) ? ExpectIdentifier() : null;
            imports.Add(new ImportDirectiveSyntax(name, alias, SpanFrom(keyword.Span.Start)));
        }
        ExpectStatementEnd();
    }

    /// <summary>
    /// `A` or `A.B.C` as one identifier token spanning the whole name.
    /// </summary>
    private SyntaxToken ParseDottedName()
    {
        // Dots join names into one Identifier token without whitespace, so `a . b` becomes "a.b",
        // spanning from a to b. A dot at the start of the next line is not joined. A missing first
        // name stops the loop, so nothing is appended to a made-up token.
        SyntaxToken name = ExpectIdentifier();
        while (name.Text.Length > 0 && At(TokenKind.Dot) && Peek(1).Kind == TokenKind.Identifier && !NewLineBefore(position))
        {
            Next();
            SyntaxToken part = Next();
            name = new SyntaxToken(TokenKind.Identifier, name.Text + "." + part.Text, new SourceSpan(name.Span.Start, part.Span.End));
        }
        return name;
    }

    /// <summary>
    /// Accepts `;` (consumed), or end of file, `}` or a line break (not consumed). A statement that
    /// ended with `}` is also accepted, so `while c { } x = 1` may share a line. Anything else
    /// gives SS2005, and the rest of the line is skipped.
    /// </summary>
    private void ExpectStatementEnd()
    {
        if (Accept(TokenKind.Semicolon) || AtEnd || At(TokenKind.CloseBrace) || NewLineBefore(position)) return;
        if (position > 0 && tokens[position - 1].Kind == TokenKind.CloseBrace) return;
        ReportExpected("the end of the statement (a line break or ';')", "SS2005");
        SkipRestOfLine();
    }

    /// <summary>
    /// Chooses a form by the current token. Returns null, with nothing consumed, when no statement
    /// can start there.
    /// </summary>
    private StatementSyntax? ParseStatement()
    {
        switch (Current.Kind)
        {
            case TokenKind.OpenBrace: return ParseBlock();
            case TokenKind.ExportKeyword: return ParseExported();
            case TokenKind.FunctionKeyword: return ParseFunction(null);
            case TokenKind.ClassKeyword or TokenKind.StructKeyword or TokenKind.RecordKeyword or TokenKind.InterfaceKeyword or TokenKind.EnumKeyword:
                return ParseTypeDeclaration(null);
            // `unit` begins a unit declaration only as `unit Name =`. Otherwise it falls through
            // to the typed-declaration and expression paths below.
            case TokenKind.UnitKeyword when Peek(1).Kind == TokenKind.Identifier && Peek(2).Kind == TokenKind.Equal:
                return ParseUnitDeclaration();
            case TokenKind.LetKeyword or TokenKind.VarKeyword or TokenKind.ConstKeyword or TokenKind.ReadonlyKeyword:
                return ParseVariableDeclaration(null);
            case TokenKind.UsingKeyword: return ParseUsing();
            case TokenKind.IfKeyword: return ParseIf();
            case TokenKind.WhileKeyword:
            {
                // The condition needs no parentheses, and the body must be a block.
                SyntaxToken keyword = Next();
                ExpressionSyntax condition = ParseExpression();
                StatementSyntax body = ParseBlockOrMissing();
                return new WhileStatementSyntax(condition, body, SpanFrom(keyword.Span.Start));
            }
            case TokenKind.ForKeyword: return ParseFor();
            case TokenKind.SwitchKeyword: return ParseSwitchStatement();
            case TokenKind.TryKeyword: return ParseTry();
            case TokenKind.ThrowKeyword:
            {
                SyntaxToken keyword = Next();
                ExpressionSyntax? code = null, message = null;
                if (!AtStatementEnd)
                {
                    message = ParseExpression();
                    // With a comma, the first expression becomes Code and the second Message. For
                    // example, `throw 404, "Not found"` sets Code to 404.
                    if (Accept(TokenKind.Comma)) (code, message) = (message, ParseExpression());
                }
                return new ThrowStatementSyntax(code, message, SpanFrom(keyword.Span.Start));
            }
            case TokenKind.ReturnKeyword:
            {
                SyntaxToken keyword = Next();
                List<ExpressionSyntax> values = [];
                if (!AtStatementEnd)
                {
                    // `return a, b` yields two values; a bare `return` yields none.
                    do values.Add(ParseExpression());
                    while (Accept(TokenKind.Comma));
                }
                return new ReturnStatementSyntax(values, SpanFrom(keyword.Span.Start));
            }
            case TokenKind.BreakKeyword or TokenKind.ContinueKeyword:
            {
                SyntaxToken keyword = Next();
                // break and continue carry only their keyword, whose span is the whole statement.
                return new LoopControlStatementSyntax(keyword, keyword.Span);
            }
            case TokenKind.GpuKeyword:
            {
                SyntaxToken keyword = Next();
                BlockStatementSyntax body = ParseBlockOrMissing();
                return new GpuStatementSyntax(body, SpanFrom(keyword.Span.Start));
            }
            case TokenKind.Identifier when AtExternalFunction:
                return ParseFunction(null);
        }
        // The typed declaration restores the position when it fails. So `Point p = q` becomes a
        // declaration, while `p = q` and `f(x)` fall to the expression path.
        if (TryParseTypedDeclaration(null) is { } declaration) return declaration;
        return CanStartExpression(Current.Kind) ? ParseExpressionOrAssignment() : null;
    }

    private StatementSyntax ParseExported()
    {
        // After `export`, only functions, types and variable declarations (the bare typed form
        // included) are accepted. Anything else is reported and parsed as an ordinary statement so
        // its tokens still reach the tree. The export token is consumed, so progress is made in
        // every case.
        SyntaxToken export = Next();
        switch (Current.Kind)
        {
            case TokenKind.FunctionKeyword:
            case TokenKind.Identifier when AtExternalFunction:
                return ParseFunction(export);
            case TokenKind.ClassKeyword or TokenKind.StructKeyword or TokenKind.RecordKeyword or TokenKind.InterfaceKeyword or TokenKind.EnumKeyword:
                return ParseTypeDeclaration(export);
            case TokenKind.LetKeyword or TokenKind.VarKeyword or TokenKind.ConstKeyword or TokenKind.ReadonlyKeyword:
                return ParseVariableDeclaration(export);
        }
        if (TryParseTypedDeclaration(export) is { } declaration) return declaration;
        ReportExpected("a function, variable or type declaration after 'export'", "SS2003");
        // When no statement follows either, a missing-expression statement takes export's span.
        // Its SS2002 falls at the offset of the SS2003 just reported, so Report drops it.
        return ParseStatement() ?? new ExpressionStatementSyntax(MissingExpression(), export.Span);
    }

    /// <summary>
    /// depth is zeroed inside the braces so line breaks end statements even when the block sits
    /// inside ( ) or [ ]. The saved depth is restored before the `}`.
    /// </summary>
    private BlockStatementSyntax ParseBlock()
    {
        SyntaxToken open = Expect(TokenKind.OpenBrace, "{");
        int savedDepth = depth;
        depth = 0;
        List<StatementSyntax> statements = ParseStatements(topLevel: false, inSwitch: false);
        depth = savedDepth;
        Expect(TokenKind.CloseBrace, "}");
        return new BlockStatementSyntax(open, statements, SpanFrom(open.Span.Start));
    }

    /// <summary>
    /// When `{` is missing, nothing is consumed and an empty block at PreviousEnd stands in, so
    /// callers always get a block.
    /// </summary>
    private BlockStatementSyntax ParseBlockOrMissing()
    {
        if (At(TokenKind.OpenBrace)) return ParseBlock();
        ReportExpected("'{'");
        return SyntheticBlock([], Empty(PreviousEnd));
    }

    /// <summary>
    /// A block the parser makes up around statements: its open brace is an empty token at the
    /// span's start.
    /// </summary>
    private static BlockStatementSyntax SyntheticBlock(IReadOnlyList<StatementSyntax> statements, SourceSpan span) =>
        new(Synthetic(TokenKind.OpenBrace, span.Start), statements, span);

    /// <summary>
    /// `=> e` as a body: a synthetic block holding `return e`; a function's spans from its arrow.
    /// </summary>
    private static BlockStatementSyntax ReturnBlock(ExpressionSyntax expression, SourcePosition? arrow = null) =>
        SyntheticBlock([new ReturnStatementSyntax([expression], expression.Span)], new SourceSpan(arrow ?? expression.Span.Start, expression.Span.End));

    /// <summary>
    /// In `unit N = kg*m/s^2` the definition is an ordinary expression. The name was already put in
    /// declaredUnits by Parse.
    /// </summary>
    private StatementSyntax ParseUnitDeclaration()
    {
        SyntaxToken keyword = Next();
        SyntaxToken name = ExpectIdentifier();
        Expect(TokenKind.Equal, "=");
        ExpressionSyntax definition = ParseExpression();
        return new UnitDeclarationSyntax(name, definition, SpanFrom(keyword.Span.Start));
    }

    private StatementSyntax ParseIf()
    {
        SyntaxToken keyword = Next();
        ExpressionSyntax condition = ParseExpression();
        StatementSyntax then = ParseBlockOrMissing();
        StatementSyntax? otherwise = null;
        // `else if` recurses through ParseStatement into ParseIf, so chains nest through the else
        // statement. Any other else needs a block.
        if (Accept(TokenKind.ElseKeyword)) otherwise = At(TokenKind.IfKeyword) ? ParseStatement() : ParseBlockOrMissing();
        return new IfStatementSyntax(condition, then, otherwise, SpanFrom(keyword.Span.Start));
    }

    /// <summary>
    /// IsCStyleFor picks the form before the `(` is consumed. Inside the C-style parentheses, depth
    /// is raised so line breaks there do not end a part.
    /// </summary>
    private StatementSyntax ParseFor()
    {
        SyntaxToken keyword = Next();
        if (At(TokenKind.OpenParen) && IsCStyleFor())
        {
            Next();
            depth++;
            // Each of the three parts may be empty: `for (;;)` gives null initializer, condition
            // and increment.
            StatementSyntax? initializer = At(TokenKind.Semicolon) ? null : ParseSimpleStatement(allowDeclaration: true);
            Expect(TokenKind.Semicolon, ";");
            ExpressionSyntax? condition = At(TokenKind.Semicolon) ? null : ParseExpression();
            Expect(TokenKind.Semicolon, ";");
            StatementSyntax? increment = At(TokenKind.CloseParen) ? null : ParseSimpleStatement(allowDeclaration: false);
            depth--;
            Expect(TokenKind.CloseParen, ")");
            StatementSyntax body = ParseBlockOrMissing();
            return new CStyleForStatementSyntax(initializer, condition, increment, body, SpanFrom(keyword.Span.Start));
        }
        // The foreach form allows optional parentheses and a `let` or `var`, which is dropped, as
        // in `for let x in xs { }`.
        bool parenthesized = Accept(TokenKind.OpenParen);
        if (parenthesized) depth++;
        if (Current.Kind is TokenKind.LetKeyword or TokenKind.VarKeyword) Next();
        SyntaxToken name = ExpectIdentifier();
        Expect(TokenKind.InKeyword, "in");
        ExpressionSyntax collection = ParseExpression();
        if (parenthesized)
        {
            depth--;
            Expect(TokenKind.CloseParen, ")");
        }
        BlockStatementSyntax loopBody = ParseBlockOrMissing();
        return new ForStatementSyntax(name, collection, loopBody, SpanFrom(keyword.Span.Start));
    }

    /// <summary>
    /// At `(`: a `;` before the matching `)` makes a C-style for.
    /// </summary>
    private bool IsCStyleFor()
    {
        // The scan starts at the `(`, with level counting ( and [. A `;` directly inside it (level
        // 1) means C-style. Reaching its matching `)` first means foreach. `{`, `}` or end of file
        // stop the scan with false. So `for (i = 0; i < n; i++)` is C-style and `for (x in xs) {`
        // is not.
        int level = 0;
        for (int i = position; i < tokens.Count; i++)
        {
            switch (tokens[i].Kind)
            {
                case TokenKind.OpenParen or TokenKind.OpenBracket: level++; break;
                case TokenKind.CloseParen or TokenKind.CloseBracket: if (--level == 0) return false; break;
                case TokenKind.Semicolon when level == 1: return true;
                case TokenKind.OpenBrace or TokenKind.CloseBrace or TokenKind.EndOfFile: return false;
            }
        }
        return false;
    }

    /// <summary>
    /// A declaration, assignment or expression without the end-of-statement check (for-loop parts,
    /// `set =>`).
    /// </summary>
    private StatementSyntax ParseSimpleStatement(bool allowDeclaration)
    {
        // Used for the for-loop parts and `set =>` bodies, which end at `;`, `)` or `}` rather
        // than at a statement end.
        if (allowDeclaration)
        {
            if (AtVariableModifier)
                return ParseVariableDeclaration(null);
            if (TryParseTypedDeclaration(null) is { } declaration) return declaration;
        }
        return ParseExpressionOrAssignment();
    }

    private StatementSyntax ParseSwitchStatement()
    {
        // Sections run from `case value:` or `default:` up to the next label or the `}`. Any other
        // token there is reported and skipped, one at a time.
        SyntaxToken keyword = Next();
        ExpressionSyntax expression = ParseExpression();
        List<SwitchSectionSyntax> sections = [];
        if (At(TokenKind.OpenBrace))
        {
            Next();
            int savedDepth = depth;
            depth = 0;
            while (!AtEnd && !At(TokenKind.CloseBrace))
            {
                if (Current.Kind is not (TokenKind.CaseKeyword or TokenKind.DefaultKeyword))
                {
                    ReportExpected("'case' or 'default'");
                    Next();
                    continue;
                }
                SyntaxToken label = Next();
                ExpressionSyntax? value = label.Kind == TokenKind.CaseKeyword ? ParseExpression() : null;
                SyntaxToken colon = Expect(TokenKind.Colon, ":");
                List<StatementSyntax> statements = ParseStatements(topLevel: false, inSwitch: true);
                // A section's statements are wrapped in a made-up block that starts at the end of
                // its colon. An empty section gives an empty span there.
                BlockStatementSyntax body = SyntheticBlock(statements, SpanFrom(colon.Span.End));
                sections.Add(new SwitchSectionSyntax(value, body, SpanFrom(label.Span.Start)));
            }
            depth = savedDepth;
            Expect(TokenKind.CloseBrace, "}");
        }
        else ReportExpected("'{'");
        return new SwitchStatementSyntax(expression, sections, SpanFrom(keyword.Span.Start));
    }

    private StatementSyntax ParseTry()
    {
        // `catch` may name a code and an optional message, both plain names, with or without
        // parentheses: `catch (c, m) { }` or `catch c { }`. A try with neither catch nor finally
        // is reported but still built.
        SyntaxToken keyword = Next();
        BlockStatementSyntax body = ParseBlockOrMissing();
        SyntaxToken? code = null, message = null;
        BlockStatementSyntax? catchBody = null, finallyBody = null;
        if (Accept(TokenKind.CatchKeyword))
        {
            bool parenthesized = Accept(TokenKind.OpenParen);
            if (parenthesized || At(TokenKind.Identifier))
            {
                if (parenthesized) depth++;
                code = ExpectIdentifier();
                if (Accept(TokenKind.Comma)) message = ExpectIdentifier();
                if (parenthesized)
                {
                    depth--;
                    Expect(TokenKind.CloseParen, ")");
                }
            }
            catchBody = ParseBlockOrMissing();
        }
        if (Accept(TokenKind.FinallyKeyword)) finallyBody = ParseBlockOrMissing();
        if (catchBody is null && finallyBody is null) Report("SS2001", "Expected 'catch' or 'finally' after a 'try' block.", ErrorSpan);
        return new TryStatementSyntax(body, code, message, catchBody, finallyBody, SpanFrom(keyword.Span.Start));
    }

    private StatementSyntax ParseUsing()
    {
        // Accepts `using let f = open()`, the typed `using File f = open()` and the bare `using f
        // = open()`. The body must be a block.
        SyntaxToken keyword = Next();
        VariableDeclarationSyntax declaration;
        if (AtVariableModifier)
            declaration = ParseVariableCore(null, Next());
        else if (TryParseTypedDeclaration(null) is { } typed) declaration = typed;
        else declaration = ParseVariableCore(null, null);
        BlockStatementSyntax body = ParseBlockOrMissing();
        return new ResourceScopeStatementSyntax(declaration, body, SpanFrom(keyword.Span.Start));
    }

    private StatementSyntax ParseExpressionOrAssignment()
    {
        // Any expression may be an assignment target here, and only one `=` is taken.
        ExpressionSyntax expression = ParseExpression();
        if (!Accept(TokenKind.Equal)) return new ExpressionStatementSyntax(expression, expression.Span);
        ExpressionSyntax value = ParseExpression();
        return new AssignmentStatementSyntax(expression, value, SpanFrom(expression.Span.Start));
    }

    private StatementSyntax ParseVariableDeclaration(SyntaxToken? export)
    {
        // Precondition: at a modifier, which is consumed first. `let (a, b) = pair` becomes a
        // destructuring declaration.
        SyntaxToken modifier = Next();
        if (At(TokenKind.OpenParen) && IsDestructuring())
        {
            Next();
            List<SyntaxToken> names = [];
            // IsDestructuring has already checked the exact shape, so these Next calls consume the
            // names, commas, `)` and `=` without Expect.
            do names.Add(Next());
            while (Accept(TokenKind.Comma));
            Next(); // ')'
            Next(); // '='
            ExpressionSyntax initializer = ParseExpression();
            return new DestructuringDeclarationSyntax(modifier, names, initializer, SpanFrom((export ?? modifier).Span.Start));
        }
        return ParseVariableCore(export, modifier);
    }

    /// <summary>
    /// At `(`: `(a, b) =` with only names inside.
    /// </summary>
    private bool IsDestructuring()
    {
        // Every index read stays in range: a name or comma is never the final EndOfFile, so the
        // next index exists, and i + 2 is clamped. `(a, b) =` gives true; `(a + b)`, and `(a, b)`
        // without a following `=`, give false.
        int i = position + 1;
        while (tokens[i].Kind == TokenKind.Identifier && tokens[i + 1].Kind == TokenKind.Comma) i += 2;
        return tokens[i].Kind == TokenKind.Identifier && tokens[i + 1].Kind == TokenKind.CloseParen && tokens[Math.Min(i + 2, tokens.Count - 1)].Kind == TokenKind.Equal;
    }

    /// <summary>
    /// After the modifier: `[Type] name [: Type] [= expr]`.
    /// </summary>
    private VariableDeclarationSyntax ParseVariableCore(SyntaxToken? export, SyntaxToken? modifier)
    {
        SourcePosition start = (export ?? modifier ?? Current).Span.Start;
        TypeSyntax? type = null;
        // The name comes first when `=`, `;`, `}`, end of file, a line break or `:` follows it, as
        // in `let x = 1` and `let x: int = 1`. Otherwise a type comes first, as in `let Point p =
        // q` or `let int n`.
        bool nameFirst = AtDeclaredName || (At(TokenKind.Identifier) && Peek(1).Kind == TokenKind.Colon);
        if (!nameFirst && AtTypeStart) type = ParseType();
        SyntaxToken name = ExpectIdentifier();
        // The `: Type` form is tried only when no type came before the name and the name is a real
        // token.
        if (type is null && name.Text.Length > 0 && Accept(TokenKind.Colon)) type = ParseType();
        ExpressionSyntax? initializer = Accept(TokenKind.Equal) ? ParseExpression() : null;
        if (type is null && name.Span.Start.Offset < start.Offset) start = name.Span.Start; // nothing before a missing name
        return new VariableDeclarationSyntax(export, modifier, type, name, initializer, SpanFrom(start));
    }

    /// <summary>
    /// The bare typed form `Type name = expr` or `Type name`, found by lookahead; null (nothing
    /// consumed) when it is not one.
    /// </summary>
    private VariableDeclarationSyntax? TryParseTypedDeclaration(SyntaxToken? export)
    {
        if (!AtTypeStart) return null;
        int saved = position;
        TypeSyntax? type = TryParseType();
        // The name must stay on the type's line. With `a` on one line and `b` on the next, `a` is
        // not taken as a type, and both are read as expressions.
        if (type is not null && AtDeclaredName && !NewLineBefore(position))
        {
            SyntaxToken name = Next();
            ExpressionSyntax? initializer = Accept(TokenKind.Equal) ? ParseExpression() : null;
            // Without export, the span starts at the first token of the type.
            return new VariableDeclarationSyntax(export, null, type, name, initializer, SpanFrom((export ?? tokens[saved]).Span.Start));
        }
        position = saved;
        return null;
    }

    private FunctionDeclarationSyntax ParseFunction(SyntaxToken? export)
    {
        // Reads, in order: an optional `external`, `function`, an optional `get`/`set` accessor,
        // an optional receiver (`Point.length`), the name, type parameters, parameters, an
        // optional `-> Type`, and the body.
        SourcePosition start = (export ?? Current).Span.Start;
        SyntaxToken? external = AtExternalFunction ? Next() : null;
        Expect(TokenKind.FunctionKeyword, "function");
        SyntaxToken? accessor = null, receiverType = null;
        // `get` and `set` are an accessor only before a name or `this`. `function get()` instead
        // uses `get` as the function's name.
        if (Current.Kind is TokenKind.GetKeyword or TokenKind.SetKeyword && Peek(1).Kind is TokenKind.Identifier or TokenKind.ThisKeyword) accessor = Next();
        SyntaxToken name;
        // Exactly one dot is read here: `function Point.length()` sets receiverType Point and name
        // length.
        if (At(TokenKind.Identifier) && Peek(1).Kind == TokenKind.Dot && Peek(2).Kind == TokenKind.Identifier)
        {
            receiverType = Next();
            Next();
            name = Next();
        }
        else if (At(TokenKind.Identifier) || (accessor is not null && At(TokenKind.ThisKeyword)) || (Current.Kind is TokenKind.GetKeyword or TokenKind.SetKeyword)) name = Next();
        else name = ExpectIdentifier();
        List<TypeParameterSyntax> typeParameters = ParseTypeParameters();
        List<ParameterSyntax> parameters = ParseParameterList();
        TypeSyntax? returnType = null;
        BlockStatementSyntax? body = null;
        if (At(TokenKind.Arrow))
        {
            SyntaxToken arrow = Next();
            int saved = position;
            returnType = TryParseType();
            // A kept return type must be followed by `{`, `=>`, `;`, `}`, end of file or a line
            // break.
            bool lineEnds = Current.Kind is TokenKind.OpenBrace or TokenKind.FatArrow or TokenKind.Semicolon or TokenKind.CloseBrace or TokenKind.EndOfFile || NewLineBefore(position);
            // Three outcomes. A type that ends the line is kept (`-> int {`). With no type, and
            // nothing that could start an expression, the type is read strictly and reported as
            // missing. Anything else is an expression written after `->`.
            if (returnType is null && (lineEnds || !CanStartExpression(Current.Kind))) returnType = ParseType();
            else if (returnType is null || !lineEnds)
            {
                // `-> expr` used as a body: report it and read the rest as an expression body.
                position = saved;
                // `-> x + 1` reads `x` as a type but `+` follows, and `-> 42` yields no type. Both
                // rewind to just after `->` and become the body `return ...`, while `-> x` alone
                // stays a return type.
                returnType = null;
                Report("SS2006", "'->' introduces a return type; use '=>' for an expression body.", arrow.Span);
                body = ReturnBlock(ParseExpression(), arrow.Span.Start);
            }
        }
        // With neither a block nor `=>`, the body is an empty block at the current position.
        body ??= ParseFunctionBody();
        return new FunctionDeclarationSyntax(export, external, accessor, receiverType, name, typeParameters, parameters, returnType,
            returnType?.TupleElements ?? [], body, SpanFrom(start));
    }

    /// <summary>
    /// `{ ... }`, `=> expr`, or nothing (an empty block at the current position).
    /// </summary>
    private BlockStatementSyntax ParseFunctionBody()
    {
        if (At(TokenKind.OpenBrace)) return ParseBlock();
        if (At(TokenKind.FatArrow))
        {
            SourcePosition arrow = Next().Span.Start;
            return ReturnBlock(ParseExpression(), arrow);
        }
        return SyntheticBlock([], Empty(PreviousEnd));
    }

    /// <summary>
    /// `&lt;T, U: Bound&gt;`: each parameter may carry one constraint name. A non-name ends the
    /// list, and `&gt;` is then expected. Without `&lt;`, nothing is consumed and the list is
    /// empty.
    /// </summary>
    private List<TypeParameterSyntax> ParseTypeParameters()
    {
        List<TypeParameterSyntax> parameters = [];
        if (!At(TokenKind.Less)) return parameters;
        Next();
        depth++;
        do
        {
            if (!At(TokenKind.Identifier)) break;
            SyntaxToken name = Next();
            SyntaxToken? constraint = Accept(TokenKind.Colon) ? ExpectIdentifier() : null;
            parameters.Add(new TypeParameterSyntax(name, constraint, SpanFrom(name.Span.Start)));
        } while (Accept(TokenKind.Comma));
        depth--;
        Expect(TokenKind.Greater, ">");
        return parameters;
    }

    /// <summary>
    /// Without `(`, this reports and returns an empty list, consuming nothing. The loop also stops
    /// at a token that cannot start a parameter, leaving it to the `)` check. A trailing comma
    /// before `)` is allowed.
    /// </summary>
    private List<ParameterSyntax> ParseParameterList()
    {
        List<ParameterSyntax> parameters = [];
        if (!At(TokenKind.OpenParen))
        {
            ReportExpected("'('");
            return parameters;
        }
        Next();
        depth++;
        while (!At(TokenKind.CloseParen) && !AtEnd)
        {
            if (!AtTypeStart && !At(TokenKind.ThisKeyword)) break;
            parameters.Add(ParseParameter());
            if (!Accept(TokenKind.Comma)) break;
        }
        depth--;
        Expect(TokenKind.CloseParen, ")");
        return parameters;
    }

    /// <summary>
    /// `Type name`, `name: Type` or `this Type name`.
    /// </summary>
    private ParameterSyntax ParseParameter()
    {
        SourcePosition start = Current.Span.Start;
        SyntaxToken? receiver = At(TokenKind.ThisKeyword) ? Next() : null;
        TypeSyntax type;
        SyntaxToken name;
        // The `name: Type` form is chosen when a colon follows the first name. Otherwise the type
        // comes first, so `int n` and `n: int` give the same parameter.
        if (At(TokenKind.Identifier) && Peek(1).Kind == TokenKind.Colon)
        {
            name = Next();
            Next();
            type = ParseType();
        }
        else
        {
            type = ParseType();
            name = ExpectIdentifier();
        }
        return new ParameterSyntax(receiver, type, name, SpanFrom(start));
    }

    private TypeDeclarationSyntax ParseTypeDeclaration(SyntaxToken? export)
    {
        // The kind keyword decides the body grammar: enum member names, interface signatures, or
        // fields, properties, indexers, events, methods and constructors. In `class Box<T> : Base,
        // IShape { }`, the type parameters and the comma-separated base list are read before the
        // body.
        SourcePosition start = (export ?? Current).Span.Start;
        SyntaxToken kindKeyword = Next();
        SyntaxToken name = ExpectIdentifier();
        List<TypeParameterSyntax> typeParameters = ParseTypeParameters();
        List<TypeSyntax> baseTypes = [];
        if (Accept(TokenKind.Colon))
        {
            do baseTypes.Add(ParseType());
            while (Accept(TokenKind.Comma));
        }
        List<MemberDeclarationSyntax> fields = [];
        List<MethodDeclarationSyntax> methods = [];
        List<InterfaceMemberSyntax> interfaceMembers = [];
        List<SyntaxToken> enumMembers = [];
        if (At(TokenKind.OpenBrace))
        {
            Next();
            int savedDepth = depth;
            depth = 0;
            // EndsTypeBody stops a body whose `}` is missing, so the code after it is not read as
            // members.
            while (!AtEnd && !At(TokenKind.CloseBrace) && !EndsTypeBody())
            {
                int before = position;
                if (kindKeyword.Kind == TokenKind.EnumKeyword)
                {
                    if (At(TokenKind.Identifier)) enumMembers.Add(Next());
                    else ReportExpected("an enum member name");
                    // Commas between enum members are optional, so members may also stand one per
                    // line.
                    Accept(TokenKind.Comma);
                }
                else if (kindKeyword.Kind == TokenKind.InterfaceKeyword) ParseInterfaceMember(interfaceMembers);
                else ParseMember(name, typeParameters, fields, methods);
                // When a member consumed nothing, the token is reported and skipped, so the body
                // loop always advances.
                if (position == before)
                {
                    Report("SS2003", $"Unexpected '{Current.Text}' in the body of '{name.Text}'.", Current.Span);
                    Next();
                }
            }
            depth = savedDepth;
            Expect(TokenKind.CloseBrace, "}");
        }
        else ReportExpected("'{'");
        return new TypeDeclarationSyntax(export, kindKeyword, name, typeParameters, baseTypes, fields, methods, interfaceMembers, enumMembers, SpanFrom(start));
    }

    /// <summary>
    /// Inside a type body, a token that only starts a top-level statement means its `}` is missing.
    /// </summary>
    private bool EndsTypeBody() => Current.Kind is TokenKind.ExportKeyword or TokenKind.ModuleKeyword or TokenKind.ImportKeyword
        or TokenKind.FunctionKeyword or TokenKind.ClassKeyword or TokenKind.StructKeyword or TokenKind.RecordKeyword
        or TokenKind.InterfaceKeyword or TokenKind.EnumKeyword or TokenKind.LetKeyword or TokenKind.VarKeyword
        or TokenKind.IfKeyword or TokenKind.WhileKeyword or TokenKind.ForKeyword or TokenKind.ReturnKeyword or TokenKind.SwitchKeyword or TokenKind.TryKeyword;

    private List<ModifierSyntax> ParseModifiers()
    {
        // Modifiers are read in any order and number, with no check for repeats. The first other
        // token ends the list.
        List<ModifierSyntax> modifiers = [];
        while (true)
        {
            SyntaxKind? kind = Current.Kind switch
            {
                TokenKind.PublicKeyword => SyntaxKind.PublicKeyword,
                TokenKind.PrivateKeyword => SyntaxKind.PrivateKeyword,
                TokenKind.StaticKeyword => SyntaxKind.StaticKeyword,
                TokenKind.OverrideKeyword => SyntaxKind.OverrideKeyword,
                TokenKind.ReadonlyKeyword => SyntaxKind.ReadonlyKeyword,
                TokenKind.MutableKeyword => SyntaxKind.MutableKeyword,
                _ => null,
            };
            if (kind is null) return modifiers;
            modifiers.Add(new ModifierSyntax(kind.Value));
            Next();
        }
    }

    private void ParseInterfaceMember(List<InterfaceMemberSyntax> members)
    {
        // Reads `Type name(params)`, and the modifiers are read and dropped. When no type follows,
        // only those modifiers were consumed, possibly none, which the caller's progress check
        // handles.
        SourcePosition start = Current.Span.Start;
        ParseModifiers();
        if (!AtTypeStart) return;
        TypeSyntax returnType = ParseType();
        SyntaxToken name = ExpectIdentifier();
        List<ParameterSyntax> parameters = ParseParameterList();
        members.Add(new InterfaceMemberSyntax(returnType, name, parameters, SpanFrom(start)));
        ExpectStatementEnd();
    }

    private void ParseMember(SyntaxToken typeName, List<TypeParameterSyntax> typeParameters, List<MemberDeclarationSyntax> fields, List<MethodDeclarationSyntax> methods)
    {
        // Tests in order: modifiers; `event Type name`; a constructor (the type's own name or
        // `constructor`, followed by `(`); then a type followed by `this[...]` (indexer) or by a
        // name. After the name, `(` or `<` means a method, `{` a property, and anything else a
        // field.
        SourcePosition start = Current.Span.Start;
        List<ModifierSyntax> modifiers = ParseModifiers();
        if (Accept(TokenKind.EventKeyword))
        {
            TypeSyntax eventType = ParseType();
            SyntaxToken eventName = ExpectIdentifier();
            fields.Add(new MemberDeclarationSyntax(SyntaxKind.EventDeclaration, modifiers, eventType, eventName, null, null, null, null, SpanFrom(start)));
            ExpectStatementEnd();
            return;
        }
        if ((At(TokenKind.Identifier) && Current.Text == typeName.Text && Peek(1).Kind == TokenKind.OpenParen)
            || (At(TokenKind.ConstructorKeyword) && Peek(1).Kind == TokenKind.OpenParen))
        {
            SyntaxToken constructorName = Next();
            methods.Add(ParseMethod(start, modifiers, typeName, typeParameters, null, constructorName, isConstructor: true));
            ExpectStatementEnd();
            return;
        }
        // With no modifiers and no type, this returns with nothing consumed and leaves the report
        // to the caller.
        if (modifiers.Count == 0 && !AtTypeStart) return;
        TypeSyntax type = ParseType();
        if (At(TokenKind.ThisKeyword) && Peek(1).Kind == TokenKind.OpenBracket)
        {
            SyntaxToken thisToken = Next();
            Next();
            depth++;
            // The indexer has exactly one parameter, read like a function parameter: `int this[int
            // i] { get => ... }`.
            ParameterSyntax index = ParseParameter();
            depth--;
            Expect(TokenKind.CloseBracket, "]");
            var (getter, setter) = ParseAccessors();
            fields.Add(new MemberDeclarationSyntax(SyntaxKind.IndexerDeclaration, modifiers, type, thisToken, index, getter, setter, null, SpanFrom(start)));
            ExpectStatementEnd();
            return;
        }
        SyntaxToken name = ExpectIdentifier();
        if (At(TokenKind.OpenParen) || (At(TokenKind.Less) && name.Text.Length > 0))
        {
            methods.Add(ParseMethod(start, modifiers, typeName, typeParameters, type, name, isConstructor: false));
        }
        else if (At(TokenKind.OpenBrace))
        {
            var (getter, setter) = ParseAccessors();
            // A property may carry an initializer after its accessors: `int Count { get; set; } =
            // 0`.
            ExpressionSyntax? initializer = Accept(TokenKind.Equal) ? ParseExpression() : null;
            fields.Add(new MemberDeclarationSyntax(SyntaxKind.PropertyDeclaration, modifiers, type, name, null, getter, setter, initializer, SpanFrom(start)));
        }
        else
        {
            ExpressionSyntax? initializer = Accept(TokenKind.Equal) ? ParseExpression() : null;
            fields.Add(new MemberDeclarationSyntax(SyntaxKind.FieldDeclaration, modifiers, type, name, null, null, null, initializer, SpanFrom(start)));
        }
        ExpectStatementEnd();
    }

    /// <summary>
    /// A method or constructor: its Function has the synthetic receiver `this` first unless it is
    /// static.
    /// </summary>
    private MethodDeclarationSyntax ParseMethod(SourcePosition start, List<ModifierSyntax> modifiers, SyntaxToken typeName,
        List<TypeParameterSyntax> typeTypeParameters, TypeSyntax? returnType, SyntaxToken name, bool isConstructor)
    {
        // These type parameters are the method's own. typeTypeParameters, those of the enclosing
        // type, only feed the receiver type.
        List<TypeParameterSyntax> typeParameters = ParseTypeParameters();
        List<ParameterSyntax> parameters = ParseParameterList();
        // Constructors get the receiver too, unless they are static.
        if (!modifiers.Any(modifier => modifier.Kind == SyntaxKind.StaticKeyword))
        {
            SourcePosition at = name.Span.Start;
            // For `class Box<T>`, the receiver type is `Box<T>`, built from the type's name and
            // its parameters.
            var receiverType = new TypeSyntax(typeName,
                typeTypeParameters.Select(parameter => new TypeSyntax(parameter.Identifier, [], 0, false, [], parameter.Identifier.Span)).ToArray(),
                0, false, [], typeName.Span);
            // The receiver's tokens and span are empty, at the method name, so they cover no
            // source text.
            parameters.Insert(0, new ParameterSyntax(Synthetic(TokenKind.ThisKeyword, at, "this"), receiverType, Synthetic(TokenKind.Identifier, at, "this"), Empty(at)));
        }
        BlockStatementSyntax body = ParseFunctionBody();
        SourceSpan span = SpanFrom(start);
        // The function and the method share one span, starting where the member begins.
        var function = new FunctionDeclarationSyntax(null, null, null, null, name, typeParameters, parameters, returnType,
            returnType?.TupleElements ?? [], body, span);
        return new MethodDeclarationSyntax(modifiers, name, isConstructor, function, span);
    }

    /// <summary>
    /// `{ get; private set; }`, `{ get => expr; set => statement }` or accessors with block bodies.
    /// </summary>
    private (AccessorSyntax?, AccessorSyntax?) ParseAccessors()
    {
        // A later accessor of the same kind replaces an earlier one.
        AccessorSyntax? getter = null, setter = null;
        Expect(TokenKind.OpenBrace, "{");
        int savedDepth = depth;
        depth = 0;
        while (!AtEnd && !At(TokenKind.CloseBrace))
        {
            SourcePosition start = Current.Span.Start;
            List<ModifierSyntax> modifiers = ParseModifiers();
            // Modifiers may precede the keyword, as in `private set`.
            if (Current.Kind is not (TokenKind.GetKeyword or TokenKind.SetKeyword))
            {
                ReportExpected("'get' or 'set'");
                // A `}` or a top-level starter ends recovery without being consumed.
                if (At(TokenKind.CloseBrace) || EndsTypeBody()) break;
                Next();
                continue;
            }
            SyntaxToken keyword = Next();
            BlockStatementSyntax? body = null;
            // An accessor with no body (`get;`) keeps a null body. The `;` after any accessor is
            // optional.
            if (At(TokenKind.OpenBrace)) body = ParseBlock();
            else if (Accept(TokenKind.FatArrow))
            {
                // `get => expr` becomes `return expr`. `set => statement` keeps the statement
                // itself, as in `set => count = value`.
                if (keyword.Kind == TokenKind.GetKeyword) body = ReturnBlock(ParseExpression());
                else
                {
                    StatementSyntax statement = ParseSimpleStatement(allowDeclaration: false);
                    body = SyntheticBlock([statement], statement.Span);
                }
            }
            Accept(TokenKind.Semicolon);
            var accessor = new AccessorSyntax(keyword, modifiers, body, SpanFrom(start));
            if (keyword.Kind == TokenKind.GetKeyword) getter = accessor;
            else setter = accessor;
        }
        depth = savedDepth;
        Expect(TokenKind.CloseBrace, "}");
        return (getter, setter);
    }

    /// <summary>
    /// Strict parsing never returns null, hence the `!`.
    /// </summary>
    private TypeSyntax ParseType() => ParseTypeCore(strict: true)!;

    /// <summary>
    /// Lookahead: a type, or null with the position unchanged when the tokens do not form one.
    /// </summary>
    private TypeSyntax? TryParseType()
    {
        // depth is saved too, because a failed lookahead can return from inside `<...>` or `(...)`
        // with depth still raised.
        int saved = position, savedDepth = depth;
        TypeSyntax? type = ParseTypeCore(strict: false);
        depth = savedDepth;
        if (type is null) position = saved;
        return type;
    }

    /// <summary>
    /// A type. Strict: reports what is missing and never returns null. Not strict (lookahead): returns
    /// null without reporting when the tokens do not form a type (the caller restores the position).
    /// </summary>
    private TypeSyntax? ParseTypeCore(bool strict)
    {
        SourcePosition start = Current.Span.Start;
        SyntaxToken name;
        List<TypeSyntax> arguments = [], elements = [];
        // Type arguments follow only a name, never a type keyword: `List<int>` has arguments,
        // while `int` followed by `<` does not start any.
        if (At(TokenKind.Identifier) || IsTypeKeyword(Current.Kind))
        {
            // A name may be dotted, such as `Geo.Point`.
            name = At(TokenKind.Identifier) ? ParseDottedName() : Next();
            if (name.Kind == TokenKind.Identifier && At(TokenKind.Less))
            {
                Next();
                depth++;
                do
                {
                    TypeSyntax? argument = ParseTypeCore(strict);
                    // In lookahead, one failed argument fails the whole type, so `a < 1` is not a
                    // type.
                    if (argument is null) return null;
                    arguments.Add(argument);
                } while (Accept(TokenKind.Comma));
                depth--;
                // A missing `>` fails lookahead. In `a < b && c`, `a<b` is not a type, and the
                // tokens are read as a comparison.
                if (!At(TokenKind.Greater) && !strict) return null;
                Expect(TokenKind.Greater, ">");
            }
        }
        else if (At(TokenKind.OpenParen))
        {
            SyntaxToken open = Next();
            depth++;
            do
            {
                TypeSyntax? element = ParseTypeCore(strict);
                if (element is null) return null;
                elements.Add(element);
            } while (Accept(TokenKind.Comma));
            depth--;
            // Lookahead accepts only closed tuples of two or more elements, so `(x)` stays an
            // expression. Strict parsing also accepts `(T)` and returns T itself.
            if (!strict && (!At(TokenKind.CloseParen) || elements.Count < 2)) return null;
            Expect(TokenKind.CloseParen, ")");
            if (elements.Count == 1) return elements[0];
            // The tuple's name is the source text from its `(` to its `)`, such as "(int,
            // string)". The guard gives empty text when the offsets do not fit the source.
            string written = lexResult.Text.Length >= PreviousEnd.Offset && PreviousEnd.Offset >= open.Span.Start.Offset ? lexResult.Text[open.Span.Start.Offset..PreviousEnd.Offset] : "";
            name = new SyntaxToken(TokenKind.Identifier, written, SpanFrom(open.Span.Start));
        }
        else
        {
            if (!strict) return null;
            ReportExpected("a type", "SS2004");
            // A missing type becomes a zero-length made-up name at PreviousEnd, with nothing
            // consumed.
            return new TypeSyntax(Missing(TokenKind.Identifier), [], 0, false, [], Empty(PreviousEnd));
        }
        int rank = 0;
        bool nullable = false;
        // `[]` pairs and `?` may follow in any order on the same line. `int[][]` has rank 2, and
        // `int?[]` and `int[]?` both give rank 1 with nullable set.
        while (true)
        {
            if (At(TokenKind.OpenBracket) && Peek(1).Kind == TokenKind.CloseBracket && !AtLineBreak)
            {
                Next(); Next();
                rank++;
            }
            else if (At(TokenKind.Question) && !AtLineBreak)
            {
                Next();
                nullable = true;
            }
            else break;
        }
        return new TypeSyntax(name, arguments, rank, nullable, elements, SpanFrom(start));
    }

    /// <summary>
    /// The type keywords up to StringKeyword may start an expression; ParsePrimary turns them into
    /// names.
    /// </summary>
    private static bool CanStartExpression(TokenKind kind) => kind is TokenKind.Number or TokenKind.String or TokenKind.Identifier
        or TokenKind.TrueKeyword or TokenKind.FalseKeyword or TokenKind.NullKeyword or TokenKind.ThisKeyword or TokenKind.OpenParen
        or TokenKind.OpenBracket or TokenKind.NewKeyword or TokenKind.TypeofKeyword or TokenKind.Minus or TokenKind.Bang
        or TokenKind.NotKeyword || (kind is >= TokenKind.IntKeyword and <= TokenKind.StringKeyword);

    /// <summary>
    /// Reports SS2002 and returns a name with empty text at PreviousEnd, consuming nothing.
    /// </summary>
    private ExpressionSyntax MissingExpression()
    {
        ReportExpected("an expression", "SS2002");
        return new NameExpressionSyntax(Missing(TokenKind.Identifier), Empty(PreviousEnd));
    }

    /// <summary>
    /// Starts at the loosest level, `||`.
    /// </summary>
    private ExpressionSyntax ParseExpression() => ParseBinary(0);

    /// <summary>
    /// Binary levels, loosest first; level 4 is the (non-associative) range.
    /// </summary>
    private static int Level(TokenKind kind) => kind switch
    {
        TokenKind.PipePipe => 0,
        TokenKind.AmpersandAmpersand => 1,
        TokenKind.EqualEqual or TokenKind.NotEqual => 2,
        TokenKind.Less or TokenKind.LessEqual or TokenKind.Greater or TokenKind.GreaterEqual => 3,
        TokenKind.DotDot or TokenKind.DotDotEqual => 4,
        TokenKind.Plus or TokenKind.Minus => 5,
        TokenKind.Star or TokenKind.Slash or TokenKind.Percent => 6,
        _ => -1,
    };

    private ExpressionSyntax ParseBinary(int level)
    {
        // Precedence comes from recursion: level n parses operands at level n + 1 and loops over
        // level-n operators, which makes them left-associative. In `1 + 2 * 3`, level 5 reads 1,
        // sees `+`, and takes `2 * 3` from level 6 as the right side. An operator at the start of
        // a new line ends the expression; one at the end of a line continues it.
        if (level > 6) return ParseUnary();
        ExpressionSyntax left = ParseBinary(level + 1);
        // Level -1 marks any token that is not a binary operator and ends the loop. `^` is handled
        // in ParseUnary instead.
        while (Level(Current.Kind) == level && !AtLineBreak)
        {
            SyntaxToken op = Next();
            ExpressionSyntax right = ParseBinary(level + 1);
            SourceSpan span = SpanFrom(left.Span.Start);
            // A range returns at once, so `a..b..c` takes only `a..b`. Ranges bind looser than `+`
            // and `-`, so `0..n-1` is `0..(n-1)`.
            if (level == 4) return new RangeExpressionSyntax(left, right, op.Kind == TokenKind.DotDotEqual, span);
            left = new BinaryExpressionSyntax(left, op, right, span);
        }
        return left;
    }

    /// <summary>
    /// `- not !` bind looser than `^`: -x^2 is -(x^2); `^` is right-associative and its exponent
    /// may be unary.
    /// </summary>
    private ExpressionSyntax ParseUnary()
    {
        if (Current.Kind is TokenKind.Minus or TokenKind.NotKeyword or TokenKind.Bang)
        {
            SyntaxToken op = Next();
            ExpressionSyntax operand = ParseUnary();
            return new UnaryExpressionSyntax(op, operand, SpanFrom(op.Span.Start));
        }
        ExpressionSyntax baseExpression = ParsePostfix();
        if (At(TokenKind.Caret) && !AtLineBreak)
        {
            SyntaxToken op = Next();
            // The exponent goes back through ParseUnary. That makes `^` right-associative, so
            // `2^3^2` is `2^(3^2)`, and lets the exponent carry a sign, as in `2^-1`.
            ExpressionSyntax exponent = ParseUnary();
            return new BinaryExpressionSyntax(baseExpression, op, exponent, SpanFrom(baseExpression.Span.Start));
        }
        return baseExpression;
    }

    private ExpressionSyntax ParsePostfix()
    {
        // Applies member access, calls, generic calls, indexing, `++`/`--` and `x switch { }`
        // repeatedly, left to right.
        ExpressionSyntax expression = ParsePrimary();
        SourcePosition start = expression.Span.Start;
        while (true)
        {
            // A `.` or `?.` may start the next line and continue the chain. The member name must
            // stay on the dot's line, and keywords are allowed as member names.
            if (Current.Kind is TokenKind.Dot or TokenKind.QuestionDot)
            {
                bool conditional = Next().Kind == TokenKind.QuestionDot;
                SyntaxToken name;
                if ((At(TokenKind.Identifier) || IsKeyword(Current.Kind)) && !NewLineBefore(position)) name = Next();
                else
                {
                    ReportExpected("a member name");
                    name = Missing(TokenKind.Identifier);
                }
                expression = new MemberAccessExpressionSyntax(expression, name, conditional, SpanFrom(start));
                continue;
            }
            // Calls, indexing, `++`/`--` and switch must stay on the line of what they apply to,
            // so `f` with `(x)` on the next line gives two statements.
            if (AtLineBreak) break;
            if (At(TokenKind.OpenParen))
            {
                expression = new CallExpressionSyntax(expression, [], ParseArguments(), SpanFrom(start));
            }
            else if (At(TokenKind.Less) && expression is NameExpressionSyntax or MemberAccessExpressionSyntax && TryParseGenericArguments() is { } typeArguments)
            {
                expression = new CallExpressionSyntax(expression, typeArguments, ParseArguments(), SpanFrom(start));
            }
            else if (At(TokenKind.OpenBracket))
            {
                Next();
                depth++;
                ExpressionSyntax index = ParseExpression();
                depth--;
                Expect(TokenKind.CloseBracket, "]");
                expression = new IndexExpressionSyntax(expression, index, SpanFrom(start));
            }
            else if (Current.Kind is TokenKind.PlusPlus or TokenKind.MinusMinus)
            {
                SyntaxToken op = Next();
                expression = new PostfixExpressionSyntax(expression, op, SpanFrom(start));
            }
            else if (At(TokenKind.SwitchKeyword)) expression = ParseSwitchExpression(expression);
            else break;
        }
        return expression;
    }

    /// <summary>
    /// At `<`: `<Type, ...>` directly followed by `(` (a generic call); null, nothing consumed,
    /// otherwise.
    /// </summary>
    private List<TypeSyntax>? TryParseGenericArguments()
    {
        int saved = position;
        Next();
        List<TypeSyntax> arguments = [];
        do
        {
            TypeSyntax? argument = TryParseType();
            if (argument is null) break;
            arguments.Add(argument);
        } while (Accept(TokenKind.Comma));
        // `max<int>(a, b)` passes. `a < b` fails because no `>(` follows, and the position goes
        // back to the `<`.
        if (arguments.Count > 0 && At(TokenKind.Greater) && Peek(1).Kind == TokenKind.OpenParen)
        {
            // Consumes the `>`; the `(` is left for ParseArguments.
            Next();
            return arguments;
        }
        position = saved;
        return null;
    }

    /// <summary>
    /// Precondition: at `(`. A trailing comma is allowed (`f(a,)`), and a missing `)` is reported
    /// by Expect.
    /// </summary>
    private List<ExpressionSyntax> ParseArguments()
    {
        Next(); // '('
        depth++;
        List<ExpressionSyntax> arguments = [];
        while (!At(TokenKind.CloseParen))
        {
            arguments.Add(ParseExpression());
            if (!Accept(TokenKind.Comma)) break;
        }
        depth--;
        Expect(TokenKind.CloseParen, ")");
        return arguments;
    }

    private ExpressionSyntax ParsePrimary()
    {
        SyntaxToken token = Current;
        switch (token.Kind)
        {
            case TokenKind.Number:
                Next();
                // A number followed on the same line by a unit name becomes a quantity, such as
                // `9.81 m` when m is a unit name.
                if (IsUnitName(Current) && !NewLineBefore(position)) return ParseQuantity(token);
                // The value is the int, long or double the lexer stored.
                return new LiteralExpressionSyntax(token, token.Value, token.Span);
            case TokenKind.String:
                Next();
                // The lexer has already unescaped the string value.
                return new LiteralExpressionSyntax(token, token.Value, token.Span);
            case TokenKind.TrueKeyword or TokenKind.FalseKeyword:
                Next();
                return new LiteralExpressionSyntax(token, token.Kind == TokenKind.TrueKeyword, token.Span);
            case TokenKind.NullKeyword:
                Next();
                return new LiteralExpressionSyntax(token, null, token.Span);
            case TokenKind.Identifier:
                Next();
                return new NameExpressionSyntax(token, token.Span);
            case TokenKind.ThisKeyword:
                Next();
                return new ThisExpressionSyntax(token.Span);
            case TokenKind.OpenParen: return ParseParenthesized();
            case TokenKind.OpenBracket:
            {
                Next();
                depth++;
                List<ExpressionSyntax> elements = [];
                // A trailing comma is allowed (`[1, 2,]`), and `[]` is an empty literal.
                while (!At(TokenKind.CloseBracket) && !AtEnd)
                {
                    elements.Add(ParseExpression());
                    if (!Accept(TokenKind.Comma)) break;
                }
                depth--;
                Expect(TokenKind.CloseBracket, "]");
                return new ArrayLiteralExpressionSyntax(elements, SpanFrom(token.Span.Start));
            }
            case TokenKind.NewKeyword:
            {
                Next();
                TypeSyntax type = ParseType();
                List<ExpressionSyntax> arguments = [];
                // `new T` without `(` is reported and gets no arguments.
                if (At(TokenKind.OpenParen)) arguments = ParseArguments();
                else ReportExpected("'('");
                return new ObjectCreationExpressionSyntax(type, arguments, SpanFrom(token.Span.Start));
            }
            case TokenKind.TypeofKeyword: return ParseTypeof();
        }
        // A type keyword in expression position becomes a name holding the keyword token.
        if (token.Kind is >= TokenKind.IntKeyword and <= TokenKind.StringKeyword)
        {
            Next();
            return new NameExpressionSyntax(token, token.Span);
        }
        return MissingExpression();
    }

    private ExpressionSyntax ParseParenthesized()
    {
        SyntaxToken open = Next();
        depth++;
        List<ExpressionSyntax> elements = [];
        // `()` is an empty tuple, `(a)` a parenthesized expression, `(a,)` a one-element tuple,
        // and `(a, b)` a pair.
        bool tuple = At(TokenKind.CloseParen);
        while (!At(TokenKind.CloseParen) && !AtEnd)
        {
            elements.Add(ParseExpression());
            if (!Accept(TokenKind.Comma)) break;
            tuple = true;
        }
        depth--;
        Expect(TokenKind.CloseParen, ")");
        SourceSpan span = SpanFrom(open.Span.Start);
        return tuple || elements.Count != 1 ? new TupleExpressionSyntax(elements, span) : new ParenthesizedExpressionSyntax(elements[0], span);
    }

    /// <summary>
    /// `typeof(T)` for a built-in, generic, array, nullable or tuple type; `typeof(x)` (a name
    /// included) otherwise.
    /// </summary>
    private ExpressionSyntax ParseTypeof()
    {
        SyntaxToken keyword = Next();
        Expect(TokenKind.OpenParen, "(");
        depth++;
        int saved = position;
        TypeSyntax? type = TryParseType();
        // A type that parses but is not followed by `)`, as `x` is in `typeof(x + 1)`, rewinds
        // too. The same tokens are then read as an expression.
        if (type is null || !At(TokenKind.CloseParen) || !(IsTypeKeyword(type.NameToken.Kind) || type.TypeArguments.Count > 0 || type.ArrayRank > 0 || type.IsNullable || type.TupleElements.Count > 0))
        {
            position = saved;
            type = null;
        }
        ExpressionSyntax? expression = type is null ? ParseExpression() : null;
        depth--;
        Expect(TokenKind.CloseParen, ")");
        return new TypeofExpressionSyntax(expression, type, SpanFrom(keyword.Span.Start));
    }

    /// <summary>
    /// `9.81 m/s^2`: unit terms joined by `*` or `/` (a term after `/` has its power negated).
    /// </summary>
    private ExpressionSyntax ParseQuantity(SyntaxToken number)
    {
        List<UnitTermSyntax> terms = [];
        int sign = 1;
        while (true)
        {
            // Precondition: the current token is a unit name, checked by ParsePrimary for the
            // first term and by the loop condition below for later ones.
            SyntaxToken name = Next();
            int power = 1;
            // `^` is taken only with a number, or a minus and a number, right after it: `s^2`,
            // `s^-2`.
            if (At(TokenKind.Caret) && (Peek(1).Kind == TokenKind.Number || (Peek(1).Kind == TokenKind.Minus && Peek(2).Kind == TokenKind.Number)))
            {
                Next();
                bool negative = Accept(TokenKind.Minus);
                SyntaxToken exponent = Next();
                // Only an int exponent is used. `^1.5`, or an exponent too large for int, is
                // reported and the power stays 1.
                if (exponent.Value is int whole) power = negative ? -whole : whole;
                else Report("SS2007", "A unit power must be a whole number.", exponent.Span);
            }
            // sign applies to this term only. `m/s*kg` gives m 1, s -1, kg 1, and `/s^-2` gives s
            // 2.
            terms.Add(new UnitTermSyntax(name, sign * power));
            // The next term must be a unit name on the line of the operator and the previous term.
            // Otherwise the operator is left for the binary parser, so `2 m * x` multiplies the
            // quantity by x.
            if (Current.Kind is TokenKind.Star or TokenKind.Slash && IsUnitName(Peek(1)) && !NewLineBefore(position) && !NewLineBefore(position + 1))
                sign = Next().Kind == TokenKind.Slash ? -1 : 1;
            else break;
        }
        // The number is widened to double whatever its literal type.
        double value = number.Value switch { int i => i, long l => l, double d => d, _ => 0 };
        return new QuantityLiteralExpressionSyntax(number, value, terms, SpanFrom(number.Span.Start));
    }

    /// <summary>
    /// `e switch { Circle c => ..., 0 => ..., _ => ... }`; arms end at `,` or a line break.
    /// </summary>
    private ExpressionSyntax ParseSwitchExpression(ExpressionSyntax governing)
    {
        // Called by ParsePostfix at `switch`, with the expression being matched.
        Next(); // 'switch'
        List<SwitchArmSyntax> arms = [];
        if (!At(TokenKind.OpenBrace))
        {
            ReportExpected("'{'");
            return new SwitchExpressionSyntax(governing, arms, SpanFrom(governing.Span.Start));
        }
        Next();
        int savedDepth = depth;
        // depth is zeroed so line breaks separate arms even inside parentheses.
        depth = 0;
        while (!AtEnd && !At(TokenKind.CloseBrace))
        {
            int before = position;
            // An arm that starts with a name spans from that name. Other arms span from their
            // pattern type, pattern or value.
            SourcePosition? start = At(TokenKind.Identifier) ? Current.Span.Start : null;
            TypeSyntax? patternType = null;
            SyntaxToken? designation = null;
            ExpressionSyntax? pattern = null;
            // `_ =>` is the discard arm and has no pattern.
            if (At(TokenKind.Identifier) && Current.Text == "_" && Peek(1).Kind == TokenKind.FatArrow) Next();
            else
            {
                int saved = position;
                TypeSyntax? type = TryParseType();
                // `Circle c =>` is a type pattern with designation c. Anything else rewinds and is
                // read as an expression pattern, such as `0`.
                if (type is not null && At(TokenKind.Identifier) && Peek(1).Kind == TokenKind.FatArrow)
                {
                    patternType = type;
                    designation = Next();
                }
                else
                {
                    position = saved;
                    pattern = ParseExpression();
                }
            }
            Expect(TokenKind.FatArrow, "=>");
            ExpressionSyntax value = ParseExpression();
            arms.Add(new SwitchArmSyntax(patternType, designation, pattern, value, SpanFrom(start ?? (patternType?.Span ?? pattern?.Span ?? value.Span).Start)));
            // Arms are separated by `,` or a line break. Anything else on the line is reported and
            // skipped.
            if (!Accept(TokenKind.Comma) && !AtEnd && !At(TokenKind.CloseBrace) && !NewLineBefore(position))
            {
                ReportExpected("',' or a line break between switch arms");
                SkipRestOfLine();
            }
            // When an arm consumed nothing, one token is skipped so the loop advances.
            if (position == before) Next();
        }
        depth = savedDepth;
        Expect(TokenKind.CloseBrace, "}");
        return new SwitchExpressionSyntax(governing, arms, SpanFrom(governing.Span.Start));
    }
}
