using System.Text.Json.Serialization;

namespace PrivaNex.Engine;

/// <summary>
/// Default source-generated JSON serialization contract for the engine bridge DTOs.
/// </summary>
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(ExecutionRequestDto))]
[JsonSerializable(typeof(ExecutionResultDto))]
[JsonSerializable(typeof(AnalysisRequestDto))]
[JsonSerializable(typeof(AnalysisResultDto))]
[JsonSerializable(typeof(LanguageServiceRequestDto))]
[JsonSerializable(typeof(LanguageServiceResultDto))]
internal sealed partial class BridgeJsonContext : JsonSerializerContext
{
}
