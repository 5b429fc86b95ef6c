/*
 * The SS syntax layer: the lexer's tokens and lexical errors, the parser's tree for every
 * declaration and statement form, error recovery, robustness on half-typed text (every
 * prefix of a file, as the language server parses it) and documentation comments.
 */
using SS.Compiler;

namespace PrivaNex.Tests;

/// <summary>
/// The Sample text below is also used by the prefix test, which parses and binds every prefix of
/// it.
/// </summary>
public class SyntaxTests
{
    /// <summary>
    /// Every declaration and statement form, with the line-break rules of the language.
    /// </summary>
    internal const string Sample = """
        module Demo
        import Geometry as G
        unit mi = 1609.344 m
        export function add(int a, int b) -> int {
            return a + b
        }
        function pair(int x) -> (int, double) {
            return x, 2.0
        }
        function square(double x) => x * x
        function first<T: numeric>(T[] items) -> T => items[0]
        function scaled(this Box b, int k) -> int => b.v * k
        function get Twice(this Box b) -> int => b.v * 2
        function set Twice(this Box b, int value) { b.v = value / 2 }
        function Box.make() -> Box => new Box(1)
        external function cbrt(double x) -> double
        let a = 1
        var b = 2 +
            3
        const c = add(1,
            2)
        readonly d = 4
        int e = 5
        let (p, _) = pair(1)
        interface IShape {
            double Area()
        }
        class Box : IShape {
            public int v = 0
            public int Count { get; private set; } = 0
            public event string Changed
            public int this[int i] { get => v + i; set => v = value }
            public Box(int v) { this.v = v }
            public double Area() => 1.0
            private static int Zero() { return 0 }
        }
        enum Color { Red, Green }
        if a > 0 { print(a) } else if a < 0 { print(b) } else { print(0) }
        while b < 9 { b = b + 1 }
        for x in [1, 2] { continue }
        for (var i = 0; i < 2; i++) { break }
        switch a {
        case 1:
            print(1)
        default:
            print(0)
        }
        try { throw "E1", "m" } catch (code, message) { print(code) } finally { print(2) }
        using let f = openFile("x.txt") { writeLine(f, 1) }
        gpu { b = 1 }
        b = a switch { 1 => 2, _ => 3 }
        print(b); print(p)
        """;

    /// <summary>
    /// Lexes and parses only, with no binding, so these asserts see the raw syntax tree.
    /// </summary>
    private static ParseResult Parse(string text) => new Parser(new Lexer(text).Lex()).Parse();

