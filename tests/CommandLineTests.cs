/*
 * The command-line start (002_part/src/Program.cs) and the host example, run as processes.
 */
namespace PrivaNex.Tests;

public class CommandLineTests
{
    [Fact]
    public void AnalysisRequestWithoutBudgetIsAnalysed()
    {
        var result = Support.Parse(Support.Start("PrivaNex.Cli", Support.Request("let x = 2\nprint(x)", "interpreted", budget: false).ToJsonString()));
        Assert.Equal("valid", (string?)result["status"]);
        Assert.Contains(result["languageSymbols"]!.AsArray(), symbol => (string?)symbol!["name"] == "x");
    }

    [Fact]
    public void RequestWithBudgetRunsNatively()
    {
        var result = Support.Parse(Support.Start("PrivaNex.Cli", Support.Request("print(6 * 7)").ToJsonString()));
        Assert.Equal("completed", (string?)result["status"]);
        Assert.Equal("42\n", (string?)result["stdout"]);
    }

    [Fact]
    public void HostExampleRunsInTheBrowserEngine()
    {
        var result = Support.Parse(Support.Start("HostExample", Support.Request("print(\"hi\")", "interpreted").ToJsonString(), "browser-run"));
        Assert.Equal("completed", (string?)result["status"]);
        Assert.Equal("wasm-cpu", (string?)result["actualMode"]);
    }
}
