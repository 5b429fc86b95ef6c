/*
 * The command-line start (src/PrivaNex.Cli/Program.cs), run as a process.
 */
namespace PrivaNex.Tests;

/// <summary>
/// Each test starts the PrivaNex.Cli process with one JSON request. The test then parses what the
/// process replies, so the request shape alone decides which job runs.
/// </summary>
public class CommandLineTests
{
    [Fact]
    public void AnalysisRequestWithoutBudgetIsAnalysed()
    {
        // Built with budget: false, the request is analysed rather than run. The reply therefore
        // has a "valid" status and a symbol list, which must include the let-bound x.
        var result = Support.Parse(Support.Start("PrivaNex.Cli", Support.Request("let x = 2\nprint(x)", "interpreted", budget: false).ToJsonString()));
        Assert.Equal("valid", (string?)result["status"]);
        Assert.Contains(result["languageSymbols"]!.AsArray(), symbol => (string?)symbol!["name"] == "x");
    }

    [Fact]
    public void RequestWithBudgetRunsNatively()
    {
        // With the budget kept, the same entry point runs the program, and 6 * 7 prints as 42 plus
        // a newline.
        var result = Support.Parse(Support.Start("PrivaNex.Cli", Support.Request("print(6 * 7)").ToJsonString()));
        Assert.Equal("completed", (string?)result["status"]);
        Assert.Equal("42\n", (string?)result["stdout"]);
    }
}
