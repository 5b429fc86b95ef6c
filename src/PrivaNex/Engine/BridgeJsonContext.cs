using System.Text.Json;
using System.Text.Json.Serialization;

namespace PrivaNex.Engine;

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
