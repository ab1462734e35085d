using System;
using System.Text.Json.Serialization;

namespace GameRunner.Render;

/// <summary>Native desktop host (<c>gamerunner jungle desk</c>) to shell on the process stdout/stdin pipes (<see cref="JungleShellCli.LineProtocol"/> requests on stdin).</summary>
public static class DesktopShellProtocol
{
    /// <summary>
    /// Protocol version for the shell pipes. Being const, its value is compiled into referencing
    /// assemblies, so changing it means rebuilding them.
    /// </summary>
    public const string Version = "1";
}

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(PlayerObservation))]
internal partial class DesktopPlayerJsonContext : JsonSerializerContext;
