/*
 * The engine's three jobs through their public entry points: browser run (EngineRunner.ExecuteJson),
 * analysis (EngineRunner.AnalyzeJson) and native run (NativeEngineRunner.ExecuteJson), and the
 * rules they rest on: request validation, project paths, the output limit and the browser's
 * capability policy.
 */
using System.Text.Json.Nodes;
using PrivaNex.Engine;

namespace PrivaNex.Tests;

public class EngineTests
{
    /// <summary>
    /// Each of these three helpers serialises the request to text, passes it to one entry point and
    /// parses the reply, so tests go through the same string contract a host would.
    /// </summary>
    private static JsonNode Browser(JsonObject request) => Support.Parse(EngineRunner.ExecuteJson(request.ToJsonString()));
    private static JsonNode Analyze(JsonObject request) => Support.Parse(EngineRunner.AnalyzeJson(request.ToJsonString()));
    private static JsonNode Native(JsonObject request) => Support.Parse(NativeEngineRunner.ExecuteJson(request.ToJsonString()));
    /// <summary>
    /// Only the first diagnostic's code is read; the capability test further down checks the last
    /// diagnostic instead.
    /// </summary>
    private static string? Code(JsonNode result) => (string?)result["diagnostics"]![0]!["code"];

    /// <summary>
    /// Rewrites the request in place into a two-document project whose entry path and source name
    /// are both app.ss, with source repeating the entry document's text. Because the request is
    /// mutated, every call needs a freshly built request.
    /// </summary>
    private static JsonObject Project(JsonObject request, string entryText, string libraryText)
    {
        request["entryPath"] = "app.ss";
        request["sourceName"] = "app.ss";
        request["source"] = entryText;
        // The library is listed before the entry, and the entry appears among the documents as
        // well as in source.
        request["documents"] = new JsonArray(
            new JsonObject { ["path"] = "lib/shapes.ss", ["text"] = libraryText },
            new JsonObject { ["path"] = "app.ss", ["text"] = entryText });
        return request;
    }

    [Fact]
    public void BrowserRunCompletesWithOutputAndInspection()
    {
        // Indexing is zero-based, so xs[1] prints 4. The tuple's second element is inspected
        // through a child named Item2, and the list literal is typed int[].
        var result = Browser(Support.Request("let pair = (1, \"a\")\nlet xs = [3, 4]\nprint(xs[1])", "interpreted"));
        Assert.Equal("completed", (string?)result["status"]);
        Assert.Equal("4\n", (string?)result["stdout"]);
        var variables = result["inspection"]!["variables"]!;
        Assert.Equal("a", (string?)variables["pair"]!["children"]!["Item2"]!["displayValue"]);
        Assert.Equal("int[]", (string?)variables["xs"]!["type"]);
    }

    [Fact]
    public void AnalysisReportsStatusDiagnosticsMathDocumentAndTokens()
    {
        // The mode argument is passed as null, and a unit literal such as 3 km must still analyse
        // as valid, producing math expressions and number tokens.
        var valid = Analyze(Support.Request("let d = 3 km\nprint(d)", null!, budget: false));
        Assert.Equal("valid", (string?)valid["status"]);
        Assert.NotEmpty(valid["mathDocument"]!["expressions"]!.AsArray());
        Assert.Contains(valid["languageTokens"]!.AsArray(), token => (string?)token!["kind"] == "number");

        // The undeclared y turns the status to invalid with code SS3002, unlike the incompatible
        // status used for capability refusals.
        var invalid = Analyze(Support.Request("print(y)", "interpreted", budget: false));
        Assert.Equal("invalid", (string?)invalid["status"]);
        Assert.Equal("SS3002", Code(invalid));
    }

