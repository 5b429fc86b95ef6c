/*
 * The SS interpreter: each construct group of the core, user types, extension members, units and
 * the built-ins run with real values; runtime faults end the run with their code and span; the
 * observer's snapshots; host exceptions propagate; files, CSV, and GPU regions that may not fall back.
 */
using SS.Compiler;
using SS.Execution;

namespace PrivaNex.Tests;

public class InterpreterTests
{
    /// <summary>
    /// First case: x = 7 % 4 + 2 ^ 3 = 3 + 8 = 11, 7 / 2 is integer 3, and 2 ^ 3 ^ 2 = 2 ^ 9 = 512,
    /// so ^ groups to the right. In the loop case, the odd i from 1 to 7 sum to 16 before i = 9
    /// breaks, and the C-style loop adds 300, giving 316. In the try case, the inner finally runs
    /// before the outer catch.
    /// </summary>
    [Theory]
    [InlineData("""
        var x = 7
        x = x % 4 + 2 ^ 3
        print(x, 7 / 2, 7.0 / 2, -x, not true, !false, 1 < 2 && 2 <= 2 || false, "a" + 1, 2 ^ 3 ^ 2)
        """, "11 3 3.5 -11 false true true a1 512\n")]
    [InlineData("""
        var total = 0
        for i in 0..10 {
            if i % 2 == 0 { continue }
            if i > 7 { break }
            total = total + i
        }
        var n = 0
        while true {
            n++
            if n == 3 { break }
        }
        for (var j = 0; j < 3; j++) { total = total + 100 }
        for c in "ab" { print(c) }
        if total > 1000 { print("big") } else if total > 100 { print(total, n) } else { print("small") }
        """, "a\nb\n316 3\n")]
    [InlineData("""
        class Shape { }
        class Circle : Shape { public double r = 2.0 }
        function area(Shape s) -> double => s switch { Circle c => c.r * c.r, _ => 1.0 }
        function name(int v) -> string {
            switch v {
            case 1:
                return "one"
            case 2:
                return "two"
            default:
                return "many"
            }
        }
        print(area(new Circle()), area(new Shape()), name(1), name(2), name(5), 2 switch { 1 => "a", 2 => "b", _ => "c" })
        """, "4 1 one two many b\n")]
    [InlineData("""
        function divmod(int a, int b) -> (int, int) { return a / b, a % b }
        let (q, _) = divmod(17, 5)
        let (_, r) = divmod(17, 5)
        function fib(int n) -> int {
            if n < 2 { return n }
            return fib(n - 1) + fib(n - 2)
        }
        function first<T>(T[] items) -> T => items[0]
        function half(double v) => v / 2
        let f = fib
        print(q, r, fib(15), first(["x", "y"]), half(3.0), f(10), f)
        """, "3 2 610 x 1.5 55 function fib\n")]
    [InlineData("""
        var xs = [1, 2, 3]
        xs[0] = 10
        let m = [[1, 2], [3, 4]]
        var l: List<string> = ["a"]
        l.push("b")
        let s: Set<int> = [3, 1, 3]
        let t = (1, "a", 2.5)
        print(xs, xs[1..3], m, m[1], m[1][0], l, len(l), s, t, t[1], 0..=3, "hey"[1])
        """, "[10, 2, 3] [2, 3] [[1, 2], [3, 4]] [3, 4] 3 [a, b] 2 {3, 1} (1, a, 2.5) a 0..=3 e\n")]
    [InlineData("""
        var maybe: int? = null
        print(maybe)
        maybe = 4
        let r: Result<int, string> = 5
        class Box { public int v = 7 }
        let b: Box? = new Box()
        let none: Box? = null
        var i = 1
        let old = i++
        print(maybe, b?.v, none?.v, r, typeof(2.5).Name, int("12") + 1, double(3) / 2, old, i)
        """, "null\n4 7 null 5 double 13 1.5 1 2\n")]
    [InlineData("""
        function risky(int n) -> int {
            if n > 1 { throw "TooBig", "n was " + n }
            return n
        }
        try {
            print(risky(1))
            print(risky(5))
            print("unreached")
        } catch (code, message) {
            print(code, message)
        } finally {
            print("finally")
        }
        try {
            try { throw "Inner", "x" } finally { print("inner finally") }
        } catch (code, message) { print("outer", code) }
        """, "1\nTooBig n was 5\nfinally\ninner finally\nouter Inner\n")]
    public void CoreConstructGroupRuns(string source, string expected) => Assert.Equal(expected, Support.Output(source));

