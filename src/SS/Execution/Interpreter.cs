/*
 * The SS interpreter: runs a BoundProgram's statements in order with real values. Each call gets a
 * frame of variables (the global frame is "main"); instance methods dispatch on the receiver's
 * runtime type; faults of the SS program are SsExceptions that end the run with a runtime
 * diagnostic unless a try statement catches them. Exceptions of the host's writer, reader or
 * observer are never caught here: they leave Execute unchanged. Built-ins live in
 * Interpreter.Builtins.cs, snapshots in Snapshots.cs.
 */
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using SS.Compiler;

namespace SS.Execution;

public sealed partial class Interpreter
{
    /// <summary>
    /// Cap on nested SS calls, checked against frames.Count before a new frame is pushed; frames
    /// also holds "main", so the 1001st nested call faults with SS4004.
    /// TryEnsureSufficientExecutionStack can stop recursion earlier when the host stack runs short.
    /// </summary>
    private const int MaximumCallDepth = 1000;

    /// <summary>
    /// The bound program whose top-level statements Run executes in order; its GpuOptions also feed
    /// ExecuteGpu.
    /// </summary>
    private readonly BoundProgram program;
    /// <summary>
    /// Target of print calls; whatever it throws is not caught here and leaves Execute.
    /// </summary>
    private readonly TextWriter output;
    private readonly TextReader input;
    /// <summary>
    /// Optional; when null, Execute skips statement notification entirely.
    /// </summary>
    private readonly IExecutionObserver? observer;
    /// <summary>
    /// The OpenCL owner (a stand-in: no accelerator exists here); the browser host reflects on this
    /// field.
    /// </summary>
    private readonly OpenClRuntime openCl;
    /// <summary>
    /// Maps each function symbol to its declaration, filled by Register at construction, so
    /// CallFunction can find the body of any function declared anywhere in the tree before that
    /// declaration statement runs.
    /// </summary>
    private readonly Dictionary<FunctionSymbol, BoundFunctionDeclaration> functions = [];
    /// <summary>
    /// Per (runtime type, simple name) result of FindMethod; null results are cached too, so a
    /// failed lookup is not repeated.
    /// </summary>
    private readonly Dictionary<(UserTypeSymbol, string), FunctionSymbol?> dispatchCache = [];
    /// <summary>
    /// Call stack: index 0 is the global "main" frame and the last entry is the running function;
    /// Owner, Trace and CallFunction all depend on this order.
    /// </summary>
    private readonly List<Frame> frames = [];
    /// <summary>
    /// Every file listed here is closed at the end of Run, whether the program succeeded, faulted
    /// or the host threw.
    /// </summary>
    private readonly List<FileValue> openFiles = [];
    /// <summary>
    /// Carries a return statement's value from BoundReturn up to CallFunction, because Flow only
    /// signals that a return happened; CallFunction reads it and clears it.
    /// </summary>
    private object? returnValue;

    /// <summary>
    /// Registration walks the whole statement tree before any code runs, then pushes the global
    /// frame; the interpreter holds one program and one set of frames.
    /// </summary>
    public Interpreter(BoundProgram program, TextWriter output, TextReader input, IExecutionObserver? observer = null)
    {
        this.program = program;
        this.output = output;
        this.input = input;
        this.observer = observer;
        // Created once per interpreter and disposed in Run's finally block.
        openCl = new OpenClRuntime();
        // Functions nested in blocks, loops, try statements or other functions are registered too,
        // so a call can precede the declaration in source order.
        foreach (var statement in program.Statements) Register(statement);
        // The global frame has no call site; Trace reports it last, using the call site stored in
        // the frame above it.
        frames.Add(new Frame("main", default));
    }

    /// <summary>
    /// How the last GPU region ran; null when the program ran none.
    /// </summary>
    public GpuExecutionRecord? LastGpuExecution { get; private set; }

    /// <summary>
    /// One activation: its name, where it was called from, and its variables. Nested functions read
    /// enclosing frames through Owner rather than through captured copies.
    /// </summary>
    private sealed class Frame(string name, SourceSpan callSite)
    {
        public string Name { get; } = name;
        /// <summary>
        /// The span of the call (in the caller) that made this frame.
        /// </summary>
        public SourceSpan CallSite { get; } = callSite;
        /// <summary>
        /// Keyed by the binder's variable symbols rather than by names, so two variables with the
        /// same name in different scopes occupy separate entries.
        /// </summary>
        public Dictionary<VariableSymbol, object?> Variables { get; } = [];
    }

    /// <summary>
    /// Each statement reports how control leaves it. Loops end on Break, pass Return upward, and
    /// treat Continue like Normal, which moves them on to the next iteration; ExecuteBlock stops at
    /// the first flow that is not Normal.
    /// </summary>
    private enum Flow { Normal, Break, Continue, Return }

    /// <summary>
    /// Runs the program; on most hosts on a thread with a large stack, so deep SS recursion meets
    /// SS4004 first.
    /// </summary>
    public ExecutionResult Execute()
    {
        // Browser and WASI hosts run on the caller's thread, so there only MaximumCallDepth and
        // TryEnsureSufficientExecutionStack limit recursion.
        if (OperatingSystem.IsBrowser() || OperatingSystem.IsWasi()) return Run();
        // Captured by the lambda; the worker thread writes them and this thread reads them only
        // after Join.
        ExecutionResult? result = null;
        ExceptionDispatchInfo? failure = null;
        // A 64 MiB stack lets MaximumCallDepth be reached before the host stack overflows.
        var thread = new Thread(() =>
        {
            // SS faults are already turned into a result inside Run; only host exceptions (writer,
            // reader, observer) reach this catch.
            try { result = Run(); }
            catch (Exception exception) { failure = ExceptionDispatchInfo.Capture(exception); }
        }, 64 * 1024 * 1024);
        thread.Start();
        thread.Join();
        // Rethrows the host exception on the calling thread with its original stack trace kept;
        // when nothing failed, this does nothing.
        failure?.Throw();
        // Non-null here, because Run either returned a result or threw, and a throw was rethrown
        // above.
        return result!;
    }

    /// <summary>
    /// Turns the first uncaught SsException into a failed result with one runtime diagnostic; any
    /// other exception passes through after cleanup.
    /// </summary>
    private ExecutionResult Run()
    {
        try
        {
            // A top-level return ends the program; the statements after it are skipped and the run
            // still counts as a success.
            foreach (var statement in program.Statements)
                if (Execute(statement) == Flow.Return) break;
            return new ExecutionResult(true, []);
        }
        catch (SsException fault)
        {
            // Attach normally sets the span at the throw site; the fallbacks are the first
            // statement's span, then an empty default span.
            var span = fault.Span ?? program.Statements.FirstOrDefault()?.Span ?? default;
            // The trace recorded by Attach is preferred, because by now CallFunction's finally
            // blocks have popped every callee frame, and Trace(span) would see only "main".
            return new ExecutionResult(false, [new RuntimeDiagnostic(fault.Code, fault.Message, span, fault.Trace ?? Trace(span))]);
        }
        finally
        {
            // Runs even when a host exception is leaving, so no file stays open after Execute.
            foreach (var file in openFiles)
            {
                // A close error is ignored so that the remaining files still close and the outcome
                // of the run is not replaced.
                try { file.Close(); }
                catch (IOException) { }
            }
            openFiles.Clear();
            // Releases the OpenCL owner after the files are closed.
            openCl.Dispose();
        }
    }

