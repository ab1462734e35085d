#pragma warning disable CS9113 // Parameter is unread.

using System.Text.Json.Serialization;

namespace GameRunner.Render;

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(PlayerObservation))]
internal partial class DesktopPlayerJsonContext : JsonSerializerContext;