    /// <summary>
    /// Each case pairs a fault with its code and the exact source text its span must cover. A
    /// one-argument throw gets SS4000, while a throw with a code keeps that code. nonlinearSolve
    /// fails with SS4009 because x * x + 1 has no real root within 5 iterations. A length mismatch
    /// in vectorSum shares SS4002 with an out-of-range index.
    /// </summary>
    [Theory]
    [InlineData("function div(int a, int b) -> int {\n    return a / b\n}\nprint(div(1, 0))", "SS4001", "a / b")]
    [InlineData("let xs = [1, 2]\nprint(xs[5])", "SS4002", "xs[5]")]
    [InlineData("print(vectorSum([1.0], [1.0, 2.0]))", "SS4002", "vectorSum([1.0], [1.0, 2.0])")]
    [InlineData("class Box { public int v = 1 }\nlet b: Box = null\nprint(b.v)", "SS4003", "b.v")]
    [InlineData("function r(int n) -> int => r(n + 1)\nprint(r(0))", "SS4004", "r(n + 1)")]
    [InlineData("external function nosuchfn(double x) -> double\nprint(nosuchfn(1.0))", "SS4005", "nosuchfn(1.0)")]
    [InlineData("print(readText(\"no-such-dir/none.txt\"))", "SS4006", "readText(\"no-such-dir/none.txt\")")]
    [InlineData("let xs: List<int> = []\nprint(max(xs))", "SS4008", "max(xs)")]
    [InlineData("function g(double x) -> double => x * x + 1.0\nprint(nonlinearSolve(g(1.0), 1e-12, 1e-12, 5))", "SS4009", "nonlinearSolve(g(1.0), 1e-12, 1e-12, 5)")]
    [InlineData("print(int(\"abc\"))", "SS4010", "int(\"abc\")")]
    [InlineData("function f() {\n    throw \"E42\", \"bad\"\n}\nf()", "E42", "throw \"E42\", \"bad\"")]
    [InlineData("throw \"oops\"", "SS4000", "throw \"oops\"")]
    public void RuntimeFaultEndsTheRunWithCodeAndSpan(string source, string code, string spanText)
    {
        // The appended print proves execution stops at the fault. The span offsets fall inside the
        // original source because the fault always precedes the appended line.
        var (result, output) = Support.Run(source + "\nprint(\"after\")");
        Assert.False(result.IsSuccessful);
        Assert.DoesNotContain("after", output);
        var diagnostic = Assert.Single(result.Diagnostics);
        Assert.Equal(code, diagnostic.Code);
        Assert.NotEmpty(diagnostic.Message);
        Assert.Equal(spanText, source[diagnostic.Span.Start.Offset..diagnostic.Span.End.Offset]);
    }

    /// <summary>
    /// Copies each snapshot while BeforeStatement runs, as the engine's observer converts it then.
    /// </summary>
    private sealed class Recorder : IExecutionObserver
    {
        /// <summary>
        /// Snapshots are kept in the order BeforeStatement is called, so [^1] is the statement
        /// executed last.
        /// </summary>
        public List<ExecutionSnapshot> Snapshots { get; } = [];

        public void BeforeStatement(ExecutionSnapshot snapshot) => Snapshots.Add(new(snapshot.SourceName, snapshot.Span, snapshot.FunctionName,
            snapshot.Frames.Select(frame => new ExecutionFrameSnapshot(frame.Variables.ToDictionary(item => item.Key, item => Copy(item.Value)))).ToList()));

        /// <summary>
        /// Recurses through Children so nested values are copied at every depth. A null Children
        /// stays null through ?., which the scalar check on n relies on.
        /// </summary>
        private static ExecutionValueSnapshot Copy(ExecutionValueSnapshot value) =>
            new(value.Type, value.DisplayValue, value.Children?.ToDictionary(item => item.Key, item => Copy(item.Value)));
    }

