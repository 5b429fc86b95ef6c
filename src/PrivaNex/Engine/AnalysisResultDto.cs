/*
 * Reports an analysis result with status, diagnostics and engine identity, but no output streams
 * or timing.
 */
using System.Text.Json.Serialization;

namespace PrivaNex.Engine;

/// <summary>
/// Only a null symbol or token list is dropped from the JSON; an empty list is still written as an
/// empty array.
/// </summary>
internal sealed record AnalysisResultDto(
    string ContractVersion,
    string RequestId,
    string Revision,
    string Status,
    IReadOnlyList<DiagnosticDto> Diagnostics,
    EngineIdentityDto Engine,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] MathDocumentDto? MathDocument = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<LanguageSymbolDto>? LanguageSymbols = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<LanguageTokenDto>? LanguageTokens = null);
