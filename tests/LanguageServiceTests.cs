/*
 * LanguageServiceRunner.ExecuteJson, one test per method, plus the rules its answers rest on:
 * call sites across documents and nested statements, property and indexer uses, member and static
 * completion, code actions that compile, the SS3049 quick fix and request validation.
 */
using System.Text.Json.Nodes;
using PrivaNex.Engine;

namespace PrivaNex.Tests;

/// <summary>
/// Every test goes through LanguageServiceRunner.ExecuteJson with a JSON string and reads the
/// answer back as JSON, so these tests check the wire contract as well as the language features
/// behind each method.
/// </summary>
public class LanguageServiceTests
{
    private const string Library = "module Geo\n/// Squares a number.\nexport function square(double x) -> double {\n    return x * x\n}\n";
    /// <summary>
    /// The runner names documents by these file URIs, built from the relative paths lib/geo.ss and
    /// main.ss, so locations and the keys of rename changes are compared against them.
    /// </summary>
    private const string LibraryUri = "file:///workspace/lib/geo.ss";
    private const string MainUri = "file:///workspace/main.ss";

    /// <summary>
    /// Runs one method with the cursor at the first occurrence of marker in the active text (after
    /// it when after is true).
    /// </summary>
    private static JsonNode? Ask(string method, string text, string marker = "", bool after = false, string? library = null, string? newName = null, string? query = null)
    {
        // With an empty marker the cursor goes to the end of the text and after has no effect, so
        // the signature-help calls just type up to the end; otherwise, for example, marker "xs."
        // with after true puts the cursor just past the dot.
        int offset = marker.Length == 0 ? text.Length : text.IndexOf(marker, StringComparison.Ordinal) + (after ? marker.Length : 0);
        // main.ss is always the first document and the active one; the library, when given, is
        // added second as lib/geo.ss.
        var documents = new JsonArray(new JsonObject { ["path"] = "main.ss", ["text"] = text });
        if (library is not null) documents.Add(new JsonObject { ["path"] = "lib/geo.ss", ["text"] = library });
        // newName and query are set even when they are null, so they go out as JSON nulls.
        var request = new JsonObject
        {
            ["contractVersion"] = "1.0.0", ["requestId"] = "ls", ["method"] = method, ["activePath"] = "main.ss",
            ["offset"] = offset, ["documents"] = documents, ["newName"] = newName, ["query"] = query,
        };
        // Parsing and the requestId check run before result is read, so a reply that belongs to
        // another request fails here.
        var result = JsonNode.Parse(LanguageServiceRunner.ExecuteJson(request.ToJsonString()))!;
        Assert.Equal("ls", (string?)result["requestId"]);
        return result["result"];
    }

    /// <summary>
    /// Takes the label of each completion item in order; a null result or one that is not an array
    /// throws.
    /// </summary>
    private static string[] Labels(JsonNode? items) => items!.AsArray().Select(item => (string)item!["label"]!).ToArray();

    /// <summary>
    /// Applies edits whose ranges are zero-based line and character positions, the form the
    /// runner's edits and changes use.
    /// </summary>
    private static string Apply(string text, JsonArray edits)
    {
        int Offset(JsonNode point)
        {
            var lines = text.Split('\n');
            return lines.Take((int)point["line"]!).Sum(line => line.Length + 1) + (int)point["character"]!;
        }
        // Edits run from the last start to the first, so each edit changes only text after the
        // positions still to be resolved. Offset reads the current text, so going in forward order
        // would shift every later position.
        foreach (var edit in edits.OrderByDescending(item => Offset(item!["range"]!["start"]!)))
            text = text[..Offset(edit!["range"]!["start"]!)] + (string)edit["newText"]! + text[Offset(edit["range"]!["end"]!)..];
        return text;
    }

    [Fact]
    public void CompletionOffersLocalsParametersStandardFunctionsAndKeywords()
    {
        // The marker "    \n" with after puts the cursor at the start of the closing-brace line,
        // still inside f's body. That is where the parameter, the local, a standard function and a
        // keyword must all be offered.
        var labels = Labels(Ask("textDocument/completion", "function f(int count) {\n    let local = count\n    \n}", "    \n", after: true));
        Assert.Contains("count", labels);
        Assert.Contains("local", labels);
        Assert.Contains("print", labels);
        Assert.Contains("while", labels);
    }