    [Fact]
    public void EveryDeclarationAndStatementFormParsesIntoTheExpectedNodes()
    {
        // The module and the import are held apart on the root and are not in Statements.
        var result = Parse(Sample);
        Assert.Empty(result.Diagnostics);
        var root = result.Root;
        Assert.Equal("Demo", root.ModuleDeclaration!.Name.Text);
        Assert.Equal("G", Assert.Single(root.Imports).BindingName);
        // Node names drop their StatementSyntax or DeclarationSyntax suffix. Sample yields nine
        // functions, five variables and three types, and "print(b); print(p)" gives two expression
        // statements because of the semicolon.
        Assert.Equal(
            ["Unit", "Function", "Function", "Function", "Function", "Function", "Function", "Function", "Function", "Function",
             "Variable", "Variable", "Variable", "Variable", "Variable", "Destructuring", "Type", "Type", "Type",
             "If", "While", "For", "CStyleFor", "Switch", "Try", "ResourceScope", "Gpu", "Assignment", "Expression", "Expression"],
            root.Statements.Select(item => item.GetType().Name.Replace("StatementSyntax", "").Replace("DeclarationSyntax", "")));

        // Indexes follow Sample's order: 0 add, 1 pair, 3 first, 4 scaled, 5 and 6 the Twice get
        // and set, 7 Box.make, 8 cbrt.
        var functions = root.Statements.OfType<FunctionDeclarationSyntax>().ToList();
        Assert.NotNull(functions[0].ExportKeyword);
        Assert.Equal(2, functions[1].TupleReturnTypes.Count);
        Assert.Equal("numeric", Assert.Single(functions[3].TypeParameters).Constraint!.Text);
        Assert.NotNull(functions[4].Parameters[0].ThisKeyword);
        Assert.Equal(["get", "set"], functions.Skip(5).Take(2).Select(item => item.AccessorKeyword!.Text));
        Assert.Equal("Box", functions[7].ReceiverTypeName!.Text);
        Assert.NotNull(functions[8].ExternalKeyword);

        var variables = root.Statements.OfType<VariableDeclarationSyntax>().ToList();
        // The plain "int e = 5" has no modifier keyword, only a declared type.
        Assert.Equal(new string?[] { "let", "var", "const", "readonly", null }, variables.Select(item => item.ModifierKeyword?.Text));
        Assert.Equal("int", variables[4].DeclaredType!.NameToken.Text);
        Assert.Equal(["p", "_"], root.Statements.OfType<DestructuringDeclarationSyntax>().Single().Names.Select(item => item.Text));

        var types = root.Statements.OfType<TypeDeclarationSyntax>().ToList();
        Assert.Equal("Area", Assert.Single(types[0].InterfaceMembers).Name.Text);
        var box = types[1];
        Assert.Equal("IShape", Assert.Single(box.BaseTypes).NameToken.Text);
        Assert.Equal([SyntaxKind.FieldDeclaration, SyntaxKind.PropertyDeclaration, SyntaxKind.EventDeclaration, SyntaxKind.IndexerDeclaration],
            box.Fields.Select(item => item.Kind));
        Assert.Equal(SyntaxKind.PrivateKeyword, Assert.Single(box.Fields[1].Setter!.Modifiers).Kind);
        // The constructor comes first, then Area and Zero.
        Assert.Equal([true, false, false], box.Methods.Select(item => item.IsConstructor));
        // Area is declared with no parameters, yet its first parameter is named this, while the
        // static Zero below has none.
        Assert.Equal("this", box.Methods[1].Function.Parameters[0].Identifier.Text);
        Assert.Empty(box.Methods[2].Function.Parameters);
        Assert.Contains(box.Methods[2].Modifiers, item => item.Kind.IsAny(SyntaxKind.StaticKeyword));
        Assert.Equal(["Red", "Green"], types[2].EnumMembers.Select(item => item.Text));

        // "else if" is parsed as an else branch that holds another if statement.
        Assert.IsType<IfStatementSyntax>(root.Statements.OfType<IfStatementSyntax>().Single().ElseStatement);
        // The default section has no label.
        Assert.Null(root.Statements.OfType<SwitchStatementSyntax>().Single().Sections[1].Label);
        var tryStatement = root.Statements.OfType<TryStatementSyntax>().Single();
        Assert.Equal(("code", "message"), (tryStatement.CodeName!.Text, tryStatement.MessageName!.Text));
        Assert.IsType<SwitchExpressionSyntax>(root.Statements.OfType<AssignmentStatementSyntax>().Single().Value);
    }

    [Fact]
    public void RecoveryKeepsTheDeclarationsAroundSyntaxErrors()
    {
        // The errors are an unclosed parenthesis inside a body, a stray $, and a field initializer
        // that is only ")".
        const string text = """
            function before() -> int {
                let broken = (1 +
                return 1
            }
            let x = 3 $ 4
            class Kept {
                public int v = )
                public int w = 1
            }
            function after() => 2
            """;
        var result = Parse(text);
        Assert.NotEmpty(result.Diagnostics);
        // SS1001 comes from the $, the same code the lexer test expects for it.
        Assert.Contains(result.Diagnostics, item => item.Code == "SS1001");
        // Only functions and types are named; the let yields null and is dropped by
        // OfType<string>.
        var names = result.Root.Statements.Select(item => item switch
        {
            FunctionDeclarationSyntax function => function.Identifier.Text,
            TypeDeclarationSyntax type => type.Name.Text,
            _ => null,
        }).OfType<string>();
        Assert.Equal(["before", "Kept", "after"], names);
        // The field w after the broken field v is kept.
        Assert.Contains("w", result.Root.Statements.OfType<TypeDeclarationSyntax>().Single().Fields.Select(item => item.Name.Text));
    }

