// STUB: replaced by the interpreter.
using SS.Compiler;

namespace SS.Execution;

public sealed class Interpreter
{
    private readonly object openCl = new();
    public Interpreter(BoundProgram program, TextWriter output, TextReader input, IExecutionObserver? observer = null) => throw new NotImplementedException();
    public GpuExecutionRecord? LastGpuExecution { get; private set; }
    public ExecutionResult Execute() => throw new NotImplementedException();
}