    /// <summary>
    /// Recursive walk over every statement kind that can contain statements; a null child (missing
    /// else, catch or finally) matches no case and is ignored.
    /// </summary>
    private void Register(BoundStatement? statement)
    {
        switch (statement)
        {
            // A function's body is searched too, so functions declared inside functions get
            // entries in the map.
            case BoundFunctionDeclaration item: functions[item.Function] = item; Register(item.Body); break;
            case BoundBlock item: foreach (var inner in item.Statements) Register(inner); break;
            case BoundIf item: Register(item.ThenBlock); Register(item.ElseStatement); break;
            case BoundWhile item: Register(item.Body); break;
            case BoundFor item: Register(item.Body); break;
            case BoundCStyleFor item: Register(item.Body); break;
            case BoundSwitch item: foreach (var arm in item.Arms) Register(arm.Body); break;
            case BoundTry item: Register(item.Body); Register(item.CatchBody); Register(item.FinallyBody); break;
            case BoundGpuBlock item: Register(item.Body); break;
            case BoundResourceScope item: Register(item.Body); break;
        }
    }

    /// <summary>
    /// The fault carries no span yet; the innermost Execute or Evaluate filter supplies it through
    /// Attach.
    /// </summary>
    private static SsException Fault(string code, string message) => new(code, message);

    /// <summary>
    /// Gives a fault the span of the innermost running node and the stack at that moment; always
    /// false (used as an exception filter).
    /// </summary>
    private bool Attach(SsException fault, SourceSpan span)
    {
        // Only the first filter to see the fault sets span and trace, which keeps the innermost
        // node. Because exception filters run before the stack unwinds, frames still holds the
        // callee frames at this point, so the trace matches the moment of the throw.
        if (fault.Span is null)
        {
            fault.Span = span;
            fault.Trace = Trace(span);
        }
        // Returning false makes the filter decline, so the exception keeps propagating untouched
        // and the catch block never runs.
        return false;
    }

    private List<RuntimeStackFrame> Trace(SourceSpan span)
    {
        // Innermost frame first, down to "main".
        var trace = new List<RuntimeStackFrame>(frames.Count);
        for (var index = frames.Count - 1; index >= 0; index--)
        {
            // The running frame reports the faulting span; each lower frame reports the call site
            // stored in the frame above it, which is where that frame made its call. Example: main
            // calls f at span A and f faults at B; frames are [main, f], giving f→B and
            // main→frames[1].CallSite = A.
            var at = index == frames.Count - 1 ? span : frames[index + 1].CallSite;
            // Only the source name of each position is kept in the trace entry.
            trace.Add(new RuntimeStackFrame(at.Start?.SourceName));
        }
        return trace;
    }

    private Frame Current => frames[^1];

    /// <summary>
    /// The variables of the frame that holds a variable, and its value: the current frame, the
    /// global one, then callers (nested functions); null when none does.
    /// </summary>
    private Dictionary<VariableSymbol, object?>? Owner(VariableSymbol variable, out object? value)
    {
        // Lookup order: current frame, then the global frame, then callers from nearest to
        // farthest; frames[0] and the current frame are left out of the loop because they were
        // already checked.
        if (Current.Variables.TryGetValue(variable, out value)) return Current.Variables;
        if (frames[0].Variables.TryGetValue(variable, out value)) return frames[0].Variables;
        for (var index = frames.Count - 2; index > 0; index--)
            if (frames[index].Variables.TryGetValue(variable, out value)) return frames[index].Variables;
        // No frame holds it: Get falls back to the type's default and Set creates it in the
        // current frame.
        return null;
    }

    /// <summary>
    /// Reading a variable no frame holds yields Default of its type instead of a fault.
    /// </summary>
    private object? Get(VariableSymbol variable) => Owner(variable, out var value) is null ? Default(variable.ResolvedType) : value;

    /// <summary>
    /// Writes go to the frame that already holds the variable, so assigning a global inside a
    /// function changes the global. Every stored value passes through Prepare.
    /// </summary>
    private void Set(VariableSymbol variable, object? value) => (Owner(variable, out _) ?? Current.Variables)[variable] = Prepare(value, variable.ResolvedType);

    /// <summary>
    /// What a store does to a value: copies structs, widens numbers to the target type, gives reals
    /// the target's unit.
    /// </summary>
    private static object? Prepare(object? value, TypeSymbol? type)
    {
        // Case order matters: struct copying is checked first, then numeric widening, then unit
        // handling; any other value is stored as is.
        switch (value)
        {
            // Structs have value semantics: storing one copies it, so later changes through the
            // new location do not reach the source.
            case ObjectValue { IsStruct: true } item: return item.Copy();
            // Example: storing int 3 into a floating variable stores 3.0.
            case int or long when type is not null && IsFloating(type): return Values.ToDouble(value);
            case int item when type?.Kind == SemanticType.Long: return (long)item;
            // Same dimension but a different unit: only the unit tag changes to the target's
            // preferred unit, and the stored number stays as it is.
            case Quantity item when type is { Kind: SemanticType.Real, PreferredUnit: { } unit } && unit != item.Unit && unit.Dimension == item.Dimension:
                return item with { Unit = unit };
            // A plain number stored into a real gets the real type's dimension and preferred unit.
            case int or long or double when type?.Kind == SemanticType.Real: return new Quantity(Values.ToDouble(value), type.Dimension, type.PreferredUnit);
            default: return value;
        }
    }

    private static bool IsFloating(TypeSymbol type) => type.IsNumeric && !type.IsInteger;

    /// <summary>
    /// The value a variable or field of this type holds before it is assigned.
    /// </summary>
    private object? Default(TypeSymbol type) => type.Kind switch
    {
        SemanticType.Int or SemanticType.Short or SemanticType.Byte or SemanticType.SByte or SemanticType.UShort => 0,
        SemanticType.Long or SemanticType.UInt or SemanticType.ULong => 0L,
        _ when IsFloating(type) => 0.0,
        SemanticType.Bool => false,
        SemanticType.String => "",
        SemanticType.Real => new Quantity(0, type.Dimension, type.PreferredUnit),
        SemanticType.Array => new SeqValue(SeqKind.Array, [], type),
        SemanticType.List => new SeqValue(SeqKind.List, [], type),
        SemanticType.Set => new SeqValue(SeqKind.Set, [], type),
        SemanticType.Vector => new SeqValue(SeqKind.Vector, [], type),
        SemanticType.Matrix => new SeqValue(SeqKind.Matrix, [], type),
        SemanticType.Tuple => new TupleValue(type.ElementTypes.Select(Default).ToArray()),
        SemanticType.UserType when type.UserType is { Kind: UserTypeKind.Struct } user => NewObject(user, type),
        SemanticType.UserType when type.UserType is { Kind: UserTypeKind.Enum, EnumMembers.Count: > 0 } user => new EnumValue(user, user.EnumMembers[0]),
        _ => null,
    };

    private Flow Execute(BoundStatement statement)
    {
        // Blocks themselves are not reported to the observer; their statements are, one by one.
        if (observer is not null && statement is not BoundBlock) Notify(statement);
        try
        {
            return ExecuteCore(statement);
        }
        catch (SsException fault) when (Attach(fault, statement.Span))
        {
            throw;
        }
    }