    [Fact]
    public void GpuRegionIsIncompatibleForTheBrowserButValidForNativeAnalysis()
    {
        const string source = "gpu {\n    print(1)\n}";
        // The same gpu block gets SSLB1002 under interpreted mode and is also incompatible when
        // the mode key is absent, but analyses as valid once the mode is native.
        Assert.Equal("SSLB1002", Code(Analyze(Support.Request(source, "interpreted", budget: false))));
        var noMode = Support.Request(source, "interpreted", budget: false);
        noMode.Remove("mode");
        Assert.Equal("incompatible", (string?)Analyze(noMode)["status"]);
        Assert.Equal("valid", (string?)Analyze(Support.Request(source, "native", budget: false))["status"]);
    }

    [Fact]
    public void NativeRunCompletesWithModeAndGpuMetadata()
    {
        // The assignment made inside the gpu block is visible afterwards, so total prints 3. The
        // actualMode native-cpu together with a non-blank fallbackReason shows the region ran on
        // the CPU path.
        var result = Native(Support.Request("var total = 0\ngpu {\n    total = 1 + 2\n}\nprint(total)"));
        Assert.Equal("completed", (string?)result["status"]);
        Assert.Equal("3\n", (string?)result["stdout"]);
        Assert.Equal("native-cpu", (string?)result["actualMode"]);
        Assert.False(string.IsNullOrWhiteSpace((string?)result["fallbackReason"]));
        Assert.NotNull(result["backend"]);
        Assert.NotNull(result["mathDocument"]);
    }

    [Fact]
    public void IntRangeElementsAreIntsThatWrapLikeOtherInts()
    {
        // s starts at 2147483647, and the inclusive range 1..=1 adds 1 once, wrapping s to
        // -2147483648. The exclusive range 0..1 runs only i = 0, which the int pattern matches,
        // giving "int 0 -2147483648".
        const string source = "var s = 2147483647\nfor i in 1..=1 {\n    s = s + i\n}\nfor i in 0..1 {\n    print(i switch { int n => \"int \" + n, _ => \"other\" }, s)\n}";
        var result = Native(Support.Request(source));
        Assert.Equal("int 0 -2147483648\n", (string?)result["stdout"]);
        Assert.Equal("int", (string?)result["inspection"]!["variables"]!["i"]!["type"]);
    }

    [Fact]
    public void RuntimeErrorNamesTheDocumentItHappenedIn()
    {
        // The division by zero happens inside the library function, so the SS4001 diagnostic must
        // name lib/shapes.ss rather than the entry document app.ss.
        var request = Project(Support.Request(""), "import Shapes\nprint(Shapes.ratio(1, 0))",
            "module Shapes\nexport function ratio(int a, int b) -> int {\n    return a / b\n}");
        var result = Native(request);
        Assert.Equal("runtime-error", (string?)result["status"]);
        var diagnostic = result["diagnostics"]![0]!;
        Assert.Equal("SS4001", (string?)diagnostic["code"]);
        Assert.Equal("lib/shapes.ss", (string?)diagnostic["sourceName"]);
    }

    [Fact]
    public void ProjectRequestsWorkForAllThreeJobs()
    {
        // Squaring 3.0 prints 9, not 9.0, in both the native and browser runs. Each job gets its
        // own Project call because Project mutates the request.
        const string library = "module Shapes\nexport function square(double x) -> double => x * x";
        const string entry = "import Shapes\nprint(Shapes.square(3.0))";
        Assert.Equal("valid", (string?)Analyze(Project(Support.Request("", "interpreted", budget: false), entry, library))["status"]);
        Assert.Equal("9\n", (string?)Native(Project(Support.Request(""), entry, library))["stdout"]);
        Assert.Equal("9\n", (string?)Browser(Project(Support.Request("", "interpreted"), entry, library))["stdout"]);
    }

