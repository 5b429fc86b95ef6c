/*
 * Captures program output up to a UTF-8 byte budget and checks a compiled SS program's bound tree
 * for constructs the browser engine refuses. BoundedTextWriter measures each write's encoded size
 * and throws OutputLimitException before appending anything that would go over the budget.
 * BrowserCapabilityPolicy walks statements and expressions recursively, in child order, and
 * returns the first CapabilityFailure it finds, or null when every node is allowed. Node types not
 * listed fall through to a generic SSLB1099 rejection, so any IR kind not named here is denied.
 */
using System.Text;
using SS.Compiler;

namespace PrivaNex.Engine;

// Bounded output capture that fails once a byte limit would be exceeded.
internal sealed class OutputLimitException : Exception { public OutputLimitException(int limit) : base($"Program output exceeded the {limit}-byte limit.") { } }
internal sealed class BoundedTextWriter : TextWriter
{
    private readonly int byteLimit; private readonly StringBuilder builder = new();
    private int bytes;
    /// <summary>
    /// Limits below 256 bytes are rejected with ArgumentOutOfRangeException.
    /// </summary>
    public BoundedTextWriter(int byteLimit) { ArgumentOutOfRangeException.ThrowIfLessThan(byteLimit, 256); this.byteLimit = byteLimit; }
    public override System.Text.Encoding Encoding => System.Text.Encoding.UTF8;
    /// <summary>
    /// Each char is measured on its own.
    /// </summary>
    public override void Write(char value) => Append([value]);
    public override void Write(string? value) { if (value is not null) Append(value); }
    /// <summary>
    /// The newline is counted against the same budget, so a line whose text fits but whose newline
    /// does not throws after the text is already stored.
    /// </summary>
    public override void WriteLine(string? value) { Write(value); Write(Environment.NewLine); }
    public override string ToString() => builder.ToString();
    /// <summary>
    /// The test compares bytes with byteLimit - n rather than bytes + n with byteLimit, so it
    /// cannot overflow int. With a limit of 256 and 250 bytes used, a 7-byte write gives 250 &gt;
    /// 249 and throws, while a 6-byte write fills the budget to exactly 256. A rejected write
    /// appends nothing.
    /// </summary>
    private void Append(ReadOnlySpan<char> value) { int n = System.Text.Encoding.UTF8.GetByteCount(value); if (bytes > byteLimit - n) throw new OutputLimitException(byteLimit); builder.Append(value); bytes += n; }
}