    private Flow ExecuteCore(BoundStatement statement)
    {
        switch (statement)
        {
            case BoundVariableDeclaration item:
                // A declaration writes into the current frame, not through Set, so it shadows an
                // outer variable of the same symbol instead of overwriting it.
                Current.Variables[item.Variable] = Prepare(Evaluate(item.Initializer), item.Variable.ResolvedType);
                return Flow.Normal;
            case BoundDestructuringDeclaration item:
                // The parts run through ExecuteCore, not Execute, so they are not reported to the
                // observer separately and a fault inside them is tagged with the whole statement's
                // span.
                foreach (var declaration in item.Declarations) ExecuteCore(declaration);
                return Flow.Normal;
            case BoundAssignment item:
                // Set finds the owning frame and prepares the value for the variable's type.
                Set(item.Variable, Evaluate(item.Expression));
                return Flow.Normal;
            case BoundExpressionStatement item:
                Evaluate(item.Expression);
                return Flow.Normal;
            case BoundBlock item:
                return ExecuteBlock(item);
            case BoundIf item:
                // The condition is converted with Values.ToBool; only the branch that is chosen
                // runs.
                if (Values.ToBool(Evaluate(item.Condition))) return Execute(item.ThenBlock);
                return item.ElseStatement is null ? Flow.Normal : Execute(item.ElseStatement);
            case BoundWhile item:
                while (Values.ToBool(Evaluate(item.Condition)))
                {
                    var flow = Execute(item.Body);
                    if (flow == Flow.Break) break;
                    // Return passes upward to the enclosing function; Continue falls through to
                    // the next test of the condition.
                    if (flow == Flow.Return) return flow;
                }
                return Flow.Normal;
            case BoundFor item:
                return ExecuteFor(item);
            case BoundCStyleFor item:
                // The initializer declares into the current frame, where the condition, body and
                // increment can see it.
                if (item.Initializer is not null) Execute(item.Initializer);
                while (Values.ToBool(Evaluate(item.Condition)))
                {
                    var flow = Execute(item.Body);
                    if (flow == Flow.Break) break;
                    if (flow == Flow.Return) return flow;
                    // Continue still runs the increment; only Break and Return skip it.
                    if (item.Increment is not null) Execute(item.Increment);
                }
                // A loop variable declared by the initializer leaves the frame after the loop ends
                // by its condition or by break.
                if (item.Initializer is BoundVariableDeclaration initializer) Current.Variables.Remove(initializer.Variable);
                return Flow.Normal;
            case BoundSwitch item:
                return ExecuteSwitch(item);
            case BoundLoopControl item:
                return item.IsBreak ? Flow.Break : Flow.Continue;
            case BoundReturn item:
                // No value gives null, one value is returned as is, and several values are packed
                // into a TupleValue in order.
                returnValue = item.Values.Count switch
                {
                    0 => null,
                    1 => Evaluate(item.Values[0]),
                    _ => new TupleValue(item.Values.Select(Evaluate).ToArray()),
                };
                return Flow.Return;
            case BoundIndexAssignment item:
                // Target, index and value are evaluated in that order, and the value is prepared
                // for the target's element type before it is stored.
                StoreIndex(Evaluate(item.Target), Evaluate(item.Index), Prepare(Evaluate(item.Value), item.Target.ResolvedType.ElementType), item.Span);
                return Flow.Normal;
            case BoundFieldAssignment item:
                // The target is evaluated before the value; fields are addressed by name, so this
                // indexer assignment adds a key when the name is not already there.
                if (Evaluate(item.Target) is not ObjectValue target) throw Fault("SS4003", "Cannot set '" + item.Field.Name + "' on a null value.");
                target.Fields[item.Field.Name] = Prepare(Evaluate(item.Value), item.Field.Type);
                return Flow.Normal;
            case BoundTry item:
                return ExecuteTry(item);
            case BoundThrow item:
                // Code and message are evaluated only when present and turned into text with
                // Values.Display; the defaults are SS4000 and "Exception thrown.".
                var code = item.Code is null ? "SS4000" : Values.Display(Evaluate(item.Code));
                var message = item.Message is null ? "Exception thrown." : Values.Display(Evaluate(item.Message));
                // The span of the throw statement is attached by Execute's filter around this
                // call.
                throw Fault(code, message);
            case BoundGpuBlock item:
                return ExecuteGpu(item);
            case BoundResourceScope item:
                // Declared through ExecuteCore, so the resource variable goes into the current
                // frame.
                ExecuteCore(item.Declaration);
                try
                {
                    return ExecuteBlock(item.Body);
                }
                finally
                {
                    // Runs on normal exit, return and fault alike: the variable leaves the frame
                    // and, when it holds a FileValue, the file is closed.
                    if (Current.Variables.Remove(item.Declaration.Variable, out var resource) && resource is FileValue file) CloseFile(file);
                }
            // Declarations do nothing at run time: functions were registered when the interpreter
            // was built.
            case BoundFunctionDeclaration or BoundUserTypeDeclaration or BoundUnitDeclaration:
                return Flow.Normal;
            default:
                throw Fault("SS4000", "The statement " + statement.GetType().Name + " cannot run.");
        }
    }

    /// <summary>
    /// Runs a block; variables it declares leave the frame when it ends.
    /// </summary>
    private Flow ExecuteBlock(BoundBlock block)
    {
        var flow = Flow.Normal;
        var statements = block.Statements;
        // Stops at the first statement whose flow is not Normal and returns that flow.
        for (var index = 0; index < statements.Count && flow == Flow.Normal; index++) flow = Execute(statements[index]);
        var variables = Current.Variables;
        // Removes every variable the block declares, including ones whose declarations were never
        // reached (Remove then does nothing). This cleanup runs only when the loop above finishes
        // without an exception.
        for (var index = 0; index < statements.Count; index++)
        {
            if (statements[index] is BoundVariableDeclaration declaration) variables.Remove(declaration.Variable);
            else if (statements[index] is BoundDestructuringDeclaration destructuring)
                foreach (var part in destructuring.Declarations) variables.Remove(part.Variable);
        }
        return flow;
    }

    private Flow ExecuteFor(BoundFor loop)
    {
        // The collection is evaluated once before the first pass; a string yields one-character
        // strings.
        var items = Evaluate(loop.Collection) switch
        {
            RangeValue range => Elements(range),
            SeqValue sequence => Elements(sequence.Items),
            string text => text.Select(character => (object?)character.ToString()),
            null => throw Fault("SS4003", "Cannot iterate over a null value."),
            var other => throw Fault("SS4010", "Cannot iterate over a value of type " + Values.TypeText(other) + "."),
        };
        // The frame's dictionary is taken once, so the loop variable lives in the frame where the
        // loop runs.
        var variables = Current.Variables;
        try
        {
            foreach (var item in items)
            {
                // Each item passes through Values.CopyIfStruct before it is bound to the loop
                // variable.
                variables[loop.Variable] = Values.CopyIfStruct(item);
                var flow = Execute(loop.Body);
                if (flow == Flow.Break) break;
                if (flow == Flow.Return) return flow;
            }
            return Flow.Normal;
        }
        finally
        {
            // The loop variable leaves the frame however the loop ends, a fault included.
            variables.Remove(loop.Variable);
        }
    }

    private static IEnumerable<object?> Elements(RangeValue range)
    {
        // Example: 1..3 yields 1 and 2, 1..=3 yields 1, 2 and 3; when start is past end, nothing
        // is yielded. Each value is boxed by range.Box.
        for (var value = range.Start; range.IsInclusive ? value <= range.End : value < range.End; value++) yield return range.Box(value);
    }

    /// <summary>
    /// A list's elements by index, so that elements the loop body appends are visited too.
    /// </summary>
    private static IEnumerable<object?> Elements(List<object?> items)
    {
        // Count is read again on each step, so elements added by the body are visited; an element
        // removed before the current index shifts which item comes next.
        for (var index = 0; index < items.Count; index++) yield return items[index];
    }

    private Flow ExecuteSwitch(BoundSwitch statement)
    {
        // The subject is evaluated once; labels are evaluated lazily, in order, until one matches.
        var value = Evaluate(statement.Expression);
        BoundSwitchArm? chosen = null;
        foreach (var arm in statement.Arms)
        {
            // An arm without a label is kept as the fallback (the first such arm wins), but the
            // labelled arms after it are still tested.
            if (arm.Label is null) { chosen ??= arm; continue; }
            if (Matches(value, Evaluate(arm.Label))) { chosen = arm; break; }
        }
        // No label matched and there is no fallback arm: nothing runs.
        if (chosen is null) return Flow.Normal;
        var flow = Execute(chosen.Body);
        // Break only leaves the switch; Continue and Return pass upward to the enclosing loop or
        // function.
        return flow == Flow.Break ? Flow.Normal : flow;
    }