    /// <summary>
    /// Each row ends in a dot with no marker, so the cursor follows it. The rows cover a class
    /// instance, a list, an import alias, a null-conditional string, extension functions and
    /// getters with a this parameter, and static functions and getters declared as Type.name. The
    /// alias row repeats square because Geo exports only that function.
    /// </summary>
    [Theory]
    [InlineData("class Point {\n    public int x = 0\n    public int Sum() => x\n}\nlet p = new Point()\np.", "x", "Sum")]
    [InlineData("let xs = [1, 2]\nxs.", "push", "Length")]
    [InlineData("import Geo as G\nG.", "square", "square")]
    [InlineData("let name: string? = \"a\"\nname?.", "Length", "contains")]
    [InlineData("class Point {\n    public int x = 0\n}\nfunction norm(this Point p) -> int => p.x\nfunction get Twice(this Point p) -> int => p.x * 2\nlet p = new Point()\np.", "norm", "Twice")]
    [InlineData("class Point {\n    public int x = 0\n}\nfunction Point.make(int x) -> Point => new Point()\nfunction get Point.Zero() -> Point => new Point()\nlet p = Point.", "make", "Zero")]
    public void CompletionOffersMembersAfterADot(string text, string first, string second)
    {
        // The library is passed for every row, even though only the import row uses it.
        var labels = Labels(Ask("textDocument/completion", text, library: Library));
        Assert.Contains(first, labels);
        Assert.Contains(second, labels);
    }

    [Fact]
    public void MemberCompletionFindsTheReceiverInTheFunctionBodyAndDocumentOfTheCursor()
    {
        // The receiver xs is a local of run, so the cursor just past "xs." inside the body must be
        // resolved against that function's scope.
        var labels = Labels(Ask("textDocument/completion", "function run() {\n    let xs = [1, 2]\n    xs.\n}", "xs.", after: true));
        Assert.Contains("push", labels);
        // The imported library declares a real xs after main's offset of xs, before the cursor.
        Assert.Contains("push", Labels(Ask("textDocument/completion", "import Geo\nlet xs = [1, 2]\nxs.", library: "module Geo\n\n\n\nlet xs = 2.5\n")));
    }

    [Fact]
    public void HoverShowsStandardApiVariablesAndFunctions()
    {
        const string text = "function area(double r) -> double => r * r\nlet size = 2.5\nprint(sqrt(area(size)))";
        // The first "sqrt" is the call, so hover describes the standard function with its
        // parameter.
        Assert.Contains("sqrt(double x)", (string)Ask("textDocument/hover", text, "sqrt")!["contents"]!["value"]!);
        // "size)" hits the use inside the call, not the declaration, and the type double comes
        // from the initializer 2.5.
        Assert.Contains("double size", (string)Ask("textDocument/hover", text, "size)")!["contents"]!["value"]!);
        // "area(size" picks the call rather than the declaration "area(double", so hover must look
        // up the user function's signature from a use.
        Assert.Contains("area(double r) -> double", (string)Ask("textDocument/hover", text, "area(size")!["contents"]!["value"]!);
    }

    [Fact]
    public void SignatureHelpGivesTheSignatureAndActiveParameter()
    {
        // One comma before the cursor makes the active parameter 1, counting from zero.
        var user = Ask("textDocument/signatureHelp", "function mix(int a, int b) -> int => a + b\nprint(mix(1, ", after: true)!;
        Assert.Contains("mix(int a, int b)", (string)user["signatures"]![0]!["label"]!);
        Assert.Equal(1, (int)user["activeParameter"]!);
        var standard = Ask("textDocument/signatureHelp", "let xs = [1]\npush(xs, ", after: true)!;
        // Standard functions are described by their generic signature, List<T> and T, not by the
        // List<int> at the call.
        Assert.Equal("push(List<T> list, T item) -> unit", (string)standard["signatures"]![0]!["label"]!);
    }

