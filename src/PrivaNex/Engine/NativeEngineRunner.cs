/*
 * Runs one script request end to end: parses the JSON, validates it, compiles, builds a math view,
 * interprets with a capped output writer, and serializes a result JSON. Every path, success or
 * failure, ends in Serialize, so callers always receive a result document rather than an
 * exception. Failures are folded into a result by Failure, which reuses Result with a single error
 * diagnostic. The execution mode reported comes from the interpreter's last GPU execution record,
 * read only after Execute returns.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using SS.Compiler;
using SS.Execution;

namespace PrivaNex.Engine;

public static class NativeEngineRunner
{
    /// <summary>
    /// Requests must carry exactly this string; it is also echoed back in every result.
    /// </summary>
    private const string ContractVersion = "1.0.0";

    public static string ExecuteJson(string requestJson)
    {
        var stopwatch = Stopwatch.StartNew();
        // Kept outside the try so the catch blocks can still report against it; it stays null when
        // parsing itself fails.
        ExecutionRequestDto? request = null;
        try
        {
            // A JSON literal null deserializes to null and is turned into a JsonException, which
            // the general catch reports as "incompatible".
            request = JsonSerializer.Deserialize(requestJson, BridgeJsonContext.Default.ExecutionRequestDto)
                ?? throw new JsonException("The execution request is empty.");
            Validate(request);

            var compiled = EngineRunner.Compile(request);
            // Compile diagnostics are converted up front so they appear in both the compile-error
            // and the completed or runtime-error results.
            var diagnostics = compiled.Diagnostics.Select(ToDto).ToArray();
            // The math document is built even when compilation fails, so a compile-error result
            // still carries it.
            var mathDocument = new MathematicalDocumentBuilder(request.Source, request.Revision).Build(compiled.Program, compiled.Diagnostics);
            if (!compiled.IsSuccessful)
            {
                return Serialize(Result(request, "compile-error", "", "", diagnostics, stopwatch, mathDocument: mathDocument, actualMode: "native-cpu"));
            }

            // An OutputLimitException raised during the run lands in the resource-limit catch; any
            // output written so far is not returned.
            using var output = new BoundedTextWriter(request.Budget.MaxOutputBytes);
            var observer = new LatestExecutionObserver(compiled.Program);
            var interpreter = new Interpreter(compiled.Program, output, TextReader.Null, observer);
            var runtimeResult = interpreter.Execute();
            // Runtime diagnostics are always "error" and take their source name from the first
            // stack frame, falling back to the request's source name.
            var runtimeDiagnostics = runtimeResult.Diagnostics.Select(item => new DiagnosticDto(item.Code, "error", item.Message, ToDto(item.Span), item.StackTrace.FirstOrDefault()?.SourceName ?? request.SourceName)).ToArray();
            var gpu = interpreter.LastGpuExecution;
            // A null record or any mode other than accelerated or "cpu-parallel" reports
            // "native-cpu".
            var actualMode = gpu is { Accelerated: true } ? "native-gpu"
                : gpu?.Mode == "cpu-parallel" ? "native-cpu-parallel"
                : "native-cpu";
            var reason = gpu?.SelectionReason;
            if (string.IsNullOrWhiteSpace(reason))
            {
                reason = "App-local production SS interpreter selected native sequential CPU execution.";
            }

            // Advice text is set only when a GPU record exists, was not accelerated and gives a
            // non-blank fallback reason.
            var advice = gpu is { Accelerated: false } && !string.IsNullOrWhiteSpace(gpu.FallbackReason)
                ? "Review the reported fallback before relying on accelerator performance."
                : null;
            return Serialize(Result(
                request,
                runtimeResult.IsSuccessful ? "completed" : "runtime-error",
                output.ToString(),
                "",
                [.. diagnostics, .. runtimeDiagnostics],
                stopwatch,
                inspection: observer.Inspection,
                mathDocument: mathDocument,
                actualMode: actualMode,
                selectionReason: reason,
                backend: gpu?.Backend,
                device: gpu?.Device,
                fallbackReason: gpu?.FallbackReason,
                advice: advice,
                workerCount: gpu is { WorkerCount: > 0 } ? gpu.WorkerCount : null));
        }
        catch (OutputLimitException exception)
        {
            return Serialize(Failure(request, "resource-limit", "SSLB2001", exception.Message, stopwatch));
        }
        catch (Exception exception)
        {
            // Catches validation failures, unreadable JSON and compile or run errors alike, all
            // under code SSLB9001.
            return Serialize(Failure(request, "incompatible", "SSLB9001", $"Native engine failure: {exception.Message}", stopwatch));
        }
    }

    private static void Validate(ExecutionRequestDto request)
    {
        if (request.ContractVersion != ContractVersion)
        {
            throw new InvalidOperationException($"Unsupported contract version '{request.ContractVersion}'.");
        }
        if (request.Mode != "native")
        {
            throw new InvalidOperationException("The native engine requires native mode.");
        }
        if (string.IsNullOrWhiteSpace(request.RequestId) || string.IsNullOrWhiteSpace(request.Revision) || string.IsNullOrWhiteSpace(request.SourceName) || string.IsNullOrWhiteSpace(request.Source))
        {
            throw new InvalidOperationException("Request identity and source fields must not be empty.");
        }
        // Inclusive range 256 to 16777216 bytes; for example 100 or 20000000 is rejected.
        if (request.Budget.MaxOutputBytes is < 256 or > 16 * 1024 * 1024)
        {
            throw new InvalidOperationException("The output budget is outside the supported range.");
        }
        // Inclusive range 50 to 60000 milliseconds.
        if (request.Budget.WallTimeMs is < 50 or > 60000)
        {
            throw new InvalidOperationException("The wall-time budget is outside the supported range.");
        }
        EngineRunner.ValidateProject(request);
    }

    /// <summary>
    /// Elapsed time is read from the stopwatch at the moment the result is built, so it includes
    /// validation and compilation.
    /// </summary>
    private static ExecutionResultDto Result(
        ExecutionRequestDto request,
        string status,
        string stdout,
        string stderr,
        IReadOnlyList<DiagnosticDto> diagnostics,
        Stopwatch stopwatch,
        ExecutionInspectionDto? inspection = null,
        MathDocumentDto? mathDocument = null,
        string actualMode = "native-cpu",
        string? selectionReason = null,
        string? backend = null,
        string? device = null,
        string? fallbackReason = null,
        string? advice = null,
        int? workerCount = null) =>
        new(
            ContractVersion,
            request.RequestId,
            request.Revision,
            status,
            stdout,
            stderr,
            diagnostics,
            actualMode,
            selectionReason ?? "Native SS execution.",
            stopwatch.Elapsed.TotalMilliseconds,
            Identity(),
            inspection,
            mathDocument,
            backend,
            device,
            fallbackReason,
            advice,
            workerCount);

    private static ExecutionResultDto Failure(ExecutionRequestDto? request, string status, string code, string message, Stopwatch stopwatch)
    {
        var span = new SourceSpanDto(new SourcePointDto(0, 1, 1), new SourcePointDto(0, 1, 1));
        // When parsing failed, a request is built from fixed values so the result still has an id,
        // revision and source name.
        var safe = request ?? new ExecutionRequestDto(ContractVersion, "invalid-request", "unknown", "main.ss", "invalid", "native", new ResourceBudgetDto(1000, 134217728, 256), null, null);
        return Result(safe, status, "", message, [new DiagnosticDto(code, "error", message, span, safe.SourceName)], stopwatch);
    }

    /// <summary>
    /// The source revision comes from assembly metadata keyed "SS.SourceRevision"; missing values
    /// become "unknown".
    /// </summary>
    private static EngineIdentityDto Identity()
    {
        var revision = typeof(NativeEngineRunner).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => attribute.Key == "SS.SourceRevision")?.Value ?? "unknown";
        return new EngineIdentityDto(
            "ss-managed-interpreter",
            typeof(Compilation).Assembly.GetName().Version?.ToString() ?? "unknown",
            typeof(Interpreter).Assembly.GetName().Version?.ToString() ?? "unknown",
            revision);
    }

    /// <summary>
    /// Any severity other than Error is reported as "advice".
    /// </summary>
    private static DiagnosticDto ToDto(Diagnostic diagnostic) =>
        new(diagnostic.Code, diagnostic.Severity == DiagnosticSeverity.Error ? "error" : "advice", diagnostic.Message, ToDto(diagnostic.Span), diagnostic.SourceName);

    /// <summary>
    /// Copies offset, line and column for both ends of the span unchanged.
    /// </summary>
    private static SourceSpanDto ToDto(SourceSpan span) =>
        new(new SourcePointDto(span.Start.Offset, span.Start.Line, span.Start.Column), new SourcePointDto(span.End.Offset, span.End.Line, span.End.Column));

    /// <summary>
    /// Uses the same generated context as the request parsing, so both directions share one
    /// contract.
    /// </summary>
    private static string Serialize(ExecutionResultDto result) =>
        JsonSerializer.Serialize(result, BridgeJsonContext.Default.ExecutionResultDto);
}