    [Fact]
    public void ObserverSeesTheGlobalAndInnermostFrameValues()
    {
        // The last snapshot is taken before "return n" inside inner, where only the global frame
        // (index 0) and inner's frame are present.
        const string source = """
            class Pt { public int x = 1; public int y = 2 }
            let top = 1
            function inner(int n) -> int {
                let pair = (n, "a")
                let xs = [0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11]
                let p = new Pt()
                let d = 3 km
                return n
            }
            print(inner(5))
            """;
        var recorder = new Recorder();
        Assert.Equal("5\n", Support.Run(source, recorder).Output);
        var last = recorder.Snapshots[^1];
        Assert.Equal(("inner", "return n"), (last.FunctionName, source[last.Span.Start.Offset..last.Span.End.Offset]));
        Assert.Equal(2, last.Frames.Count);
        Assert.Equal("1", last.Frames[0].Variables["top"].DisplayValue);
        var variables = last.Frames[^1].Variables;
        // Children are compared after an ordinal key sort, so the pair's keys must be exactly
        // Item1 and Item2.
        Assert.Equal(["5", "a"], variables["pair"].Children!.OrderBy(item => item.Key, StringComparer.Ordinal).Select(item => item.Value.DisplayValue));
        Assert.Equal(["Item1", "Item2"], variables["pair"].Children!.Keys.Order(StringComparer.Ordinal));
        Assert.Equal("int[]", variables["xs"].Type);
        // This holds only if the twelve element keys sort ordinally in numeric order; plain keys
        // would put "10" before "2" and fail.
        Assert.Equal(Enumerable.Range(0, 12).Select(item => item.ToString()),
            variables["xs"].Children!.OrderBy(item => item.Key, StringComparer.Ordinal).Select(item => item.Value.DisplayValue));
        Assert.Equal(("1", "2"), (variables["p"].Children!["x"].DisplayValue, variables["p"].Children!["y"].DisplayValue));
        // The 3 km value displays as 3000, its magnitude in metres, without a unit.
        Assert.Equal("3000", variables["d"].DisplayValue);
        Assert.Null(variables["n"].Children);
    }

    /// <summary>
    /// These host-side types throw an exception the SS program cannot produce itself.
    /// </summary>
    private sealed class HostLimitException : Exception;

    private sealed class ThrowingWriter : TextWriter
    {
        public override System.Text.Encoding Encoding => System.Text.Encoding.UTF8;
        /// <summary>
        /// Only Write(char) is overridden, and TextWriter's other Write overloads funnel into it by
        /// default, so any output throws.
        /// </summary>
        public override void Write(char value) => throw new HostLimitException();
    }

    private sealed class ThrowingReader : TextReader
    {
        public override string ReadLine() => throw new HostLimitException();
        public override int Read() => throw new HostLimitException();
    }

    [Fact]
    public void HostWriterAndReaderExceptionsPropagateEvenThroughTry()
    {
        // One compiled program is executed twice. In the first run readLine throws; in the second,
        // readLine returns "x" and the print then throws. Assert.Throws shows the SS catch block
        // does not intercept either exception.
        var program = Support.Compile("var caught = false\ntry {\n    print(readLine())\n} catch (code, message) {\n    caught = true\n}").Program;
        Assert.Throws<HostLimitException>(() => new Interpreter(program, new StringWriter(), new ThrowingReader(), null).Execute());
        Assert.Throws<HostLimitException>(() => new Interpreter(program, new ThrowingWriter(), new StringReader("x\n"), null).Execute());
    }

    [Fact]
    public void UserTypesRunWithDispatchCopiesAndEquality()
    {
        // The Square constructor sets tag to "sq" and Name is overridden, so s.Describe() gives
        // sq:square. Area runs twice on sq (once alone, once in print), giving 9 and Hits 2. Two
        // Squares are constructed, so created is 2.
        const string source = """
            interface IShape { double Area() }
            class Shape {
                public static int created = 0
                public string tag = "shape"
                public string Name() => "shape"
                public string Describe() => tag + ":" + Name()
            }
            class Square : Shape, IShape {
                public double side = 1.0
                public int Hits { get; private set; } = 0
                public Square(double side) {
                    this.side = side
                    tag = "sq"
                    Shape.created = Shape.created + 1
                }
                public override string Name() => "square"
                public double Area() {
                    Hits = Hits + 1
                    return side * side
                }
                public static int Twice(int x) => x * 2
            }
            class Grid {
                private int[] cells = [0, 0, 0]
                public int this[int i] { get => cells[i]; set => cells[i] = value }
            }
            struct P { public int x = 0 }
            record R { public int a = 1 }
            enum Color { Red, Green }
            function bump(P p) -> P {
                p.x = p.x + 1
                return p
            }
            let s: Shape = new Square(2.0)
            let sq = new Square(3.0)
            let f: IShape = sq
            f.Area()
            let g = new Grid()
            g[1] = 5
            var p1 = new P()
            var p2 = p1
            p2.x = 9
            var r2 = new R()
            r2.a = 5
            print(s.Describe(), new Shape().Describe(), f.Area(), sq.Hits, Shape.created, Square.Twice(4), g[1], g[0])
            print(p1.x, p2.x, bump(p1).x, p1.x, new R() == new R(), new R() == r2, new Shape() == new Shape(), s == s)
            print(r2, Color.Green, Color.Green == Color.Red, s)
            """;
        // Copying struct P gives independent values: p1 stays 0, p2 is 9, and bump returns 1
        // without changing p1. Records compare by value and class instances by reference, so only
        // s == s is true among the classes. Records print their fields, and classes print their
        // type name.
        Assert.Equal("sq:square shape:shape 9 2 2 8 5 0\n0 9 1 0 true false false true\nR { a = 5 } Color.Green false Square\n", Support.Output(source));
    }

