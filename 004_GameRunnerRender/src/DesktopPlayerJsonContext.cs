using System.Text.Json.Serialization;
using GameRunner.Core;
using TalkyLlm;
using TalkyLlm.Local;

namespace GameRunner.Render;

[JsonSerializable(typeof(PlayerObservation))]
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
internal partial class DesktopPlayerJsonContext : JsonSerializerContext;
