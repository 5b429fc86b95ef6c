/*
 * Records the engine results share: source spans, diagnostics, the math document and its nodes,
 * and the inspection of the latest execution snapshot with its variable tree.
 */
using System.Text.Json.Serialization;

namespace PrivaNex.Engine;

internal sealed record SourceSpanDto(SourcePointDto Start, SourcePointDto End);

/// <summary>
/// Severity is "error" or "advice"; SourceName is the document the diagnostic belongs to.
/// </summary>
internal sealed record DiagnosticDto(string Code, string Severity, string Message, SourceSpanDto Span, string? SourceName);

/// <summary>
/// A display node; Symbol names the operator or call and is left out of the JSON when null.
/// </summary>
internal sealed record MathNodeDto(
    string Id,
    string Kind,
    string Display,
    string TypeName,
    SourceSpanDto Span,
    IReadOnlyList<MathNodeDto> Children,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Symbol = null);

internal sealed record MathDocumentDto(string FormatVersion, string Revision, IReadOnlyList<MathNodeDto> Expressions);

/// <summary>
/// The statement about to run when the latest snapshot was taken, with the innermost frame's variables.
/// </summary>
internal sealed record ExecutionInspectionDto(string? SourceName, SourceSpanDto Span, string? FunctionName, IReadOnlyDictionary<string, ExecutionVariableDto> Variables);

/// <summary>
/// Children is null for a leaf or once the depth or value cap is reached.
/// </summary>
internal sealed record ExecutionVariableDto(string Type, string DisplayValue, IReadOnlyDictionary<string, ExecutionVariableDto>? Children);