    [Fact]
    public void DefinitionOpensTheDocumentThatDeclaresTheFunction()
    {
        var location = Ask("textDocument/definition", "import Geo\nprint(Geo.square(3.0))", "square", library: Library)!;
        Assert.Equal(LibraryUri, (string?)location["uri"]);
        Assert.Equal(2, (int)location["range"]!["start"]!["line"]!);
        // The library's call to square lies at the same offsets as the cursor in main.
        const string library = Library + "export function cube(double x) -> double => square(x) * x\n";
        // The 78 spaces pad a comment line so that the cursor offset in main lands two characters
        // into "square(x)" in the library. A lookup that used the cursor offset on the wrong
        // document would find square there; this one must resolve half in main.
        string main = "import Geo\n//" + new string(' ', 78) + "\nfunction half(double v) -> double => v / 2.0\nprint(half(Geo.cube(3.0)))";
        // Guards that alignment, so a change to either text that breaks it fails here rather than
        // passing by chance.
        Assert.Equal(library.IndexOf("square(x)"), main.IndexOf("half(Geo") - 2);
        Assert.Equal(MainUri, (string?)Ask("textDocument/definition", main, "half(Geo", library: library)!["uri"]);
    }

    [Fact]
    public void ReferencesAndRenameFollowCallSitesAcrossDocuments()
    {
        const string main = "import Geo\nlet a = Geo.square(2.0)\nif a > 1.0 {\n    print(Geo.square(a))\n}";
        var references = Ask("textDocument/references", main, "square(2", library: Library)!.AsArray();
        // Two calls in main plus square's declaration in the library; the call inside the if body
        // must be found as well.
        Assert.Equal(3, references.Count);
        Assert.Equal(2, references.Count(item => (string?)item!["uri"] == MainUri));

        var changes = Ask("textDocument/rename", main, "square(2", library: Library, newName: "sq")!["changes"]!;
        // Changes are keyed by document URI, and each document's edits are applied to its own
        // text.
        Assert.Equal("import Geo\nlet a = Geo.sq(2.0)\nif a > 1.0 {\n    print(Geo.sq(a))\n}", Apply(main, changes[MainUri]!.AsArray()));
        Assert.Contains("export function sq(double x)", Apply(Library, changes[LibraryUri]!.AsArray()));
    }

    [Fact]
    public void ReferencesFindCallsInConditionsLoopBodiesAndSwitches()
    {
        const string text = "function f() -> int => 1\nif f() > 0 {\n}\nwhile f() < 0 {\n    f()\n}\nfor i in 0..f() {\n    print(f())\n}\nswitch f() {\n    case 1: f()\n}";
        // The first "f()" is the declaration; the count is that declaration plus seven calls in an
        // if condition, a while condition and body, a for range and body, a switch subject and a
        // case.
        Assert.Equal(8, Ask("textDocument/references", text, "f()")!.AsArray().Count);
    }

    [Fact]
    public void TextualRenameIsRefusedWhenTheNewNameClashes()
    {
        const string text = "let width = 2\nlet height = 3\nprint(width)";
        // "width)" is the use in print, and both the declaration and that use are renamed.
        var renamed = Ask("textDocument/rename", text, "width)", newName: "breadth")!["changes"]![MainUri]!.AsArray();
        Assert.Equal("let breadth = 2\nlet height = 3\nprint(breadth)", Apply(text, renamed));
        // Renaming to height, a name already declared, gives an empty changes object rather than
        // an error.
        Assert.Empty(Ask("textDocument/rename", text, "width)", newName: "height")!["changes"]!.AsObject());
    }

    [Fact]
    public void DocumentAndWorkspaceSymbolsListDeclarations()
    {
        var symbols = Ask("textDocument/documentSymbol", "function run() {\n}\nlet total = 1", library: Library)!.AsArray();
        // Only the active document's declarations are listed, in source order, even though the
        // library is also sent.
        Assert.Equal(new[] { "run", "total" }, symbols.Select(item => (string)item!["name"]!).ToArray());
        var found = Ask("workspace/symbol", "let total = 1", library: Library, query: "squ")!.AsArray();
        // The query "squ" matches only the library's square, so workspace symbols search every
        // document, not just the active one.
        Assert.Equal(LibraryUri, (string?)Assert.Single(found)!["location"]!["uri"]);
    }

