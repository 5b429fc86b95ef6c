/*
 * The SS binder through Compilation and ProjectCompilation: resolved types and bound nodes of each
 * construct group, the symbols the language server reads (methods, extension members), the
 * diagnostics with the message forms and spans the code actions parse (checked by applying each
 * quick fix and compiling the result), modules with import/export, and the identifier case policy.
 */
using System.Text.RegularExpressions;
using SS.Compiler;

namespace PrivaNex.Tests;

public class BindingTests
{
    /// <summary>
    /// Compiles the source and fails the test unless there are zero diagnostics, so a test can use
    /// the bound program without checking it again.
    /// </summary>
    private static SemanticResult Clean(string source)
    {
        var result = Support.Compile(source);
        // The failure message puts each diagnostic on its own line as "code message", so a failing
        // case shows every problem at once, not just a count.
        Assert.True(result.Diagnostics.Count == 0, string.Join("\n", result.Diagnostics.Select(item => $"{item.Code} {item.Message}")));
        return result;
    }

    /// <summary>
    /// Slices with the start offset inclusive and the end offset exclusive, which is the text the
    /// diagnostic's span covers.
    /// </summary>
    private static string SpanText(string source, SourceSpan span) => source[span.Start.Offset..span.End.Offset];

    [Theory]
    [InlineData("let x = 3000000000", "long", nameof(BoundLiteral))]
    [InlineData("let x = 1 + 2.5", "double", nameof(BoundBinary))]
    [InlineData("let x = [[1.0, 2.0], [3.0, 4.0]]", "Matrix<double>", nameof(BoundArray))]
    [InlineData("let x: Set<int> = [1, 2]", "Set<int>", nameof(BoundArray))]
    [InlineData("let x = (1, \"a\")", "(int, string)", nameof(BoundArray))]
    [InlineData("let x = [1, 2, 3][0..2]", "int[]", nameof(BoundSlice))]
    [InlineData("let x: int? = null", "Optional<int>", null)]
    [InlineData("let x: Result<int, string> = 1", "Result<int, string>", nameof(BoundConversion))]
    [InlineData("function pair() -> (int, double) {\n    return 1, 2.0\n}\nlet x = pair()", "(int, double)", nameof(BoundFunctionCall))]
    [InlineData("function sq(double v) => v * v\nlet x = sq(2.0)", "double", nameof(BoundFunctionCall))]
    [InlineData("function first<T: numeric>(T[] items) -> T => items[0]\nlet x = first([1.5])", "double", nameof(BoundFunctionCall))]
    [InlineData("function sq(int v) -> int => v * v\nlet f = sq\nlet x = f(3)", "int", nameof(BoundDelegateCall))]
    [InlineData("let v = 2\nlet x = v switch { 1 => \"one\", _ => \"many\" }", "string", nameof(BoundSwitchExpression))]
    [InlineData("var xs = [1, 2]\nlet x = xs.Length", "int", nameof(BoundCollectionCall))]
    [InlineData("let x = 3 km / 2 s", "real<m/s>", nameof(BoundBinary))]
    [InlineData("let x = 9.81 m/s^2", "real<m/s^2>", nameof(BoundQuantityLiteral))]
    [InlineData("let x = sqrt(4 m^2)", "real<m>", nameof(BoundMathCall))]
    [InlineData("class Box<T> {\n    public T value\n}\nlet x = new Box<int>()", "Box<int>", nameof(BoundObjectCreation))]
    [InlineData("class Box {\n    public int v = 1\n}\nlet b: Box? = new Box()\nlet x = b?.v", "Optional<int>", nameof(BoundConditionalAccess))]
    [InlineData("enum Color { Red }\nlet x = Color.Red", "Color", nameof(BoundEnumValue))]
    [InlineData("interface I {\n    int F()\n}\nclass C : I {\n    public int F() => 1\n}\nlet i: I = new C()\nlet x = i.F()", "int", nameof(BoundInterfaceCall))]
    public void ConstructBindsWithTheRightTypeAndNode(string source, string type, string? node)
    {
        // Several sources declare helpers such as v, f, b, i or xs before x, so the last variable
        // declaration is taken, and the next line checks that it really is x.
        var declaration = Clean(source).Program.Statements.OfType<BoundVariableDeclaration>().Last();
        Assert.Equal("x", declaration.Variable.Name);
        // Compares against the resolved type's text form, so for example an int? annotation must
        // print as Optional<int> and a tuple literal as (int, string).
        Assert.Equal(type, declaration.Variable.ResolvedType.ToString());
        // A null node means only the type is checked, as for the null literal case.
        if (node is not null) Assert.Equal(node, declaration.Initializer.GetType().Name);
    }