    [Fact]
    public void OutputPastTheBudgetIsAResourceLimit()
    {
        // The exclusive range 0..1000 prints 1000 lines of 15 bytes each (14 characters plus a
        // newline), about 15000 bytes against a 256-byte budget. Both runners must stop with
        // resource-limit.
        const string source = "for i in 0..1000 {\n    print(\"line of output\")\n}";
        var native = Native(Support.Request(source, maxOutputBytes: 256));
        Assert.Equal("resource-limit", (string?)native["status"]);
        Assert.Equal("SSLB2001", Code(native));
        Assert.Equal("resource-limit", (string?)Browser(Support.Request(source, "interpreted", maxOutputBytes: 256))["status"]);
    }

    /// <summary>
    /// Each host capability (text files, CSV, GPU query, resource scopes, external functions) has
    /// its own refusal code.
    /// </summary>
    [Theory]
    [InlineData("print(readText(\"a.txt\"))", "SSLB1000")]
    [InlineData("let rows = readCsv(\"a.csv\")", "SSLB1001")]
    [InlineData("print(gpuDeviceCount())", "SSLB1002")]
    [InlineData("using let f = openFile(\"o.txt\") {\n    writeLine(f, 1)\n}", "SSLB1003")]
    [InlineData("external function cbrt(double x) -> double\nprint(cbrt(8.0))", "SSLB1004")]
    public void BrowserRefusesHostCapabilities(string source, string code)
    {
        var result = Browser(Support.Request(source, "interpreted"));
        Assert.Equal("incompatible", (string?)result["status"]);
        // The last diagnostic is checked rather than the first.
        Assert.Equal(code, (string?)result["diagnostics"]!.AsArray().Last()!["code"]);
    }

    /// <summary>
    /// Each case changes one budget field, with 60001 being a single millisecond past 60000, and
    /// every out-of-range field gives the same SSLB9000 code.
    /// </summary>
    [Theory]
    [InlineData("maxOutputBytes", 100)]
    [InlineData("wallTimeMs", 60001)]
    [InlineData("memoryBytes", 1024)]
    public void BrowserRejectsBudgetsOutsideItsLimits(string field, long value)
    {
        var request = Support.Request("print(1)", "interpreted");
        request["budget"]![field] = value;
        var result = Browser(request);
        Assert.Equal("incompatible", (string?)result["status"]);
        Assert.Equal("SSLB9000", Code(result));
    }

    [Fact]
    public void NativeRejectsBadRequests()
    {
        // Four ways a native request is refused: interpreted mode, a whitespace-only source, a 10
        // ms wall time, and a document path with a .. segment. The native runner reports SSLB9001
        // where the browser and analysis report SSLB9000.
        var interpreted = Support.Request("print(1)", "interpreted");
        var empty = Support.Request(" ");
        var budget = Support.Request("print(1)");
        budget["budget"]!["wallTimeMs"] = 10;
        var unsafePath = Project(Support.Request(""), "print(1)", "module Shapes");
        unsafePath["documents"]![0]!["path"] = "lib/../shapes.ss";
        foreach (var request in new[] { interpreted, empty, budget, unsafePath })
        {
            var result = Native(request);
            Assert.Equal("incompatible", (string?)result["status"]);
            Assert.Equal("SSLB9001", Code(result));
        }
        // The literal JSON null must also come back as a refusal reply, not as an exception.
        Assert.Equal("SSLB9001", Code(Support.Parse(NativeEngineRunner.ExecuteJson("null"))));
    }

    [Fact]
    public void AnalysisRejectsBadRequests()
    {
        // A contractVersion of 2.0.0 is refused. Malformed JSON likewise yields an SSLB9000 reply
        // rather than a thrown exception.
        var wrongVersion = Support.Request("print(1)", budget: false);
        wrongVersion["contractVersion"] = "2.0.0";
        var result = Analyze(wrongVersion);
        Assert.Equal("incompatible", (string?)result["status"]);
        Assert.Equal("SSLB9000", Code(result));
        Assert.Equal("SSLB9000", Code(Support.Parse(EngineRunner.AnalyzeJson("{not json"))));
    }
}