    [Fact]
    public void FormattingReindentsTheDocumentOrTheCursorLine()
    {
        const string text = "if true {\nprint(1)\n  print(2)\n}";
        var whole = Ask("textDocument/formatting", text)!.AsArray();
        // Whole-document formatting answers with one edit that replaces the full text with
        // four-space indentation.
        Assert.Equal("if true {\n    print(1)\n    print(2)\n}", (string)Assert.Single(whole)!["newText"]!);
        var line = Ask("textDocument/rangeFormatting", text, "print(1)")!.AsArray();
        // Range formatting here touches only the cursor's line, and its newText keeps the trailing
        // newline.
        Assert.Equal("    print(1)\n", (string)Assert.Single(line)!["newText"]!);
    }

    /// <summary>
    /// Each row gives the text, the marker where the cursor sits, the title of the action and the
    /// fixed text. The rows cover an expression body written with "-&gt;", a misspelled local, a
    /// misspelled standard function, and a method that hides a base method.
    /// </summary>
    [Theory]
    [InlineData("function sq(int x) -> x * x\nprint(sq(2))", "-> x", "Use '=>' for an expression body", "function sq(int x) => x * x\nprint(sq(2))")]
    [InlineData("let total = 1\nprint(totl)", "totl", "Change to 'total'", "let total = 1\nprint(total)")]
    [InlineData("prnt(1)", "prnt", "Change to 'print'", "print(1)")]
    [InlineData("class Shape {\n    public double Area() => 0.0\n}\nclass Box : Shape {\n    public double Area() => 1.0\n}", "public double Area() => 1", "Mark member as override", "class Shape {\n    public double Area() => 0.0\n}\nclass Box : Shape {\n    override public double Area() => 1.0\n}")]
    public void QuickFixesRepairTheDiagnosticAtTheCursor(string text, string marker, string title, string fixedText)
    {
        // Single throws unless exactly one action has the title, so duplicate or missing fixes
        // both fail.
        var action = Ask("textDocument/codeAction", text, marker)!.AsArray().Single(item => (string?)item!["title"] == title)!;
        Assert.Equal(fixedText, Apply(text, action["edit"]!["changes"]![MainUri]!.AsArray()));
    }

    [Fact]
    public void MissingInterfaceMemberQuickFixAddsAStub()
    {
        const string text = "interface IShape {\n    double Area()\n}\nclass Circle : IShape {\n}";
        // The first "IShape {\n}" is the empty class body, since the interface's brace is followed
        // by a member.
        var action = Ask("textDocument/codeAction", text, "IShape {\n}")!.AsArray().Single(item => (string?)item!["title"] == "Implement interface member IShape.Area")!;
        var fixedText = Apply(text, action["edit"]!["changes"]![MainUri]!.AsArray());
        Assert.Contains("public double Area() { throw \"NotImplemented\",\"Implement Area\" }", fixedText);
        // The stub must also compile, not only contain the expected text.
        Assert.True(Support.Compile(fixedText).IsSuccessful);
    }

    [Fact]
    public void RefactoringsRewriteATypeIntoCodeThatCompiles()
    {
        const string text = "class Service {\n    int count = 0\n    public int Run(int step) {\n        return count + step\n    }\n}";
        // The cursor sits on the field's initializer, and every action offered there is applied
        // and compiled below, with its title as the failure message.
        var actions = Ask("textDocument/codeAction", text, "count = 0")!.AsArray();
        var titles = actions.Select(item => (string)item!["title"]!).ToArray();
        Assert.Contains("Encapsulate field as an auto-property", titles);
        Assert.Contains("Introduce constructor dependency for count", titles);
        Assert.Contains("Extract interface IService", titles);
        foreach (var action in actions)
            Assert.True(Support.Compile(Apply(text, action!["edit"]!["changes"]![MainUri]!.AsArray())).IsSuccessful, (string)action["title"]!);
        // With the cursor on the return statement, the extracted method takes the method's name
        // plus Core and keeps its parameter.
        var extract = Ask("textDocument/codeAction", text, "return")!.AsArray().Single(item => (string?)item!["title"] == "Extract method body to RunCore")!;
        Assert.Contains("private int RunCore(int step) {", Apply(text, extract["edit"]!["changes"]![MainUri]!.AsArray()));
    }