    /// <summary>
    /// An integer value against a range label is tested against the bounds; every other pair uses
    /// Values.AreEqual. Example: 5 matches 1..=5 but not 1..5.
    /// </summary>
    private static bool Matches(object? value, object? label) =>
        label is RangeValue range && value is int or long
            ? Values.ToLong(value) >= range.Start && (range.IsInclusive ? Values.ToLong(value) <= range.End : Values.ToLong(value) < range.End)
            : Values.AreEqual(value, label);

    private Flow ExecuteTry(BoundTry statement)
    {
        Flow flow;
        SsException? pending = null;
        try
        {
            // Only SsException is caught below; host exceptions leave without running the finally
            // body.
            flow = ExecuteBlock(statement.Body);
        }
        catch (SsException fault)
        {
            flow = Flow.Normal;
            // With no catch body the fault is held until the finally body has run, and then
            // rethrown.
            pending = fault;
            if (statement.CatchBody is not null)
            {
                pending = null;
                // The code and message variables exist in the current frame only while the catch
                // body runs.
                if (statement.CodeVariable is not null) Current.Variables[statement.CodeVariable] = fault.Code;
                if (statement.MessageVariable is not null) Current.Variables[statement.MessageVariable] = fault.Message;
                try
                {
                    flow = ExecuteBlock(statement.CatchBody);
                }
                catch (SsException inner)
                {
                    // A fault raised inside the catch body is held the same way and rethrown after
                    // the finally body.
                    pending = inner;
                }
                finally
                {
                    if (statement.CodeVariable is not null) Current.Variables.Remove(statement.CodeVariable);
                    if (statement.MessageVariable is not null) Current.Variables.Remove(statement.MessageVariable);
                }
            }
        }
        if (statement.FinallyBody is not null)
        {
            var finallyFlow = ExecuteBlock(statement.FinallyBody);
            // A break, continue or return from the finally body takes precedence, and any pending
            // fault is dropped.
            if (finallyFlow != Flow.Normal) return finallyFlow;
        }
        // Rethrows with its original stack trace; span and trace were already set by Attach when
        // it was first thrown.
        if (pending is not null) ExceptionDispatchInfo.Throw(pending);
        return flow;
    }

    private Flow ExecuteGpu(BoundGpuBlock block)
    {
        // Without project GPU options the defaults apply.
        var options = program.GpuOptions ?? GpuExecutionOptions.Default;
        var reason = openCl.UnavailableReason;
        // A fallback of "error" (compared ignoring case) turns the missing accelerator into fault
        // SS4007.
        if (string.Equals(options.Fallback, "error", StringComparison.OrdinalIgnoreCase))
            throw Fault("SS4007", "The GPU region cannot run on an accelerator: " + Clause(reason) + ", and the project's GPU fallback is \"error\".");
        // Whenever no fault is raised, the record reports a sequential CPU run; a backend of
        // "auto" is reported as "opencl".
        LastGpuExecution = new GpuExecutionRecord("cpu", false,
            "The GPU region ran sequentially on the CPU because " + Clause(reason) + ".",
            string.Equals(options.Backend, "auto", StringComparison.OrdinalIgnoreCase) ? "opencl" : options.Backend,
            options.Device, reason, 1);
        // The region's body then runs as an ordinary block in the current frame.
        return ExecuteBlock(block.Body);
    }

    /// <summary>
    /// Lower-cases the first character and drops trailing periods so a sentence fits mid-message;
    /// it needs at least one character.
    /// </summary>
    private static string Clause(string sentence) => char.ToLowerInvariant(sentence[0]) + sentence[1..].TrimEnd('.');

    private object? Evaluate(BoundExpression expression)
    {
        try
        {
            return EvaluateCore(expression);
        }
        catch (SsException fault) when (Attach(fault, expression.Span))
        {
            throw;
        }
    }

