/*
 * Helpers shared by the tests: compile and run SS text, start the command-line program as a
 * process, and build engine requests.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using SS.Compiler;
using SS.Execution;

namespace PrivaNex.Tests;

internal static class Support
{
    internal static SemanticResult Compile(string source) => new Compilation(source).Analyze();

    /// <summary>
    /// Compiles (which must succeed) and runs; returns the result and what the program printed.
    /// </summary>
    internal static (ExecutionResult Result, string Output) Run(string source, IExecutionObserver? observer = null, string input = "")
    {
        var compiled = Compile(source);
        Assert.True(compiled.IsSuccessful, string.Join("\n", compiled.Diagnostics.Select(item => $"{item.Code} {item.Message}")));
        var output = new StringWriter();
        var result = new Interpreter(compiled.Program, output, new StringReader(input), observer).Execute();
        return (result, output.ToString().Replace("\r\n", "\n"));
    }

    /// <summary>
    /// Runs and expects success; returns the output.
    /// </summary>
    internal static string Output(string source)
    {
        var (result, output) = Run(source);
        Assert.True(result.IsSuccessful, string.Join("\n", result.Diagnostics.Select(item => $"{item.Code} {item.Message}")));
        return output;
    }

    /// <summary>
    /// Starts a program of the solution (the command-line program) with stdin and returns
    /// stdout.
    /// </summary>
    internal static string Start(string assembly, string input)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, assembly + ".dll"));
        using var process = Process.Start(start)!;
        process.StandardInput.Write(input);
        process.StandardInput.Close();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }

    internal static JsonObject Request(string source, string mode = "native", bool budget = true, int maxOutputBytes = 65536)
    {
        var request = new JsonObject
        {
            ["contractVersion"] = "1.0.0", ["requestId"] = "t1", ["revision"] = "r1", ["sourceName"] = "main.ss",
            ["source"] = source, ["mode"] = mode,
        };
        if (budget) request["budget"] = new JsonObject { ["wallTimeMs"] = 5000, ["memoryBytes"] = 134217728, ["maxOutputBytes"] = maxOutputBytes };
        return request;
    }

    internal static JsonNode Parse(string json) => JsonNode.Parse(json)!;
}
