/*
 * Carries the outcome of one script run as a single immutable record: request and revision
 * identity, status, captured standard output and error, diagnostics, the mode actually used with
 * the reason it was selected, elapsed milliseconds and engine identity.
 */
using System.Text.Json.Serialization;

namespace PrivaNex.Engine;

/// <summary>
/// The property: target puts JsonIgnore on the generated properties, where serialization reads it;
/// each optional member defaults to null and is then omitted from JSON, while a WorkerCount of zero
/// is still written.
/// </summary>
internal sealed record ExecutionResultDto(
    string ContractVersion,
    string RequestId,
    string Revision,
    string Status,
    string Stdout,
    string Stderr,
    IReadOnlyList<DiagnosticDto> Diagnostics,
    string ActualMode,
    string SelectionReason,
    double DurationMs,
    EngineIdentityDto Engine,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] ExecutionInspectionDto? Inspection = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] MathDocumentDto? MathDocument = null,
    // Diagnostic-only metadata. This does not open a caller backend choice.
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Backend = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Device = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? FallbackReason = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Advice = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? WorkerCount = null);
