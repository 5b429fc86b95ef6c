/*
 * Compiles and optionally runs programs in the small teaching language from a JSON request, and
 * returns a JSON result for each call. ExecuteJson and AnalyzeJson share one pipeline:
 * deserialize, validate, compile, build the math document, then apply the browser capability
 * check. ExecuteJson goes on to run the interpreter. Any exception becomes a well-formed failure
 * result, so callers always get JSON back. Both result shapes carry the same contract version and
 * engine identity.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using SS.Compiler;
using SS.Execution;

namespace PrivaNex.Engine;

public static class EngineRunner
{
    /// <summary>
    /// Requests must carry exactly this value; both Validate overloads reject any other, and every
    /// result echoes it.
    /// </summary>
    private const string ContractVersion = "1.0.0";

    /// <summary>
    /// Returns "compile-error", "incompatible", "completed", "runtime-error" or "resource-limit",
    /// and never lets an exception escape. Malformed JSON, a literal null body and validation
    /// failures all land in the general catch and are reported as "incompatible" with code
    /// SSLB9000.
    /// </summary>
    public static string ExecuteJson(string requestJson)
    {
        var stopwatch = Stopwatch.StartNew();
        // This is declared outside the try so the catch blocks can reuse the request's identity
        // when it was parsed before the failure; it stays null when deserialization itself threw.
        ExecutionRequestDto? request = null;
        try
        {
            request = JsonSerializer.Deserialize(requestJson, BridgeJsonContext.Default.ExecutionRequestDto)
                ?? throw new JsonException("The execution request is empty.");
            Validate(request);
            var compilation = Compile(request);
            var diagnostics = compilation.Diagnostics.Select(ToDto).ToArray();
            // The math document is built before the success check, so a compile-error result still
            // carries it alongside the diagnostics.
            var mathematicalDocument = new MathematicalDocumentBuilder(request.Source, request.Revision).Build(compilation.Program, compilation.Diagnostics);
            if (!compilation.IsSuccessful)
            {
                return Serialize(Result(request, "compile-error", string.Empty, string.Empty, diagnostics, stopwatch, mathDocument: mathematicalDocument));
            }

            // This runs only after a successful compile, because the policy inspects the compiled
            // program. A failure is added to the compiler's own diagnostics rather than replacing
            // them.
            var capabilityFailure = BrowserCapabilityPolicy.Validate(compilation.Program);
            if (capabilityFailure is not null)
            {
                var diagnostic = new DiagnosticDto(capabilityFailure.Code, "error", capabilityFailure.Message, ToDto(capabilityFailure.Span), request.SourceName);
                return Serialize(Result(request, "incompatible", string.Empty, string.Empty, [.. diagnostics, diagnostic], stopwatch));
            }
            // Output is capped at MaxOutputBytes, which Validate has already limited to 256 bytes
            // through 16 MiB.
            var writer = new BoundedTextWriter(request.Budget.MaxOutputBytes);
            // Both the process console and the interpreter get an empty reader, so any program
            // read sees end of input and never blocks.
            Console.SetIn(TextReader.Null);
            var observer = new LatestExecutionObserver(compilation.Program);
            var interpreter = new Interpreter(compilation.Program, writer, TextReader.Null, observer);
            BrowserInterpreterCompatibility.DisableNativeOpenClDisposal(interpreter);
            var runtimeResult = interpreter.Execute();
            // Each runtime diagnostic is attributed to the source named by its first stack frame.
            // Without a frame, it falls back to the request's SourceName, which matters when a
            // project has several documents.
            var runtimeDiagnostics = runtimeResult.Diagnostics.Select(item => new DiagnosticDto(item.Code, "error", item.Message, ToDto(item.Span), item.StackTrace.FirstOrDefault()?.SourceName ?? request.SourceName)).ToArray();
            var status = runtimeResult.IsSuccessful ? "completed" : "runtime-error";
            // Compile advice is kept ahead of runtime errors, and the observer's inspection is
            // attached to completed and runtime-error results alike.
            return Serialize(Result(request, status, writer.ToString(), string.Empty, [.. diagnostics, .. runtimeDiagnostics], stopwatch, observer.Inspection, mathematicalDocument));
        }
        catch (OutputLimitException error)
        {
            return Serialize(Failure(request, "resource-limit", "SSLB2001", error.Message, stopwatch));
        }
        catch (Exception error)
        {
            return Serialize(Failure(request, "incompatible", "SSLB9000", "Browser engine failure: " + error.Message, stopwatch));
        }
    }

    /// <summary>
    /// Reports "valid", "invalid" or "incompatible" without running anything. Symbols and semantic
    /// tokens come from request.Source alone, even when a project document list is supplied.
    /// </summary>
    public static string AnalyzeJson(string requestJson)
    {
        AnalysisRequestDto? request = null;
        try
        {
            request = JsonSerializer.Deserialize(requestJson, BridgeJsonContext.Default.AnalysisRequestDto)
                ?? throw new JsonException("The analysis request is empty.");
            Validate(request);
            var compilation = Compile(request);
            var diagnostics = compilation.Diagnostics.Select(ToDto).ToArray();
            var document = new MathematicalDocumentBuilder(request.Source, request.Revision).Build(compilation.Program, compilation.Diagnostics);
            var symbols = LanguageIntelligenceBuilder.Build(request.Source);
            var tokens = LanguageIntelligenceBuilder.Tokens(request.Source, symbols);
            if (!compilation.IsSuccessful)
            {
                return Serialize(new AnalysisResultDto(ContractVersion, request.RequestId, request.Revision, "invalid", diagnostics, Identity(), document, symbols, tokens));
            }
            // In native mode the browser capability policy is skipped. A null mode counts as not
            // native, so the check still applies.
            var capabilityFailure = request.Mode == "native"
                ? null
                : BrowserCapabilityPolicy.Validate(compilation.Program);
            if (capabilityFailure is not null)
            {
                var diagnostic = new DiagnosticDto(capabilityFailure.Code, "error", capabilityFailure.Message, ToDto(capabilityFailure.Span), request.SourceName);
                return Serialize(new AnalysisResultDto(ContractVersion, request.RequestId, request.Revision, "incompatible", [.. diagnostics, diagnostic], Identity(), document, symbols, tokens));
            }
            return Serialize(new AnalysisResultDto(ContractVersion, request.RequestId, request.Revision, "valid", diagnostics, Identity(), document, symbols, tokens));
        }
        catch (Exception error)
        {
            // If parsing failed, a placeholder identity fills the result, and the math document,
            // symbols and tokens are left null.
            var safe = request ?? new AnalysisRequestDto(ContractVersion, "invalid-request", "unknown", "main.ss", "invalid", null, null, null);
            var diagnostic = new DiagnosticDto("SSLB9000", "error", "Browser engine failure: " + error.Message, new SourceSpanDto(new SourcePointDto(0, 1, 1), new SourcePointDto(0, 1, 1)), safe.SourceName);
            return Serialize(new AnalysisResultDto(ContractVersion, safe.RequestId, safe.Revision, "incompatible", [diagnostic], Identity(), null, null, null));
        }
    }

    /// <summary>
    /// Checks run in order: contract version, interpreted mode, non-blank identity and source,
    /// output budget from 256 through 16777216 bytes, wall time from 50 through 60000 ms, and
    /// memory of exactly 134217728 bytes, then the project layout.
    /// </summary>
    private static void Validate(ExecutionRequestDto request)
    { if (request.ContractVersion != ContractVersion) throw new InvalidOperationException("Unsupported contract version '" + request.ContractVersion + "'."); if (request.Mode != "interpreted") throw new InvalidOperationException("The browser engine supports interpreted mode only."); if (string.IsNullOrWhiteSpace(request.RequestId) || string.IsNullOrWhiteSpace(request.Revision) || string.IsNullOrWhiteSpace(request.SourceName) || string.IsNullOrWhiteSpace(request.Source)) throw new InvalidOperationException("Request identity and source fields must not be empty."); if (request.Budget.MaxOutputBytes < 256 || request.Budget.MaxOutputBytes > 16 * 1024 * 1024) throw new InvalidOperationException("The output budget is outside the supported range."); if (request.Budget.WallTimeMs < 50 || request.Budget.WallTimeMs > 60000) throw new InvalidOperationException("The wall-time budget is outside the supported range."); if (request.Budget.MemoryBytes != 128L * 1024L * 1024L) throw new InvalidOperationException("The browser engine uses a fixed 128 MiB WebAssembly linear-memory ceiling."); ValidateProject(request); }
    /// <summary>
    /// A null document list selects single-source compilation. An empty list cannot reach this
    /// point, because ValidateProject rejects it. The project entry is EntryPath, or SourceName
    /// when EntryPath is absent.
    /// </summary>
    internal static SemanticResult Compile(ExecutionRequestDto request)
    {
        if (request.Documents is not { Count: > 0 })
        {
            return new Compilation(request.Source).Analyze();
        }
        var documents = request.Documents.Select(document => new SourceDocument(document.Path, document.Text)).ToList();
        return new ProjectCompilation(documents, request.EntryPath ?? request.SourceName).Analyze();
    }

    internal static void ValidateProject(ExecutionRequestDto request)
        => ValidateProject(request.Documents, request.EntryPath ?? request.SourceName);

    /// <summary>
    /// A null list means single-source mode and passes. Otherwise a path is rejected when it is
    /// rooted or has an empty, "." or ".." segment under either slash, so "lib//a.ss" and
    /// "lib/../a.ss" fail. Uniqueness and the entry match are ordinal, so "A.ss" and "a.ss" count
    /// as distinct.
    /// </summary>
    private static void ValidateProject(IReadOnlyList<ExecutionDocumentDto>? documents, string entryPath)
    { if (documents is null) return; var count = documents.Count; if (count < 1 || count > 1000) throw new InvalidOperationException("A project execution must contain from 1 through 1000 source documents."); if (documents.Any(document => string.IsNullOrWhiteSpace(document.Path) || document.Text is null || Path.IsPathRooted(document.Path) || document.Path.Split('/', '\\').Any(part => part is "" or "." or ".."))) throw new InvalidOperationException("Project source paths must be safe relative paths."); if (documents.Select(document => document.Path).Distinct(StringComparer.Ordinal).Count() != documents.Count) throw new InvalidOperationException("Project source paths must be unique."); if (!documents.Any(document => string.Equals(document.Path, entryPath, StringComparison.Ordinal))) throw new InvalidOperationException("The project entry source must be present in the source documents."); }
    /// <summary>
    /// Unlike execution, analysis has no budget checks and accepts a null, interpreted or native
    /// mode.
    /// </summary>
    private static void Validate(AnalysisRequestDto request)
    { if (request.ContractVersion != ContractVersion) throw new InvalidOperationException("Unsupported contract version '" + request.ContractVersion + "'."); if (string.IsNullOrWhiteSpace(request.RequestId) || string.IsNullOrWhiteSpace(request.Revision) || string.IsNullOrWhiteSpace(request.SourceName) || string.IsNullOrWhiteSpace(request.Source)) throw new InvalidOperationException("Request identity and source fields must not be empty."); if (request.Mode is not null and not "interpreted" and not "native") throw new InvalidOperationException("Analysis mode must be interpreted or native."); ValidateProject(request.Documents, request.EntryPath ?? request.SourceName); }
    internal static SemanticResult Compile(AnalysisRequestDto request)
    {
        if (request.Documents is not { Count: > 0 })
        {
            return new Compilation(request.Source).Analyze();
        }
        var documents = request.Documents.Select(document => new SourceDocument(document.Path, document.Text)).ToList();
        return new ProjectCompilation(documents, request.EntryPath ?? request.SourceName).Analyze();
    }

    /// <summary>
    /// The backend label and description are fixed. Elapsed time is read from the stopwatch at the
    /// moment the result is built, so it covers parsing through serialization setup.
    /// </summary>
    private static ExecutionResultDto Result(ExecutionRequestDto request, string status, string stdout, string stderr, IReadOnlyList<DiagnosticDto> diagnostics, Stopwatch stopwatch, ExecutionInspectionDto? inspection = null, MathDocumentDto? mathDocument = null) => new(ContractVersion, request.RequestId, request.Revision, status, stdout, stderr, diagnostics, "wasm-cpu", "Browser-local .NET WebAssembly host using the production SS managed interpreter.", stopwatch.Elapsed.TotalMilliseconds, Identity(), inspection, mathDocument, null, null, null, null, null);
    private static ExecutionResultDto Failure(ExecutionRequestDto? request, string status, string code, string message, Stopwatch stopwatch) { var fallback = new SourceSpanDto(new SourcePointDto(0, 1, 1), new SourcePointDto(0, 1, 1)); var safe = request ?? new ExecutionRequestDto(ContractVersion, "invalid-request", "unknown", "main.ss", "invalid", "interpreted", new ResourceBudgetDto(1000, 16 * 1024 * 1024, 256), null, null); return Result(safe, status, string.Empty, message, [new DiagnosticDto(code, "error", message, fallback, safe.SourceName)], stopwatch); }
    /// <summary>
    /// Versions are read from the compiler and interpreter assemblies. The source revision comes
    /// from the "SS.SourceRevision" assembly metadata, and each missing piece becomes "unknown".
    /// </summary>
    private static EngineIdentityDto Identity() { var revision = typeof(EngineRunner).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(attribute => attribute.Key == "SS.SourceRevision")?.Value ?? "unknown"; return new EngineIdentityDto("ss-managed-interpreter", typeof(Compilation).Assembly.GetName().Version?.ToString() ?? "unknown", typeof(Interpreter).Assembly.GetName().Version?.ToString() ?? "unknown", revision); }
    /// <summary>
    /// Only Error severity maps to "error"; every other severity is reported as "advice".
    /// </summary>
    private static DiagnosticDto ToDto(Diagnostic diagnostic) => new(diagnostic.Code, diagnostic.Severity == DiagnosticSeverity.Error ? "error" : "advice", diagnostic.Message, ToDto(diagnostic.Span), diagnostic.SourceName);
    private static SourceSpanDto ToDto(SourceSpan span) => new(new SourcePointDto(span.Start.Offset, span.Start.Line, span.Start.Column), new SourcePointDto(span.End.Offset, span.End.Line, span.End.Column));
    /// <summary>
    /// Both Serialize overloads use the generated type information in BridgeJsonContext rather than
    /// reflection-based serialization.
    /// </summary>
    private static string Serialize(ExecutionResultDto result) => JsonSerializer.Serialize(result, BridgeJsonContext.Default.ExecutionResultDto);
    private static string Serialize(AnalysisResultDto result) => JsonSerializer.Serialize(result, BridgeJsonContext.Default.AnalysisResultDto);
}