    [Theory]
    [InlineData("this.count", "Extract interface ICounter")]
    [InlineData("count + 1", "Extract method body to NextCore")]
    public void CodeActionsInAConstructorAndOnAnExpressionBodyCompile(string marker, string title)
    {
        // The markers put the cursor inside a constructor body and inside an expression-bodied
        // method, the two places these actions must handle.
        const string text = "class Counter {\n    private int count = 0\n    public Counter(int start) {\n        this.count = start\n    }\n    public int Next() => count + 1\n}";
        var actions = Ask("textDocument/codeAction", text, marker)!.AsArray();
        Assert.Contains(actions, item => (string?)item!["title"] == title);
        foreach (var action in actions)
            Assert.True(Support.Compile(Apply(text, action!["edit"]!["changes"]![MainUri]!.AsArray())).IsSuccessful, (string)action["title"]!);
    }

    /// <summary>
    /// The rows are a declared property, an extension getter with a this parameter, and a static
    /// getter declared as Box.Size. "Size)" is the single use, so there are two references, the
    /// declaration and that use; in the first row the indexer use b[1] must not count.
    /// </summary>
    [Theory]
    [InlineData("class Box {\n    public int this[int i] { get => i }\n    public int Size { get => 2 }\n}\nlet b = new Box()\nprint(b[1] + b.Size)", "Size)", "Count", "Count { get => 2 }", "b.Count)")]
    [InlineData("class Box {\n    public int n = 1\n}\nfunction get Size(this Box b) -> int => b.n\nlet b = new Box()\nprint(b.Size)", "Size)", "Count", "get Count(this Box b)", "b.Count)")]
    [InlineData("class Box {\n    public int n = 1\n}\nfunction get Box.Size() -> int => 2\nprint(Box.Size)", "Size)", "Count", "get Box.Count()", "Box.Count)")]
    public void PropertyReferencesAndRenameReachEveryUse(string text, string marker, string newName, string declaration, string use)
    {
        Assert.Equal(2, Ask("textDocument/references", text, marker)!.AsArray().Count);
        var renamed = Apply(text, Ask("textDocument/rename", text, marker, newName: newName)!["changes"]![MainUri]!.AsArray());
        Assert.Contains(declaration, renamed);
        Assert.Contains(use, renamed);
        // The renamed text is the failure message, so a compile failure shows what the rename
        // produced.
        Assert.True(Support.Compile(renamed).IsSuccessful, renamed);
    }

    [Fact]
    public void IndexerUsesRenameTheirReceiverAndCompleteWithoutAccessorNames()
    {
        const string text = "class Box {\n    public int this[int i] { get => i }\n}\nlet b = new Box()\nprint(b[1])";
        // The cursor on b in b[1] renames the variable, and its declaration follows the indexer
        // use.
        var renamed = Apply(text, Ask("textDocument/rename", text, "b[1]", newName: "c")!["changes"]![MainUri]!.AsArray());
        Assert.Equal("class Box {\n    public int this[int i] { get => i }\n}\nlet c = new Box()\nprint(c[1])", renamed);
        // Completion after "b." lists the indexer once as "this[]", without get or set accessor
        // items.
        Assert.Equal(new[] { "this[]" }, Labels(Ask("textDocument/completion", text + "\nb.")));
    }

    /// <summary>
    /// Each row breaks one field of a request that is otherwise valid: an unsupported contract
    /// version, a path that climbs out with "..", an offset beyond the nine-character text, or a
    /// rename sent without newName.
    /// </summary>
    [Theory]
    [InlineData("contractVersion", "2.0.0")]
    [InlineData("activePath", "../main.ss")]
    [InlineData("offset", 999)]
    [InlineData("method", "textDocument/rename")]
    public void InvalidRequestsAreRefused(string field, object value)
    {
        var request = new JsonObject
        {
            ["contractVersion"] = "1.0.0", ["requestId"] = "ls", ["method"] = "textDocument/hover", ["activePath"] = "main.ss", ["offset"] = 0,
            ["documents"] = new JsonArray(new JsonObject { ["path"] = "main.ss", ["text"] = "let x = 1" }),
        };
        request[field] = JsonValue.Create(value);
        // The document path is changed too, so the active path still names a sent document and
        // only the ".." is wrong.
        if (field == "activePath") request["documents"]![0]!["path"] = "../main.ss";
        // Invalid requests throw InvalidOperationException instead of returning a result object.
        Assert.Throws<InvalidOperationException>(() => LanguageServiceRunner.ExecuteJson(request.ToJsonString()));
    }
}