    private object? EvaluateCore(BoundExpression expression)
    {
        switch (expression)
        {
            case BoundLiteral item: return item.Value;
            // Quantity literals hold their coherent value; the type supplies the dimension and
            // unit tag.
            case BoundQuantityLiteral item: return new Quantity(item.CoherentValue, item.ResolvedType.Dimension, item.ResolvedType.PreferredUnit);
            case BoundVariable item: return Get(item.Variable);
            case BoundBinary item: return EvaluateBinary(item);
            case BoundUnary item: return EvaluateUnary(item);
            // Arguments are evaluated left to right before the call.
            case BoundFunctionCall item: return CallFunction(item.Function, item.Arguments.Select(Evaluate).ToArray(), item.Span);
            case BoundConversion item: return Convert(Evaluate(item.Expression), item.ResolvedType);
            case BoundIndex item: return Index(Evaluate(item.Target), Evaluate(item.Index), item.Span);
            case BoundFieldAccess item:
                return Evaluate(item.Target) switch
                {
                    ObjectValue target => target.Fields.GetValueOrDefault(item.Field.Name),
                    null => throw Fault("SS4003", "Cannot read '" + item.Field.Name + "' of a null value."),
                    var other => throw Fault("SS4010", "A value of type " + Values.TypeText(other) + " has no field '" + item.Field.Name + "'."),
                };
            case BoundIncrement item:
            {
                // Postfix behaviour: the value before the change is returned, and Set stores the
                // new one through Prepare.
                var old = Get(item.Variable);
                var step = item.IsIncrement ? 1 : -1;
                Set(item.Variable, old switch
                {
                    int value => value + step,
                    long value => value + step,
                    double value => value + step,
                    null => throw Fault("SS4003", "Cannot increment a null value."),
                    _ => throw Fault("SS4010", "Cannot increment a value of type " + Values.TypeText(old) + "."),
                });
                return old;
            }
            case BoundArray item: return MakeArray(item);
            case BoundRange item:
            {
                // Both bounds are converted to long; the range is marked long when either bound
                // was a long, which range.Box uses when it yields values.
                var start = Evaluate(item.Start);
                var end = Evaluate(item.End);
                return new RangeValue(Values.ToLong(start), Values.ToLong(end), item.IsInclusive, start is long || end is long);
            }
            case BoundSlice item: return Slice(Evaluate(item.Target), Evaluate(item.Range));
            case BoundEnumValue item: return new EnumValue(item.Declaration, item.Name);
            case BoundObjectCreation item:
            {
                // Arguments are evaluated before the object is created, so they run before the
                // field initializers in NewObject.
                var arguments = item.Arguments.Select(Evaluate).ToList();
                var created = NewObject(item.Declaration, item.ResolvedType);
                // The constructor gets the new object as its first argument; the expression's
                // value is the object, not the constructor's return value.
                if (item.Constructor is not null) CallFunction(item.Constructor, [created, .. arguments], item.Span);
                return created;
            }
            case BoundPropertyAccess item: return Property(Evaluate(item.Target), item.Name);
            case BoundInterfaceCall item:
            {
                var receiver = Evaluate(item.Receiver);
                // Deferred: the arguments are evaluated only in the call below, after the receiver
                // passed its null check and the method was found.
                var arguments = item.Arguments.Select(Evaluate);
                if (receiver is not ObjectValue target) throw Fault("SS4003", "Cannot call '" + item.Member.Name + "' on a null value.");
                var method = FindMethod(target.Type, item.Member.Name)
                    ?? throw Fault("SS4010", "Type '" + target.Type.Name + "' does not implement '" + item.Member.Name + "'.");
                return CallFunction(method, [receiver, .. arguments], item.Span);
            }
            case BoundConditionalAccess item:
            {
                var target = Evaluate(item.Target);
                // A null target or a failed Result short-circuits the whole access to null.
                if (target is null or ResultValue { IsSuccess: false }) return null;
                // A successful Result is unwrapped; the access expression then reads the value
                // through this variable.
                Current.Variables[item.Variable] = target is ResultValue result ? result.Value : target;
                return Evaluate(item.Access);
            }
            case BoundDelegateCall item:
            {
                var target = Evaluate(item.Target);
                var arguments = item.Arguments.Select(Evaluate).ToArray();
                return target switch
                {
                    FunctionSymbol function => CallFunction(function, arguments, item.Span),
                    null => throw Fault("SS4003", "Cannot call a null function value."),
                    _ => throw Fault("SS4010", "A value of type " + Values.TypeText(target) + " cannot be called."),
                };
            }
            case BoundSwitchExpression item:
            {
                var value = Evaluate(item.Expression);
                foreach (var arm in item.Arms)
                {
                    // An arm matches by type pattern, by value pattern, or unconditionally when it
                    // has neither.
                    var matched = arm.PatternType is not null ? IsInstance(value, arm.PatternType)
                        : arm.Pattern is null || Matches(value, Evaluate(arm.Pattern));
                    if (!matched) continue;
                    if (arm.DeclarationVariable is not null) Current.Variables[arm.DeclarationVariable] = value;
                    return Evaluate(arm.Value);
                }
                // Unlike the switch statement, the switch expression faults when no arm matches.
                throw Fault("SS4000", "No switch arm matches the value " + Values.Display(value, 20) + ".");
            }
            case BoundPrintCall item:
                // Arguments are displayed, joined by single spaces, and ended with "\n" rather
                // than the platform newline.
                output.Write(string.Join(" ", item.Arguments.Select(argument => Values.Display(Evaluate(argument)))) + "\n");
                return null;
            case BoundMathCall item: return MathCall(item.Operation, Evaluate(item.Argument), item.ResolvedType);
            case BoundCollectionCall item: return CollectionCall(item.Operation, item.Arguments.Select(Evaluate).ToArray(), item.ResolvedType);
            case BoundQuantityCall item:
            {
                // The quantity's coherent value; InUnit converts it into the requested unit.
                var value = Values.ToDouble(Evaluate(item.Quantity));
                return item.Operation == QuantityOperation.InUnit && item.Unit is not null ? item.Unit.FromCoherent(value) : value;
            }
            case BoundIoCall item: return IoCall(item.Operation, item.Arguments.Select(Evaluate).ToArray());
            case BoundDataCall item: return DataCall(item.Operation, item.Arguments.Select(Evaluate).ToArray());
            case BoundHeterogeneousCall item: return HeterogeneousCall(item.Operation, item.Arguments.Select(Evaluate).ToArray(), item.ResolvedType);
            // The count query returns the device count; the other query returns whether there is
            // at least one device.
            case BoundGpuQuery item: return item.Operation == GpuQueryOperation.GpuDeviceCount ? openCl.DeviceCount : openCl.DeviceCount > 0;
            case BoundJacobianCall item: return Jacobian(item);
            case BoundNonlinearSolveCall item: return NonlinearSolve(item);
            case BoundError:
                throw Fault("SS4000", "This expression could not be compiled.");
            default:
                throw Fault("SS4000", "The expression " + expression.GetType().Name + " cannot run.");
        }
    }

    private object? MakeArray(BoundArray array)
    {
        var type = array.ResolvedType;
        // Tuple literals prepare each element for its own element type; elements past the declared
        // types get a null target and are only struct-copied.
        if (type.Kind is SemanticType.Tuple or SemanticType.ValueTuple)
            return new TupleValue(array.Elements.Select((element, index) => Prepare(Evaluate(element), index < type.ElementTypes.Count ? type.ElementTypes[index] : null)).ToArray());
        var made = new SeqValue(KindOf(type), new List<object?>(array.Elements.Count), type);
        // Each element is prepared for the collection's element type and appended through
        // SeqValue.Add.
        foreach (var element in array.Elements) made.Add(Prepare(Evaluate(element), type.ElementType));
        return made;
    }

    /// <summary>
    /// Any kind not listed here, Tensor included, becomes Array.
    /// </summary>
    private static SeqKind KindOf(TypeSymbol type) => type.Kind switch
    {
        SemanticType.List => SeqKind.List,
        SemanticType.Set => SeqKind.Set,
        SemanticType.Vector => SeqKind.Vector,
        SemanticType.Matrix => SeqKind.Matrix,
        _ => SeqKind.Array,
    };

    private ObjectValue NewObject(UserTypeSymbol type, TypeSymbol? staticType)
    {
        var chain = new List<UserTypeSymbol>();
        // Builds the inheritance chain root first, so base members are initialized before derived
        // ones and a derived member with the same name overwrites the base entry.
        for (var current = type; current is not null; current = current.BaseType) chain.Insert(0, current);
        var fields = new Dictionary<string, object?>();
        foreach (var declaring in chain)
            foreach (var member in declaring.Fields.Cast<MemberSymbol>().Concat(declaring.Properties).Concat(declaring.Events))
                if (!member.IsStatic)
                    fields[member.Name] = member.Initializer is null ? Default(member.Type) : Prepare(Evaluate(member.Initializer), member.Type);
        return new ObjectValue(type, staticType, fields);
    }

    private object? Property(object? target, string name)
    {
        switch (target)
        {
            // For Name, a user type gives its bare name; any other type, and FullName, give
            // type.ToString().
            case TypeSymbol type when name is "Name" or "FullName":
                return name == "Name" && type.UserType is not null ? type.UserType.Name : type.ToString();
            case SeqValue sequence:
                var shape = new List<object?>();
                // The shape follows first elements downward and stops at a non-sequence or empty
                // level. Example: [[1,2,3],[4,5,6]] gives shape [2,3] and rank 2; [] gives [0].
                for (object? level = sequence; level is SeqValue items; level = items.Items.Count > 0 ? items.Items[0] : null) shape.Add(items.Items.Count);
                // A matrix always reports two dimensions: an empty matrix gives shape [0,0].
                if (sequence.Kind == SeqKind.Matrix && shape.Count < 2) shape.Add(0);
                return name switch
                {
                    "Rank" => shape.Count,
                    "Shape" => new SeqValue(SeqKind.Array, shape, TypeSymbol.Array(TypeSymbol.Int)),
                    "Rows" => shape[0],
                    "Columns" => shape.Count > 1 ? shape[1] : 0,
                    _ => throw Fault("SS4010", "Containers have no property '" + name + "'."),
                };
            case null: throw Fault("SS4003", "Cannot read '" + name + "' of a null value.");
            default: throw Fault("SS4010", "A value of type " + Values.TypeText(target) + " has no property '" + name + "'.");
        }
    }

    private object? EvaluateBinary(BoundBinary binary)
    {
        switch (binary.OperatorKind)
        {
            // && and || short-circuit: the right operand is evaluated only when it can change the
            // result.
            case TokenKind.AmpersandAmpersand: return Values.ToBool(Evaluate(binary.Left)) && Values.ToBool(Evaluate(binary.Right));
            case TokenKind.PipePipe: return Values.ToBool(Evaluate(binary.Left)) || Values.ToBool(Evaluate(binary.Right));
        }
        // All other operators evaluate both operands, left first.
        var left = Evaluate(binary.Left);
        var right = Evaluate(binary.Right);
        switch (binary.OperatorKind)
        {
            case TokenKind.EqualEqual: return Values.AreEqual(left, right);
            case TokenKind.NotEqual: return !Values.AreEqual(left, right);
            case TokenKind.Less: return Values.Compare(left, right) < 0;
            case TokenKind.LessEqual: return Values.Compare(left, right) <= 0;
            case TokenKind.Greater: return Values.Compare(left, right) > 0;
            case TokenKind.GreaterEqual: return Values.Compare(left, right) >= 0;
        }
        return Arithmetic(binary.OperatorKind, left, right, binary.ResolvedType);
    }