    [Fact]
    public void ExtensionMembersOfEveryKindRun()
    {
        // scaled gives 2 * 10 = 20, Sum gives 2 + 3 = 5, and the getter p[1] gives 2 * 10 + 1 =
        // 21. Point_length is callable as p.length(). Setting Sum to 10 makes x = 10 - 3 = 7, and
        // p[1] = 8 makes y = 8 + 1 = 9.
        const string source = """
            class Point { public int x = 2; public int y = 3 }
            function scaled(this Point p, int k) -> int => p.x * k
            function get Sum(this Point p) -> int => p.x + p.y
            function set Sum(this Point p, int value) { p.x = value - p.y }
            function get this(this Point p, int i) -> int => p.x * 10 + i
            function set this(this Point p, int i, int value) { p.y = value + i }
            function Point.origin() -> Point => new Point()
            function get Point.Zero() -> int => 0
            function Point_length(Point p) -> int => p.x + p.y
            let p = new Point()
            print(p.scaled(10), p.Sum, p[1], Point.origin().x, Point.Zero, p.length())
            p.Sum = 10
            p[1] = 8
            print(p.x, p.y)
            """;
        Assert.Equal("20 5 21 2 0 5\n7 9\n", Support.Output(source));
    }

    /// <summary>
    /// 3 km / 2 s prints 1500 m/s in base units. 1 mi + 1 km = 2609.344 m, expressed in the left
    /// operand's mile as 1.6213…. 10 m / 2 m drops to plain 5. abs and sqrt keep or take the root
    /// of units. In the list case, pop returns 4 and remove returns true, then false for a missing
    /// 7. Jacobian of (xy, x + 2y) at (2, 3) is [[3, 2], [1, 2]]. The solver finds √2 and (2, 1).
    /// </summary>
    [Theory]
    [InlineData("unit mi = 1609.344 m\nlet d = 3 km\nprint(d, d / 2 s, 9.81 m/s^2, 1 mi + 1 km, 2 m * 3 m, 10 m / 2 m, 1 km > 999 m)",
        "3 km 1500 m/s 9.81 m/s^2 1.621371192237334 mi 6 m^2 5 true\n")]
    [InlineData("print(sqrt(16.0), abs(-3), abs(-2 m), sqrt(9 m^2), floor(2.7), ceil(2.1), exp(0.0), log(E), log10(1000.0), sin(0.0), cos(0.0), Math.PI)",
        "4 3 2 m 3 m 2 3 1 1 3 0 1 3.141592653589793\n")]
    [InlineData("print(magnitude(3 km), inUnit(3 km, m), inUnit(90 min, h))", "3000 3000 1.5\n")]
    [InlineData("""
        var xs = [3, 1, 2]
        xs.push(4)
        push(xs, 0)
        sort(xs)
        print(xs, len(xs), xs.Count, sum(xs), min(xs), max(xs), contains(xs, 2), xs.contains(9))
        print(xs.pop(), remove(xs, 1), remove(xs, 7), xs)
        reverse(xs)
        let words: List<string> = ["b", "a"]
        words.sort()
        print(xs, sum([0.5, 1.5]), contains("hello", "ell"), words)
        """, "[0, 1, 2, 3, 4] 5 5 10 0 4 true false\n4 true false [0, 2, 3]\n[3, 2, 0] 2 true [a, b]\n")]
    [InlineData("""
        function f(double x, double y) -> (double, double) { return x * y, x + 2.0 * y }
        let j = jacobian(f(2.0, 3.0))
        print(round(j[0][0] * 1000.0), round(j[0][1] * 1000.0), round(j[1][0] * 1000.0), round(j[1][1] * 1000.0))
        """, "3000 2000 1000 2000\n")]
    [InlineData("""
        function g(double x) -> double => x * x - 2.0
        function h(double[] v) -> double[] => [v[0] * v[0] - 4.0, v[1] - 1.0]
        let root = nonlinearSolve(h([1.0, 0.0]), 1e-12, 1e-12, 50)
        print(round(nonlinearSolve(g(1.0), 1e-12, 1e-12, 50) * 1000000.0), round(root[0] * 1000.0), round(root[1] * 1000.0))
        """, "1414214 2000 1000\n")]
    [InlineData("""
        print(vectorSum([1.0, 2.0], [3, 4]), vectorDot([1.0, 2.0], [3.0, 4.0]))
        let m: Matrix<double> = [[1.0, 2.0], [3.0, 4.0]]
        print(denseMatrixVector(m, [1.0, 1.0]), denseMatrixMultiply(m, m), gpuAvailable(), gpuDeviceCount())
        """, "[4, 6] 11\n[3, 7] [[7, 10], [15, 22]] false 0\n")]
    [InlineData("print(readLine())\nprint(Console.readLine())\nprint(readLine() == \"\")", "first\nsecond\ntrue\n")]
    public void BuiltInGroupRuns(string source, string expected)
    {
        // Every case gets the same two input lines, and only the readLine case uses them. Its
        // third read, past the end, compares equal to the empty string.
        var (result, output) = Support.Run(source, input: "first\nsecond\n");
        Assert.True(result.IsSuccessful);
        Assert.Equal(expected, output);
    }