// Reasons a compiled SS program cannot run in the browser engine.
internal sealed record CapabilityFailure(string Code, string Message, SourceSpan Span);
internal static class BrowserCapabilityPolicy
{
    /// <summary>
    /// Top-level statements are checked in order, and the first failure ends the scan.
    /// </summary>
    public static CapabilityFailure? Validate(BoundProgram program) { foreach (BoundStatement s in program.Statements) { CapabilityFailure? r = Validate(s); if (r is not null) return r; } return null; }
    /// <summary>
    /// Unit, user-type and loop-control statements have nothing to check. Container statements
    /// recurse into every child, and an optional child that is null counts as passing.
    /// </summary>
    private static CapabilityFailure? Validate(BoundStatement statement) => statement switch
    {
        BoundUnitDeclaration or BoundUserTypeDeclaration or BoundLoopControl => null,
        BoundVariableDeclaration v => Validate(v.Initializer),
        BoundDestructuringDeclaration d => First(d.Declarations),
        BoundAssignment a => Validate(a.Expression), BoundExpressionStatement s => Validate(s.Expression), BoundBlock b => First(b.Statements),
        BoundIf f => First(Validate(f.Condition), Validate(f.ThenBlock), f.ElseStatement is null ? null : Validate(f.ElseStatement)),
        BoundWhile w => First(Validate(w.Condition), Validate(w.Body)), BoundFor f => First(Validate(f.Collection), Validate(f.Body)),
        BoundCStyleFor f => First(f.Initializer is null ? null : Validate(f.Initializer), Validate(f.Condition), f.Increment is null ? null : Validate(f.Increment), Validate(f.Body)),
        BoundSwitch sw => First(Validate(sw.Expression), First(sw.Arms.SelectMany(arm => arm.Label is null ? [Validate(arm.Body)] : new CapabilityFailure?[] { Validate(arm.Label), Validate(arm.Body) }))),
        BoundReturn r => First(r.Values), BoundFunctionDeclaration f => Validate(f.Body), BoundIndexAssignment x => First(Validate(x.Target), Validate(x.Index), Validate(x.Value)),
        BoundFieldAssignment x => First(Validate(x.Target), Validate(x.Value)), BoundTry t => First(Validate(t.Body), t.CatchBody is null ? null : Validate(t.CatchBody), t.FinallyBody is null ? null : Validate(t.FinallyBody)),
        BoundThrow t => First(t.Code is null ? null : Validate(t.Code), t.Message is null ? null : Validate(t.Message)),
        BoundGpuBlock g => Unsupported("SSLB1002", "GPU regions are not available in the browser engine; use an ordinary CPU region or SS Lab Desktop.", g.Span),
        BoundResourceScope r => Unsupported("SSLB1003", "Owned file and data resources are not available in the capability-scoped browser engine.", r.Span),
        _ => Unsupported("SSLB1099", $"The browser engine does not yet permit the compiler IR construct '{statement.GetType().Name}'.", statement.Span)
    };
    /// <summary>
    /// Literals, variables, increments and enum values are treated as leaves that always pass.
    /// </summary>
    private static CapabilityFailure? Validate(BoundExpression expression) => expression switch
    {
        BoundLiteral or BoundQuantityLiteral or BoundVariable or BoundIncrement or BoundEnumValue => null,
        BoundRange r => First(Validate(r.Start), Validate(r.End)), BoundSlice s => First(Validate(s.Target), Validate(s.Range)),
        BoundObjectCreation o => First(o.Arguments), BoundFieldAccess f => Validate(f.Target),
        BoundInterfaceCall c => First(Validate(c.Receiver), First(c.Arguments)), BoundUnary u => Validate(u.Operand), BoundBinary b => First(Validate(b.Left), Validate(b.Right)),
        BoundConversion c => Validate(c.Expression), BoundPrintCall c => First(c.Arguments), BoundMathCall c => Validate(c.Argument), BoundArray a => First(a.Elements), BoundIndex i => First(Validate(i.Target), Validate(i.Index)), BoundCollectionCall c => First(c.Arguments), BoundQuantityCall c => Validate(c.Quantity),
        BoundFunctionCall c => c.Function.IsExternal ? Unsupported("SSLB1004", "External native functions are not available in the browser sandbox.", c.Span) : First(c.Arguments),
        BoundJacobianCall c => Validate(c.FunctionCall), BoundNonlinearSolveCall r => First(Validate(r.FunctionCall), Validate(r.AbsoluteTolerance), Validate(r.RelativeTolerance), Validate(r.MaximumIterations)),
        BoundHeterogeneousCall c => First(c.Arguments), BoundGpuQuery g => Unsupported("SSLB1002", "Native GPU device queries are not available in the browser engine.", g.Span),
        BoundIoCall c => Unsupported("SSLB1000", $"Host I/O operation '{c.Operation}' is not granted to this browser run.", c.Span),
        BoundDataCall c => Unsupported("SSLB1001", $"Host data operation '{c.Operation}' is not granted to this browser run.", c.Span),
        BoundError e => Unsupported("SSLB1098", "Recovered invalid compiler IR cannot execute.", e.Span),
        _ => Unsupported("SSLB1099", $"The browser engine does not yet permit the compiler IR construct '{expression.GetType().Name}'.", expression.Span)
    };
    /// <summary>
    /// This overload, and the expression one below, stop at the first failing element without
    /// validating the rest.
    /// </summary>
    private static CapabilityFailure? First(IEnumerable<BoundStatement> statements) { foreach (BoundStatement s in statements) { CapabilityFailure? r = Validate(s); if (r is not null) return r; } return null; }
    private static CapabilityFailure? First(IEnumerable<BoundExpression> expressions) { foreach (BoundExpression e in expressions) { CapabilityFailure? r = Validate(e); if (r is not null) return r; } return null; }
    private static CapabilityFailure? First(IEnumerable<CapabilityFailure?> failures) => failures.FirstOrDefault(failure => failure is not null);
    /// <summary>
    /// Because these are params arguments, every child is validated before any is chosen, even
    /// after an earlier one has failed. The failure returned is still the first non-null one in
    /// argument order.
    /// </summary>
    private static CapabilityFailure? First(params CapabilityFailure?[] failures) => First(failures.AsEnumerable());
    private static CapabilityFailure Unsupported(string code, string message, SourceSpan span) => new(code, message, span);
}