    private static object? Arithmetic(TokenKind op, object? left, object? right, TypeSymbol type)
    {
        // Concatenation is checked before the null check, so a string plus null concatenates the
        // Display text of both operands.
        if (op == TokenKind.Plus && (left is string || right is string)) return Values.Display(left) + Values.Display(right);
        if (left is null || right is null) throw Fault("SS4003", "An operand of '" + OperatorText(op) + "' is null.");
        // Any quantity operand, or a real result type, goes to QuantityArithmetic.
        if (left is Quantity || right is Quantity || type.Kind == SemanticType.Real) return QuantityArithmetic(op, left, right, type);
        // + on two sequences gives a new sequence with the left operand's kind and type.
        if (op == TokenKind.Plus && left is SeqValue first && right is SeqValue second)
            return new SeqValue(first.Kind, [.. first.Items, .. second.Items], first.Type);
        if (!Values.IsNumber(left) || !Values.IsNumber(right))
            throw Fault("SS4010", "Operator '" + OperatorText(op) + "' cannot combine " + Values.TypeText(left) + " and " + Values.TypeText(right) + ".");
        if (op == TokenKind.Caret)
        {
            // A double, a floating result type or a negative exponent gives a double: 2 ^ -1 =
            // 0.5.
            if (left is double || right is double || IsFloating(type) || Values.ToLong(right) < 0) return Math.Pow(Values.ToDouble(left), Values.ToDouble(right));
            var power = IntegerPower(Values.ToLong(left), Values.ToLong(right));
            // An int result wraps: 2 ^ 31 is 2147483648 as a long and -2147483648 as an int.
            return left is long || right is long || type.Kind == SemanticType.Long ? power : (object)unchecked((int)power);
        }
        // Int arithmetic wraps, so int.MaxValue + 1 gives int.MinValue. Division and remainder
        // truncate toward zero (-7 / 2 = -3, -7 % 2 = -1); a divisor of -1 is handled apart
        // because .NET throws on int.MinValue / -1 and int.MinValue % -1.
        if (left is int a && right is int b)
        {
            return op switch
            {
                TokenKind.Plus => unchecked(a + b),
                TokenKind.Minus => unchecked(a - b),
                TokenKind.Star => unchecked(a * b),
                TokenKind.Slash => b == 0 ? throw DivideByZero() : b == -1 ? unchecked(-a) : a / b,
                TokenKind.Percent => b == 0 ? throw DivideByZero() : b == -1 ? 0 : a % b,
                _ => throw Fault("SS4010", "Operator '" + OperatorText(op) + "' cannot combine int values."),
            };
        }
        // With no double operand, int and long mix as long, with the same wrapping and the same
        // divisor rules.
        if (left is not double && right is not double)
        {
            long x = Values.ToLong(left), y = Values.ToLong(right);
            return op switch
            {
                TokenKind.Plus => unchecked(x + y),
                TokenKind.Minus => unchecked(x - y),
                TokenKind.Star => unchecked(x * y),
                TokenKind.Slash => y == 0 ? throw DivideByZero() : y == -1 ? unchecked(-x) : x / y,
                TokenKind.Percent => y == 0 ? throw DivideByZero() : y == -1 ? 0L : x % y,
                _ => throw Fault("SS4010", "Operator '" + OperatorText(op) + "' cannot combine long values."),
            };
        }
        // Doubles follow IEEE rules: division by zero gives infinity or NaN, not a fault.
        double l = Values.ToDouble(left), r = Values.ToDouble(right);
        return op switch
        {
            TokenKind.Plus => l + r,
            TokenKind.Minus => l - r,
            TokenKind.Star => l * r,
            TokenKind.Slash => l / r,
            TokenKind.Percent => l % r,
            _ => throw Fault("SS4010", "Operator '" + OperatorText(op) + "' cannot combine double values."),
        };
    }

    private static SsException DivideByZero() => Fault("SS4001", "Integer division by zero.");

    private static long IntegerPower(long value, long exponent)
    {
        // Square-and-multiply: 3 ^ 5 (binary 101) takes result 3, then value 9, then 81, then
        // result 243. Exponent 0 gives 1, and overflow wraps.
        long result = 1;
        unchecked
        {
            for (; exponent > 0; exponent >>= 1, value *= value)
                if ((exponent & 1) != 0) result *= value;
        }
        return result;
    }

    private static object QuantityArithmetic(TokenKind op, object left, object right, TypeSymbol type)
    {
        // Only quantities and plain numbers take part in arithmetic on quantities.
        if (!IsQuantityOperand(left) || !IsQuantityOperand(right))
            throw Fault("SS4010", "Operator '" + OperatorText(op) + "' cannot combine " + Values.TypeText(left) + " and " + Values.TypeText(right) + ".");
        double l = Values.ToDouble(left), r = Values.ToDouble(right);
        // Plain numbers count as dimensionless.
        Dimension ld = (left as Quantity)?.Dimension ?? Dimension.None, rd = (right as Quantity)?.Dimension ?? Dimension.None;
        // + and - keep the left dimension unless it is none; * and / combine dimensions; % keeps
        // the left dimension; ^ raises the dimension to the exponent cast to int, so 2.5 acts as
        // 2.
        var (value, dimension) = op switch
        {
            TokenKind.Plus => (l + r, ld.IsNone ? rd : ld),
            TokenKind.Minus => (l - r, ld.IsNone ? rd : ld),
            TokenKind.Star => (l * r, ld * rd),
            TokenKind.Slash => (l / r, ld / rd),
            TokenKind.Percent => (l % r, ld),
            TokenKind.Caret => (Math.Pow(l, r), ld.Power((int)r)),
            _ => throw Fault("SS4010", "Operator '" + OperatorText(op) + "' cannot combine reals."),
        };
        // A dimensionless result whose type is not real is returned as a plain double, e.g. length
        // / length.
        if (type.Kind != SemanticType.Real && dimension.IsNone) return value;
        // The unit is the type's preferred unit when its dimension matches, else the left
        // operand's unit, else the right's, else none.
        var unit = type.Kind == SemanticType.Real && type.PreferredUnit?.Dimension == dimension ? type.PreferredUnit
            : left is Quantity { Unit: { } lu } && lu.Dimension == dimension ? lu
            : right is Quantity { Unit: { } ru } && ru.Dimension == dimension ? ru : null;
        return new Quantity(value, dimension, unit);
    }

    private static bool IsQuantityOperand(object value) => value is Quantity or int or long or double;

    private static string OperatorText(TokenKind op) => op switch
    {
        TokenKind.Plus => "+", TokenKind.Minus => "-", TokenKind.Star => "*", TokenKind.Slash => "/",
        TokenKind.Percent => "%", TokenKind.Caret => "^", _ => op.ToString(),
    };

