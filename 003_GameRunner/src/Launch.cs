namespace GameRunner;

using System.Globalization;
using SceneMaker;

public static class Launch {
    /// <summary>Extension marking a scene as a recording.</summary>
    public const string EpisodeExtension = ".episode.jsonl";

    /// <summary>Default cap when a run passes none — fat-fingering a huge number otherwise spins for hours.</summary>
    public const double DefaultMaxMinutes = 60.0;

    /// <summary>
    /// Picks the file arguments apart, skipping flag values. Gateway defaults to on;
    /// `--no-gateway` runs plainly.
    /// </summary>
    public static (string? Scene, string? Watch, double Speed, long? Seed, bool? VoiceOver, ViewportSize? Size, bool Gateway, double? MaxMinutes, bool Agent, string? AgentFile, string? Style) Parse(IReadOnlyList<string> args) {
        // Every option left unset stays null so the caller can tell "not given" from a chosen
        // value; speed alone starts at 1.0 because a run always needs one.
        string? path = null, watch = null; var speed = 1.0; long? seed = null; bool? voiceOver = null; ViewportSize? size = null; double? maxMinutes = null;
        var gateway = true; var agent = false; string? agentFile = null, style = null;
        for (var i = 0; i < args.Count; i++) {
            var a = args[i];
            // A value flag at the end of the list with nothing after it is ignored, not an error,
            // and the loop still ends.
            if (a is "--watch" or "-w") { if (i + 1 < args.Count) watch = args[++i]; }
            else if (a == "--agent") agent = true;
            else if (a == "--agent-file") { agent = true; if (i + 1 < args.Count) agentFile = args[++i]; }
            else if (a == "--style") { if (i + 1 < args.Count) style = args[++i]; }
            else if (a == "--gateway") gateway = true;                // explicit (the default already is)
            else if (a is "--no-gateway" or "--no-auto-gateway") gateway = false;  // user decided — run plainly
            else if (a == "--voiceover") voiceOver = true;
            else if (a == "--no-voiceover") voiceOver = false;
            else if (a == "--size") { if (i + 1 < args.Count && ViewportSize.TryParse(args[++i], out var v)) size = v; }
            else if (a is "--speed" or "-s") {
                // A zero, negative or unparsable speed keeps the previous value, yet the token is
                // still consumed because ++i ran first.
                if (i + 1 < args.Count && double.TryParse(args[++i], NumberStyles.Float, CultureInfo.InvariantCulture, out var s) && s > 0) speed = s;
            } else if (a == "--max-minutes") {
                // Zero or negative is rejected, so maxMinutes stays null and the caller falls back
                // to DefaultMaxMinutes.
                if (i + 1 < args.Count && double.TryParse(args[++i], NumberStyles.Float, CultureInfo.InvariantCulture, out var m) && m > 0) maxMinutes = m;
            } else if (a == "--seed") {
                // Invariant culture keeps "--seed" and decimal values reading the same on every
                // machine locale.
                if (i + 1 < args.Count && long.TryParse(args[++i], NumberStyles.Integer, CultureInfo.InvariantCulture, out var s)) seed = s;
            } else if (IsEpisodeFile(a)) watch = a;
            else path = a;
        }
        // A later bare argument overwrites an earlier one, so only the last scene path or
        // recording is kept.
        return (path, watch, speed, seed, voiceOver, size, gateway, maxMinutes, agent, agentFile, style);
    }

    /// <summary>
    /// Matches any ".jsonl", not just EpisodeExtension, so "x.jsonl" is treated as a recording too.
    /// </summary>
    public static bool IsEpisodeFile(string path) => path.EndsWith(".jsonl", StringComparison.OrdinalIgnoreCase);

    /// <summary>Cartridge id for a scene key (multi-scene cartridges use "cartridge:scene").</summary>
    public static string CartridgeId(string sceneKey) {
        // Only the first colon splits: "a:b:c" gives cartridge "a"; a key without a colon is its
        // own cartridge.
        var i = sceneKey.IndexOf(':');
        return i < 0 ? sceneKey : sceneKey[..i];
    }
}
