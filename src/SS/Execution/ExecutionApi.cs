/*
 * What a run hands back to its host: the result with runtime diagnostics and stack traces, the
 * record of the last GPU region, and the snapshots an observer receives before every statement.
 */
using SS.Compiler;

namespace SS.Execution;

public sealed record ExecutionResult(bool IsSuccessful, IReadOnlyList<RuntimeDiagnostic> Diagnostics);

/// <summary>
/// A runtime fault; StackTrace lists the frames innermost first.
/// </summary>
public sealed record RuntimeDiagnostic(string Code, string Message, SourceSpan Span, IReadOnlyList<RuntimeStackFrame> StackTrace);

public sealed class RuntimeStackFrame(string? sourceName)
{
    public string? SourceName { get; } = sourceName;
}

/// <summary>
/// How the last GPU region ran: Mode "cpu" when no accelerator ran it (regions run sequentially).
/// </summary>
public sealed record GpuExecutionRecord(string Mode, bool Accelerated, string? SelectionReason, string? Backend, string? Device, string? FallbackReason, int WorkerCount);

public interface IExecutionObserver
{
    void BeforeStatement(ExecutionSnapshot snapshot);
}

/// <summary>
/// The statement about to run and every call frame's variables, outermost frame first.
/// </summary>
public sealed class ExecutionSnapshot(string? sourceName, SourceSpan span, string functionName, IReadOnlyList<ExecutionFrameSnapshot> frames)
{
    public string? SourceName { get; } = sourceName;
    public SourceSpan Span { get; } = span;
    public string FunctionName { get; } = functionName;
    public IReadOnlyList<ExecutionFrameSnapshot> Frames { get; } = frames;
}

public sealed class ExecutionFrameSnapshot(IReadOnlyDictionary<string, ExecutionValueSnapshot> variables)
{
    public IReadOnlyDictionary<string, ExecutionValueSnapshot> Variables { get; } = variables;
}

/// <summary>
/// One value: its runtime type text, display text (reals as invariant-culture coherent SI numbers)
/// and children (tuple items "Item1".., elements keyed so that an ordinal sort keeps their order,
/// object fields by name); null for a leaf.
/// </summary>
public sealed class ExecutionValueSnapshot(string type, string displayValue, IReadOnlyDictionary<string, ExecutionValueSnapshot>? children)
{
    public string Type { get; } = type;
    public string DisplayValue { get; } = displayValue;
    public IReadOnlyDictionary<string, ExecutionValueSnapshot>? Children { get; } = children;
}
