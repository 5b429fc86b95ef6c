/*
 * Records for a language-service exchange with the engine: a request carrying the full text of
 * each document, a result carrying the request's id with its payload left as raw JSON, and the
 * engine's identity.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PrivaNex.Engine;

internal sealed record LanguageServiceDocumentDto(string Path, string Text);

/// <summary>
/// NewName and Query are omitted from the serialized JSON when null.
/// </summary>
internal sealed record LanguageServiceRequestDto(
    string ContractVersion,
    string RequestId,
    string Method,
    string? ActivePath,
    int Offset,
    IReadOnlyList<LanguageServiceDocumentDto> Documents,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? NewName = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Query = null);

/// <summary>
/// Result is a nullable JsonElement, so it may be absent.
/// </summary>
internal sealed record LanguageServiceResultDto(
    string ContractVersion,
    string RequestId,
    JsonElement? Result);

internal sealed record EngineIdentityDto(
    string Id,
    string? CompilerAssemblyVersion,
    string? InterpreterAssemblyVersion,
    string? SsSourceRevision);