    [Fact]
    public void FilesResourceScopesAndCsvRoundTrip()
    {
        // A fresh, uniquely named directory keeps runs apart, and the finally block removes it
        // with all its files.
        var directory = Path.Combine(Path.GetTempPath(), "ss-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        try
        {
            // The input CSV has a quoted comma and doubled quotes, which readCsv must unescape.
            File.WriteAllText(Path.Combine(directory, "in.csv"), "name,note\n\"Doe, J\",\"said \"\"hi\"\"\"\n");
            // The $$ raw string interpolates only {{ }}, so single braces stay SS blocks.
            // Backslashes become forward slashes so the path is written out as plain text in the
            // SS string literal.
            var source = $$"""
                let dir = "{{directory.Replace('\\', '/')}}/"
                using let f = openFile(dir + "out.txt") {
                    writeLine(f, 42)
                    writeLine(f, 1.5 m)
                }
                print(readText(dir + "out.txt"))
                writeText(dir + "plain.txt", "plain")
                writeCsv(dir + "out.csv", [["a", "b,c"], ["1", "say \"hi\""]])
                writeCsv(dir + "numbers.csv", [[1, 2], [3, 4]])
                let rows = readCsv(dir + "out.csv")
                let given = readCsv(dir + "in.csv")
                print(readText(dir + "plain.txt"), len(rows), rows[0][1], rows[1][1], given[1][0], given[1][1])
                """;
            // out.txt holds "42\n1.5 m\n", and print adds another newline, hence the blank line.
            // The header row counts as a row, so len(rows) is 2.
            Assert.Equal("42\n1.5 m\n\nplain 2 b,c say \"hi\" Doe, J said \"hi\"\n", Support.Output(source));
            // Fields containing a comma or a quote are quoted, with quotes doubled. Line endings
            // are normalised first.
            Assert.Equal("a,\"b,c\"\n1,\"say \"\"hi\"\"\"\n", File.ReadAllText(Path.Combine(directory, "out.csv")).Replace("\r\n", "\n"));
            // Plain numbers are written without quotes.
            Assert.Equal("1,2\n3,4\n", File.ReadAllText(Path.Combine(directory, "numbers.csv")).Replace("\r\n", "\n"));
        }
        finally
        {
            Directory.Delete(directory, true);
        }
    }

    [Fact]
    public void GpuRegionWithoutAnAcceleratorFailsWhenFallbackIsAnError()
    {
        const string source = "var total = 0\ngpu {\n    for i in 1..=4 { total = total + i }\n}\nprint(total)";
        // The options turn on case-sensitive identifiers and set the GPU fallback to "error", so a
        // region that cannot use an accelerator fails with SS4007 instead of running on the CPU.
        var strict = new Compilation(source, new CompilationOptions(IdentifierCasePolicy.Sensitive, GpuExecutionOptions.Default with { Fallback = "error" })).Analyze();
        var failed = new Interpreter(strict.Program, new StringWriter(), TextReader.Null, null).Execute();
        Assert.Equal("SS4007", Assert.Single(failed.Diagnostics).Code);
    }
}