    private object? EvaluateUnary(BoundUnary unary)
    {
        // The operand is evaluated before the operator is checked.
        var operand = Evaluate(unary.Operand);
        switch (unary.OperatorKind)
        {
            case TokenKind.Bang or TokenKind.NotKeyword: return !Values.ToBool(operand);
            // Unary plus returns the operand unchanged, without conversion.
            case TokenKind.Plus: return operand;
            case TokenKind.Minus:
                return operand switch
                {
                    int value => unchecked(-value),
                    long value => unchecked(-value),
                    double value => -value,
                    Quantity value => value with { Value = -value.Value },
                    null => throw Fault("SS4003", "Cannot negate a null value."),
                    _ => throw Fault("SS4010", "Cannot negate a value of type " + Values.TypeText(operand) + "."),
                };
            default: throw Fault("SS4010", "Unknown unary operator " + unary.OperatorKind + ".");
        }
    }

    private static int CheckIndex(object? index, int count)
    {
        // Indexes are zero-based with no counting from the end; the value is checked as a long
        // before narrowing, so a huge long index is rejected rather than cut down. Example: index
        // 3 on length 3 gives SS4002.
        var value = Values.ToLong(index);
        if (value < 0 || value >= count) throw Fault("SS4002", "Index " + value + " is out of range for length " + count + ".");
        return (int)value;
    }

    private object? Index(object? target, object? index, SourceSpan span)
    {
        switch (target)
        {
            case SeqValue sequence: return sequence.Items[CheckIndex(index, sequence.Items.Count)];
            // A string element is returned as a one-character string.
            case string text: return text[CheckIndex(index, text.Length)].ToString();
            case TupleValue tuple: return tuple.Items[CheckIndex(index, tuple.Items.Length)];
            // Range elements are computed, not stored: (1..10)[2] is 3; the count is capped at
            // int.MaxValue.
            case RangeValue range: return range.Box(range.Start + CheckIndex(index, (int)Math.Min(range.Count, int.MaxValue)));
            case ObjectValue item when item.Type.AllIndexers.FirstOrDefault() is { } indexer:
                // Objects are indexed through their first indexer's getter, with the object as
                // receiver.
                return CallFunction(indexer.Getter, [item, index], span);
            case null: throw Fault("SS4003", "Cannot index a null value.");
            default: throw Fault("SS4010", "A value of type " + Values.TypeText(target) + " cannot be indexed.");
        }
    }

    private void StoreIndex(object? target, object? index, object? value, SourceSpan span)
    {
        switch (target)
        {
            case SeqValue sequence: sequence.Items[CheckIndex(index, sequence.Items.Count)] = value; break;
            // The first indexer that has a setter is used, which may not be the one Index reads
            // through.
            case ObjectValue item when item.Type.AllIndexers.FirstOrDefault(indexer => indexer.Setter is not null) is { } indexer:
                CallFunction(indexer.Setter!, [item, index, value], span);
                break;
            case null: throw Fault("SS4003", "Cannot index a null value.");
            // Strings, tuples and ranges cannot be assigned by index.
            default: throw Fault("SS4010", "Cannot assign an element of a value of type " + Values.TypeText(target) + ".");
        }
    }

    private static object? Slice(object? target, object? range)
    {
        if (range is not RangeValue bounds) throw Fault("SS4010", "A slice needs a range.");
        var count = target switch
        {
            SeqValue sequence => sequence.Items.Count,
            string text => text.Length,
            null => throw Fault("SS4003", "Cannot slice a null value."),
            _ => throw Fault("SS4010", "A value of type " + Values.TypeText(target) + " cannot be sliced."),
        };
        // An inclusive end counts one more: 1..=3 covers indexes 1 to 3 (length 3) and 1..3 covers
        // 1 and 2 (length 2).
        var end = bounds.IsInclusive ? bounds.End + 1 : bounds.End;
        // An empty slice, where start equals end, is allowed.
        if (bounds.Start < 0 || end > count || bounds.Start > end)
            throw Fault("SS4002", "The slice " + Values.Display(bounds) + " is out of range for length " + count + ".");
        int start = (int)bounds.Start, length = (int)(end - bounds.Start);
        // GetRange builds a new list, so adding or removing items in the slice does not change the
        // source; the elements themselves are shared.
        return target is SeqValue items ? new SeqValue(items.Kind, items.Items.GetRange(start, length), items.Type) : ((string)target).Substring(start, length);
    }

    private object? CallFunction(FunctionSymbol function, IReadOnlyList<object?> arguments, SourceSpan callSite)
    {
        // Instance methods of user types take their receiver as argument 0.
        var hasReceiver = function.DeclaringType is not null && !function.IsStatic;
        // Dynamic dispatch: when the receiver's runtime type differs from the declaring type, the
        // most derived method with the same simple name replaces the static target; if none is
        // found, the static target is kept. Constructors are never redispatched.
        if (hasReceiver && !function.IsConstructor && arguments.Count > 0)
        {
            if (arguments[0] is ObjectValue receiver)
                function = ReferenceEquals(receiver.Type, function.DeclaringType) ? function : FindMethod(receiver.Type, SimpleName(function)) ?? function;
            else if (arguments[0] is null && function.DeclaringType!.Kind != UserTypeKind.Struct)
                throw Fault("SS4003", "Cannot call '" + SimpleName(function) + "' on a null value.");
        }
        // External functions run without a frame or a depth check.
        if (function.IsExternal) return CallExternal(function, arguments);
        if (!functions.TryGetValue(function, out var declaration))
            throw Fault("SS4005", "The function '" + function.Name + "' has no body to run.");
        // The depth check happens before the frame is pushed.
        if (frames.Count > MaximumCallDepth || !RuntimeHelpers.TryEnsureSufficientExecutionStack())
            throw Fault("SS4004", "Stack overflow: the call depth exceeded " + MaximumCallDepth + " (calling '" + function.Name + "').");
        var frame = new Frame(function.Name, callSite);
        var parameters = function.Parameters;
        // Missing arguments get their parameter type's default.
        for (var index = 0; index < parameters.Count; index++)
        {
            var argument = index < arguments.Count ? arguments[index] : Default(parameters[index].ResolvedType);
            // The receiver is bound without Prepare, so a struct receiver is not copied and the
            // method's changes reach the caller's value; every other argument is prepared like a
            // store.
            frame.Variables[parameters[index]] = hasReceiver && index == 0 ? argument : Prepare(argument, parameters[index].ResolvedType);
        }
        frames.Add(frame);
        try
        {
            // A body that ends without a return yields null.
            if (ExecuteBlock(declaration.Body) != Flow.Return) return null;
            var result = returnValue;
            // Cleared so the field holds no value between calls.
            returnValue = null;
            return result;
        }
        finally
        {
            // Popped even when a fault passes through; Attach has already captured the trace by
            // then.
            frames.RemoveAt(frames.Count - 1);
        }
    }

    /// <summary>
    /// Example: a function named "Shape.Area" on a type named Shape gives "Area"; otherwise the
    /// text after the last dot, or the whole name when it has no dot.
    /// </summary>
    private static string SimpleName(FunctionSymbol function) =>
        function.DeclaringType is { } type && function.Name.StartsWith(type.Name + ".", StringComparison.Ordinal) ? function.Name[(type.Name.Length + 1)..]
        : function.Name[(function.Name.LastIndexOf('.') + 1)..];

    /// <summary>
    /// The most derived method named `name` (not a constructor) of the type or its bases.
    /// </summary>
    private FunctionSymbol? FindMethod(UserTypeSymbol type, string name)
    {
        // Cached per runtime type and name.
        if (dispatchCache.TryGetValue((type, name), out var cached)) return cached;
        FunctionSymbol? found = null;
        for (var current = type; current is not null && found is null; current = current.BaseType)
            found = current.Methods.FirstOrDefault(method => !method.IsConstructor && !method.IsStatic && SimpleName(method) == name);
        return dispatchCache[(type, name)] = found;
    }

