using System.Text.Json;
using System.Text.Json.Serialization;

namespace GameRunner.Render;

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(PlayerObservation))]
internal partial class DesktopPlayerJsonContext : JsonSerializerContext;