    [Fact]
    public void MethodsAndExtensionMembersBindAsFunctionsWithTheirKinds()
    {
        const string source = """
            class Base {
                public int v = 1
            }
            class Box : Base {
                public int w = 2
                public int Sum() => v + w
            }
            function scale(this Box b, int k) -> int => b.w * k
            function get Twice(this Box b) -> int => b.w * 2
            function set Twice(this Box b, int value) { b.w = value / 2 }
            function get this(this Box b, int i) -> int => b.w + i
            function set this(this Box b, int i, int value) { b.w = value }
            function Box.make() -> Box => new Box()
            function get Box.Zero() -> int => 0
            external function cbrt(double x) -> double
            function first<T: numeric>(T[] items) -> T => items[0]
            let (d, _) = (1, 2)
            """;
        var statements = Clean(source).Program.Statements;
        var box = statements.OfType<BoundUserTypeDeclaration>().Select(item => item.Type).Single(item => item.Name == "Box");
        // Fields are listed with the type's own fields first, then inherited ones: Box's w comes
        // before Base's v.
        Assert.Equal(["w", "v"], box.AllFields.Select(item => item.Name));
        int typeIndex = statements.ToList().FindIndex(item => item is BoundUserTypeDeclaration { Type.Name: "Box" });
        // The method Sum is bound as a separate function declaration placed right after its type's
        // declaration.
        var sum = Assert.IsType<BoundFunctionDeclaration>(statements[typeIndex + 1]).Function;
        // A method's name is qualified with its type and it gets an implicit first parameter named
        // this of that type.
        Assert.Equal(("Box.Sum", "this", box), (sum.Name, sum.Parameters[0].Name, sum.DeclaringType));
        Assert.Same(box, sum.Parameters[0].ResolvedType.UserType);

        // Sum and constructors are excluded, so in source order the first seven are scale, get
        // Twice, set Twice, get this, set this, Box.make and get Box.Zero.
        var functions = statements.OfType<BoundFunctionDeclaration>().Select(item => item.Function).Where(item => item != sum && !item.IsConstructor).ToList();
        Assert.Equal(
            [ExtensionMemberKind.ExtensionMethod, ExtensionMemberKind.ExtensionProperty, ExtensionMemberKind.ExtensionPropertySetter,
             ExtensionMemberKind.ExtensionIndexer, ExtensionMemberKind.ExtensionIndexerSetter, ExtensionMemberKind.StaticMethod, ExtensionMemberKind.StaticProperty],
            functions.Take(7).Select(item => item.ExtensionMemberKind));
        // Only the five members declared with a this parameter count as extensions; the two
        // Box-qualified ones are static.
        Assert.True(functions.Take(5).All(item => item.IsExtension));
        // The getter keeps the bare member name Twice as its extension member name.
        Assert.Equal("Twice", functions[1].ExtensionMemberName);
        Assert.True(functions.Single(item => item.Name == "cbrt").IsExternal);
        Assert.Equal("numeric", functions.Single(item => item.Name == "first").TypeParameters["T"]);
        // Exactly one declaration from the destructuring binds d.
        Assert.Single(Assert.Single(statements.OfType<BoundDestructuringDeclaration>()).Declarations, item => item.Variable.Name == "d");
    }