    private object? Convert(object? value, TypeSymbol type)
    {
        switch (type.Kind)
        {
            case SemanticType.Optional:
                // Null stays null; any other value becomes the payload converted to the element
                // type.
                return value is null || type.ElementType is null ? value : Payload(value, type.ElementType);
            case SemanticType.Result:
                // An existing Result, or a Result type without two element types, is left as is.
                if (value is ResultValue || type.ElementTypes.Count < 2) return value;
                if (IsInstance(value, type.ElementTypes[0])) return new ResultValue(true, Payload(value, type.ElementTypes[0]));
                // Example with Result<int, string>: 5 gives success; "oops" gives failure; a value
                // of neither type gives success holding the value unconverted.
                return new ResultValue(!IsInstance(value, type.ElementTypes[1]), value);
            case SemanticType.TypeParameter or SemanticType.Error or SemanticType.Unit or SemanticType.Null:
                return value;
        }
        // For any other target a Result is unwrapped first, and a failed one faults.
        if (value is ResultValue result)
        {
            if (!result.IsSuccess) throw Fault("SS4003", "The Result holds an error: " + Values.Display(result.Value) + ".");
            value = result.Value;
        }
        switch (type.Kind)
        {
            // Strings are kept as they are; anything else becomes its Values.Display text.
            case SemanticType.String: return value as string ?? Values.Display(value);
            case SemanticType.Int or SemanticType.Short or SemanticType.Byte or SemanticType.SByte or SemanticType.UShort:
                // A long narrows with wrapping (4294967297 gives 1); a double truncates toward
                // zero if it fits, while NaN or an out-of-range double faults SS4010. Strings are
                // trimmed and parsed with the invariant culture; an enum gives its index.
                return value switch
                {
                    int => value,
                    long item => unchecked((int)item),
                    double item when !double.IsNaN(item) && item > int.MinValue - 1.0 && item < int.MaxValue + 1.0 => (int)item,
                    Quantity item when Math.Abs(item.Value) < int.MaxValue => (int)item.Value,
                    bool item => item ? 1 : 0,
                    string item when int.TryParse(item.Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var parsed) => parsed,
                    EnumValue item => item.Index,
                    null => throw Fault("SS4003", "Cannot convert null to int."),
                    _ => throw Fault("SS4010", "Cannot convert " + Quote(value) + " to int."),
                };
            case SemanticType.Long or SemanticType.UInt or SemanticType.ULong:
                // Same rules as for int, with limits of about ±9.2e18 on doubles and quantities.
                return value switch
                {
                    int item => (long)item,
                    long => value,
                    double item when !double.IsNaN(item) && Math.Abs(item) < 9.2e18 => (long)item,
                    Quantity item when Math.Abs(item.Value) < 9.2e18 => (long)item.Value,
                    bool item => item ? 1L : 0L,
                    string item when long.TryParse(item.Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var parsed) => parsed,
                    EnumValue item => (long)item.Index,
                    null => throw Fault("SS4003", "Cannot convert null to long."),
                    _ => throw Fault("SS4010", "Cannot convert " + Quote(value) + " to long."),
                };
            case var _ when IsFloating(type):
                return value switch
                {
                    int or long or double or Quantity => Values.ToDouble(value),
                    string item when double.TryParse(item.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var parsed) => parsed,
                    null => throw Fault("SS4003", "Cannot convert null to " + type + "."),
                    _ => throw Fault("SS4010", "Cannot convert " + Quote(value) + " to " + type + "."),
                };
            case SemanticType.Bool:
                // Only a bool or the exact lowercase strings "true" and "false" convert.
                return value switch
                {
                    bool => value,
                    "true" => true,
                    "false" => false,
                    null => throw Fault("SS4003", "Cannot convert null to bool."),
                    _ => throw Fault("SS4010", "Cannot convert " + Quote(value) + " to bool."),
                };
            case SemanticType.Real:
                return value switch
                {
                    Quantity item => item with { Unit = type.PreferredUnit?.Dimension == item.Dimension ? type.PreferredUnit : item.Unit },
                    int or long or double => new Quantity(Values.ToDouble(value), type.Dimension, type.PreferredUnit),
                    null => throw Fault("SS4003", "Cannot convert null to real."),
                    _ => throw Fault("SS4010", "Cannot convert " + Quote(value) + " to real."),
                };
            case SemanticType.Array or SemanticType.List or SemanticType.Set or SemanticType.Vector or SemanticType.Matrix or SemanticType.Tensor:
            {
                // A value that is not a sequence passes through unchanged.
                if (value is not SeqValue source) return value;
                // Matrix elements are rows, so each one is converted to an array of the element
                // type.
                var element = type.Kind == SemanticType.Matrix && type.ElementType is not null ? TypeSymbol.Array(type.ElementType) : type.ElementType;
                var converted = new SeqValue(KindOf(type), new List<object?>(source.Items.Count), type);
                // A new container is always built, with each element converted recursively.
                foreach (var item in source.Items) converted.Add(element is null ? item : Convert(item, element));
                return converted;
            }
            // Only tuples whose arity matches convert element by element; others fall through to
            // the default and are returned unchanged.
            case SemanticType.Tuple or SemanticType.ValueTuple when value is TupleValue tuple && tuple.Items.Length == type.ElementTypes.Count:
                return new TupleValue(tuple.Items.Select((item, index) => Convert(item, type.ElementTypes[index])).ToArray());
            default:
                return value;
        }
    }

    /// <summary>
    /// The payload of an Optional or a Result: a container already of the payload's type stays
    /// shared, as in a plain store.
    /// </summary>
    private object? Payload(object? value, TypeSymbol type) => value is SeqValue same && type.Equals(same.Type) ? value : Convert(value, type);

    /// <summary>
    /// Strings appear in quotes in conversion messages; other values are shown through
    /// Values.Display.
    /// </summary>
    private static string Quote(object? value) => value is string text ? "\"" + text + "\"" : Values.Display(value, 20);

    /// <summary>
    /// Whether a runtime value belongs to a type (type patterns, Result payloads).
    /// </summary>
    private static bool IsInstance(object? value, TypeSymbol type) => type.Kind switch
    {
        SemanticType.Int or SemanticType.Short or SemanticType.Byte or SemanticType.SByte or SemanticType.UShort => value is int,
        SemanticType.Long or SemanticType.UInt or SemanticType.ULong => value is long or int,
        _ when IsFloating(type) => value is double,
        SemanticType.String => value is string,
        SemanticType.Bool => value is bool,
        SemanticType.Real => value is Quantity quantity ? quantity.Dimension == type.Dimension : value is double && type.Dimension.IsNone,
        SemanticType.Array or SemanticType.Tensor => value is SeqValue { Kind: SeqKind.Array or SeqKind.Matrix },
        SemanticType.List => value is SeqValue { Kind: SeqKind.List },
        SemanticType.Set => value is SeqValue { Kind: SeqKind.Set },
        SemanticType.Vector => value is SeqValue { Kind: SeqKind.Vector },
        SemanticType.Matrix => value is SeqValue { Kind: SeqKind.Matrix or SeqKind.Array },
        SemanticType.Tuple or SemanticType.ValueTuple => value is TupleValue tuple && tuple.Items.Length == type.ElementTypes.Count,
        SemanticType.Optional => value is null || type.ElementType is null || IsInstance(value, type.ElementType),
        SemanticType.Result => value is ResultValue,
        SemanticType.Null => value is null,
        SemanticType.Range => value is RangeValue,
        SemanticType.Stream => value is FileValue,
        SemanticType.Delegate => value is FunctionSymbol,
        SemanticType.Type => value is TypeSymbol,
        SemanticType.UserType => value is ObjectValue item && type.UserType is not null && item.Type.IsAssignableTo(type.UserType)
            || value is EnumValue enumValue && ReferenceEquals(enumValue.Type, type.UserType),
        _ => true,
    };
}