    [Fact]
    public void EveryPrefixOfASampleFileLexesParsesAndBindsWithoutThrowing()
    {
        // The range runs from the empty string to the whole sample, one lex, parse and compile per
        // length.
        for (int length = 0; length <= Sample.Length; length++)
        {
            var prefix = Sample[..length];
            var lexed = new Lexer(prefix).Lex();
            // Even a cut inside a string or comment must end the tokens with EndOfFile.
            Assert.Equal(TokenKind.EndOfFile, lexed.Tokens[^1].Kind);
            Assert.NotNull(new Parser(lexed).Parse().Root);
            // Compile must return a program even for the many prefixes that are not valid.
            Assert.NotNull(Support.Compile(prefix).Program);
        }
    }

    [Fact]
    public void DocumentationCommentsAttachToTheDeclarationDirectlyBelow()
    {
        const string text = """
            /// Adds two numbers.
            /// Returns their sum.
            function add(int a, int b) -> int => a + b
            // A plain comment documents nothing.
            let plain = 1
            /// Detached by a blank line.

            let detached = 2
            /// A point.
            class Point {
                /// The x coordinate.
                public int x = 0
            }
            """;
        // Only consecutive /// lines directly above a declaration attach to it; a plain //
        // comment, or a blank line between, gives no entry.
        var entries = DocumentationCommentProcessor.Process(text, null).Entries;
        Assert.Equal(["add", "Point", "x"], entries.Select(item => item.Name));
        // Comment lines are joined with \n, without their /// prefix.
        Assert.Equal("Adds two numbers.\nReturns their sum.", entries[0].Markdown);
        // The declaration span starts at the declaration keyword, not at the comment above it.
        Assert.Equal(text.IndexOf("function add", StringComparison.Ordinal), entries[0].DeclarationSpan.Start.Offset);
        Assert.Equal(text.IndexOf("class Point", StringComparison.Ordinal), entries[1].DeclarationSpan.Start.Offset);
        // A member inside a class gets its own entry, after its class.
        Assert.Equal("The x coordinate.", entries[2].Markdown);
    }

    [Fact]
    public void LexerProducesNumberKindsStringEscapesAndEndOfFile()
    {
        // "m.ss" is the source name that spans carry; the // comment produces no token.
        var tokens = new Lexer("12 1.5 2e-3 3000000000 \"a\\\"b\\n\" f32 Vector // note", "m.ss").Lex().Tokens;
        Assert.Equal([TokenKind.Number, TokenKind.Number, TokenKind.Number, TokenKind.Number, TokenKind.String, TokenKind.F32Keyword, TokenKind.Identifier, TokenKind.EndOfFile],
            tokens.Select(item => item.Kind));
        // 12 stays an int, 2e-3 becomes the double 0.002, 3000000000 is too large for int and
        // becomes a long, and the string's escapes are decoded.
        Assert.Equal(new object?[] { 12, 1.5, 0.002, 3000000000L, "a\"b\n" }, tokens.Take(5).Select(item => item.Value));
        Assert.Equal((1, 4, 3, "m.ss"), (tokens[1].Span.Start.Line, tokens[1].Span.Start.Column, tokens[1].Span.Start.Offset, tokens[1].Span.Start.SourceName));
    }

    /// <summary>
    /// Each row has one lexical error and the exact text its span must cover: the stray character,
    /// or for an unclosed string or block comment, everything from the opening to the end.
    /// </summary>
    [Theory]
    [InlineData("let x = 1 $ 2", "SS1001", "$")]
    [InlineData("let s = \"open", "SS1002", "\"open")]
    [InlineData("let x = 1 /* never closed", "SS1003", "/* never closed")]
    public void LexerReportsBadTextAndKeepsGoing(string text, string code, string spanText)
    {
        var lexed = new Lexer(text).Lex();
        var diagnostic = Assert.Single(lexed.Diagnostics);
        Assert.Equal(code, diagnostic.Code);
        Assert.Equal(DiagnosticSeverity.Error, diagnostic.Severity);
        Assert.Equal(spanText, text[diagnostic.Span.Start.Offset..diagnostic.Span.End.Offset]);
        Assert.Equal(TokenKind.EndOfFile, lexed.Tokens[^1].Kind);
        // The $ is also kept as an Invalid token, so the parser still sees it.
        if (code == "SS1001") Assert.Contains(lexed.Tokens, item => item.Kind == TokenKind.Invalid && item.Text == "$");
    }
}