    /// <summary>
    /// Shared prefix for the access cases: Hits has a private setter, secret is private, fixed is
    /// readonly, and open is a public writable field, so replacing the offending member name with
    /// open gives a valid program.
    /// </summary>
    private const string Access = "class C {\n    public int Hits { get; private set; } = 0\n    private int secret = 1\n    public readonly int fixed = 2\n    public int open = 0\n}\nlet c = new C()\n";

    /// <summary>
    /// Each wrong program gives one diagnostic; replacing its span by the fix gives a program with
    /// none.
    /// </summary>
    [Theory]
    [InlineData("let count = 1\nprint(cout)", "SS3002", "cout", "Undefined name 'cout'. Did you mean 'count'?", null)]
    [InlineData("function compute() -> int => 1\nprint(compte())", "SS3009", "compte", "Did you mean 'compute'?", null)]
    [InlineData("let s = \"abc\"\nprint(s.lenght)", "SS3009", "lenght", "Did you mean 'Length'?", null)]
    [InlineData("print(Math.sqr(4.0))", "SS3009", "sqr", "Did you mean 'sqrt'?", null)]
    [InlineData("let count = 1\nprint(zzzzzz)", "SS3002", "zzzzzz", "Undefined name 'zzzzzz'.", "count")]
    [InlineData("int x = \"a\"", "SS3001", "\"a\"", "'string'", "1")]
    [InlineData("if 1 { print(1) }", "SS3001", "1", "'bool'", "true")]
    [InlineData("function f(int a) -> int => a\nprint(f(1, 2))", "SS3003", "f(1, 2)", "expects 1", "f(1)")]
    [InlineData("let x = 1\nx = 2", "SS3004", "x", "'x'", "let y")]
    [InlineData("Foo x = 1", "SS3005", "Foo", "'Foo'", "int")]
    [InlineData("let d = 1 m + 2 s", "SS3006", "+", "Dimension", "/")]
    [InlineData("print(1 m < 2 s)", "SS3006", "<", "Dimension", "*")]
    [InlineData("var v = 1 m\nv = 2 s", "SS3006", "2 s", "Dimension", "2 km")]
    [InlineData("print(inUnit(3 km, s))", "SS3006", "s", "Dimension", "mm")]
    [InlineData("let x = 1\nlet x = 2", "SS3007", "x", "'x'", "y")]
    [InlineData(Access + "c.Hits = 3", "SS3017", "Hits", "private", "open")]
    [InlineData(Access + "print(c.secret)", "SS3017", "secret", "private", "open")]
    [InlineData(Access + "c.fixed = 4", "SS3004", "fixed", "readonly", "open")]
    [InlineData("function f() {\n    break\n}", "SS3012", "break", "loop", "return")]
    [InlineData("function first<T: numeric>(T[] items) -> T => items[0]\nprint(first([\"a\"]))", "SS3013", "first([\"a\"])", "numeric", "first([1])")]
    public void DiagnosticFiresWithItsMessageAndSpanAndNotOnTheFixedProgram(string source, string code, string spanText, string message, string? fix)
    {
        // Each wrong program must yield exactly one diagnostic, and it must be an error.
        var diagnostic = Assert.Single(Support.Compile(source).Diagnostics);
        Assert.Equal((code, DiagnosticSeverity.Error), (diagnostic.Code, diagnostic.Severity));
        Assert.Equal(spanText, SpanText(source, diagnostic.Span));
        Assert.Contains(message, diagnostic.Message);
        // With no explicit fix, the message must offer a suggestion. If the regex finds none, the
        // group is empty, so the span is simply deleted and the final Clean call decides the
        // result.
        if (fix is null)
        {
            // As the language server's quick fix does: the suggestion's last dotted segment replaces the span.
            fix = Regex.Match(diagnostic.Message, "Did you mean '([^']+)'").Groups[1].Value.Split('.')[^1];
        }
        else Assert.DoesNotContain("Did you mean", diagnostic.Message);
        // For example, "let count = 1\nprint(cout)" has span "cout", which is replaced by the
        // suggested count, giving a program that must compile with no diagnostics.
        Clean(source[..diagnostic.Span.Start.Offset] + fix + source[diagnostic.Span.End.Offset..]);
    }

