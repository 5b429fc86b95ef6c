/*
 * Immutable records for the JSON messages exchanged with the engine: run and analysis requests
 * carrying source text and optional extra documents, a resource budget for runs, and symbols and
 * tokens sent back. Optional members marked JsonIgnore are left out of serialized JSON when null.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PrivaNex.Engine;

/// <summary>
/// Limits are plain numbers whose units, milliseconds and bytes, come only from the member
/// suffixes; no range is checked here.
/// </summary>
internal sealed record ResourceBudgetDto(
    int WallTimeMs,
    long MemoryBytes,
    int MaxOutputBytes);
internal sealed record ExecutionDocumentDto(string Path, string Text);

internal sealed record ExecutionRequestDto(
    string ContractVersion,
    string RequestId,
    string Revision,
    string SourceName,
    string Source,
    string Mode,
    ResourceBudgetDto Budget,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? EntryPath = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<ExecutionDocumentDto>? Documents = null);
/// <summary>
/// Unlike a run request, Mode is optional and no resource budget is carried.
/// </summary>
internal sealed record AnalysisRequestDto(
    string ContractVersion,
    string RequestId,
    string Revision,
    string SourceName,
    string Source,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Mode = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? EntryPath = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<ExecutionDocumentDto>? Documents = null);
/// <summary>
/// Span may be omitted, whereas a token always carries one.
/// </summary>
internal sealed record LanguageSymbolDto(
    string Name,
    string Kind,
    string Detail,
    string Documentation,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] SourceSpanDto? Span = null);

internal sealed record LanguageTokenDto(string Kind, SourceSpanDto Span);
