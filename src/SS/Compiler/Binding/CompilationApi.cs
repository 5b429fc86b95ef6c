/*
 * Compilation options and results.
 */
namespace SS.Compiler;

/// <summary>
/// How identifiers compare. Both spellings of each policy name the same value.
/// </summary>
public enum IdentifierCasePolicy
{
    Sensitive,
    Insensitive,
    CaseSensitive = Sensitive,
    CaseInsensitive = Insensitive,
}

/// <summary>
/// Settings for GPU regions, as read from a project's ss.json: optimization ("advise", "off",
/// "force"), backend ("auto", "opencl"), device ("auto" or a device name or index), fallback ("cpu"
/// runs the region on the CPU when no accelerator is found, "error" makes that a runtime error),
/// the worker count for a CPU fallback (0 = one per processor), determinism ("strict") and memory
/// placement ("auto").
/// </summary>
public sealed record GpuExecutionOptions(string Optimization, string Backend, string Device, string Fallback, int Workers, string Determinism, string Memory)
{
    public static GpuExecutionOptions Default { get; } = new("advise", "auto", "auto", "cpu", 0, "strict", "auto");
}

public sealed record CompilationOptions(IdentifierCasePolicy Policy, GpuExecutionOptions? Gpu = null);

public sealed class SemanticResult(IReadOnlyList<Diagnostic> diagnostics, BoundProgram program)
{
    public IReadOnlyList<Diagnostic> Diagnostics { get; } = diagnostics;
    public BoundProgram Program { get; } = program;
    public bool IsSuccessful => Diagnostics.All(item => item.Severity != DiagnosticSeverity.Error);
}