    [Fact]
    public void ProjectBindsImportedDocumentsFirstAndNamesEveryDocument()
    {
        SourceDocument[] documents =
        [
            new("app.ss", "import Shapes as S\nimport util\nprint(S.area(2.0), util.twice(S.unitSide))"),
            new("lib/shapes.ss", "module Shapes\nexport let unitSide = 1.0\nexport function area(double s) -> double => s * s\nfunction hidden() => 1"),
            new("lib/util.ss", "export function twice(double x) -> double => x * 2.0"),
        ];
        // Compiles three documents with app.ss as the focus document; imports are resolved by
        // module name (Shapes) and by file name (util).
        var result = new ProjectCompilation(documents, "app.ss").Analyze();
        Assert.Empty(result.Diagnostics);
        // Distinct keeps the order of first appearance, so this gives the order in which whole
        // documents were bound: imported ones first, then app.ss.
        var sources = result.Program.Statements.Select(item => item.SourceName).Distinct();
        Assert.Equal(["lib/shapes.ss", "lib/util.ss", "app.ss"], sources);
        Assert.Equal("lib/shapes.ss", result.Program.Statements.OfType<BoundFunctionDeclaration>().First(item => item.Function.Name.EndsWith("area")).SourceName);

        // Second scenario: app.ss calls a function that is not exported, and util.ss is broken but
        // no longer imported.
        documents[0] = new("app.ss", "import Shapes\nprint(Shapes.hidden())");
        documents[2] = new("lib/util.ss", "export let broken: int = \"x\"");
        // Only the call to hidden is reported, and it is charged to app.ss; the type error in
        // util.ss does not appear because nothing imports that file.
        var hidden = Assert.Single(new ProjectCompilation(documents.ToList(), "app.ss").Analyze().Diagnostics);
        Assert.Equal(("SS3009", "app.ss"), (hidden.Code, hidden.SourceName));
        // Once util is imported, its type error is reported under the library's own source name,
        // not the focus document's.
        documents[0] = new("app.ss", "import util\nprint(1)");
        Assert.Equal("lib/util.ss", Assert.Single(new ProjectCompilation(documents, "app.ss").Analyze().Diagnostics).SourceName);
        // Importing a module that no document provides gives a single SS3015 diagnostic.
        documents[0] = new("app.ss", "import Missing\nprint(1)");
        Assert.Equal("SS3015", Assert.Single(new ProjectCompilation(documents, "app.ss").Analyze().Diagnostics).Code);
    }

    [Theory]
    [InlineData(IdentifierCasePolicy.CaseInsensitive, true)]
    [InlineData(IdentifierCasePolicy.Sensitive, false)]
    public void CasePolicyDecidesWhetherNamesDifferingInCaseBind(IdentifierCasePolicy policy, bool binds)
    {
        // Both names are used in a different letter case than declared: twice for Twice and TOTAL
        // for Total.
        const string source = "let Total = 2\nfunction Twice(int x) -> int => x * 2\nprint(twice(TOTAL))";
        var result = new Compilation(source, new CompilationOptions(policy)).Analyze();
        // Success depends only on the policy: case-insensitive binding must succeed, and
        // case-sensitive binding must fail.
        Assert.Equal(binds, result.IsSuccessful);
        if (!binds)
        {
            // Either an undefined-name code or a did-you-mean code is accepted, since either name
            // may be the one reported.
            Assert.Contains(result.Diagnostics, item => item.Code is "SS3002" or "SS3009");
            return;
        }
        var call = Assert.IsType<BoundFunctionCall>(Assert.IsType<BoundPrintCall>(result.Program.Statements.OfType<BoundExpressionStatement>().Single().Expression).Arguments[0]);
        // The call must bind to the very function object that was declared, not to a copy or a
        // look-alike.
        Assert.Same(result.Program.Statements.OfType<BoundFunctionDeclaration>().Single().Function, call.Function);
        // The bound variable keeps its declared spelling Total, not the TOTAL used at the call
        // site.
        Assert.Equal("Total", Assert.IsType<BoundVariable>(call.Arguments[0]).Variable.Name);
    }
}
