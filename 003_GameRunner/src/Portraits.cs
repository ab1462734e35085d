using System;
using System.Collections.Generic;
using System.Linq;
using SceneMaker;
using World;

namespace GameRunner;

/// <summary>The structural avatar-image contract, separate from the optional live PNG watcher.
/// A real-looking human is a ready-made photo slot (<c>.png</c>, <c>.jpg</c>, <c>.jpeg</c> or
/// <c>.webp</c>); any other character needs a generated or authored <c>.svg</c>. There is no
/// <c>.ppm</c> runtime image format.
/// </summary>
public static class PortraitAssets
{
    public const string Mood = "{mood}";
    public const string DefaultMood = "composed";

    /// <summary>
    /// A pattern is dynamic only when it contains the literal {mood} token, compared ordinally.
    /// </summary>
    public static bool Dynamic(string pattern) => pattern.Contains(Mood, StringComparison.Ordinal);

    public static string Resolve(string pattern, string mood) =>
        pattern.Replace(Mood, mood.Length > 0 ? mood : DefaultMood, StringComparison.Ordinal);

    /// <summary>Every concrete sprite an entity is documented by: the literal pattern, or one resolution
    /// for the default mood plus one per curated rig emotion when the pattern is left to vary.
    /// Callers check existence.
    /// </summary>
    public static IEnumerable<string> Names(string pattern)
    {
        // An empty pattern yields nothing; a static one yields itself once.
        if (pattern.Length == 0) yield break;
        if (!Dynamic(pattern)) { yield return pattern; yield break; }
        yield return Resolve(pattern, DefaultMood);
        foreach (string emotion in Rigs.Emotions) yield return Resolve(pattern, emotion);
    }

    /// <summary>
    /// The composed resolution is the one sprite a dynamic portrait must have; a static pattern
    /// comes back as is.
    /// </summary>
    public static string Required(string pattern) => Resolve(pattern, DefaultMood);

    /// <summary>The media identity an avatar points at: the image name before an optional
    /// <c>@family</c> reuse suffix.</summary>
    public static string Carrier(string name)
    {
        // Only the first @ splits; with no @ the whole name is the carrier.
        int at = name.IndexOf('@');
        return at >= 0 ? name.Substring(0, at) : name;
    }

    public static string From(EntityDef def) =>
        def.Components.TryGetValue("portrait", out var value) ? value.StringOr("").Trim() : "";
}

/// <summary>Poster-frame mode: when <see cref="EnvPath"/> is set, the shell captures one settled,
/// deterministic frame of the world and exits.
/// </summary>
public static class PosterFrame
{
    /// <summary>When set, the shell runs a deterministic world content capture and exits.</summary>
    public const string EnvPath = "TALKY_POSTER";

    /// <summary>Optional declared world moment, in seconds. Unset = 0.</summary>
    public const string EnvAt = "TALKY_POSTER_AT";

    /// <summary>Presentation frames kept after the last content step and before capture, so mid-frame state
    /// is settled rather than merely content-complete.</summary>
    public const int SettleFrames = 30;

    /// <summary>The content declaration's frame.</summary>
    public static readonly ViewportSize Viewport = new(1200, 675);

    /// <summary>The declared moment, in seconds: <see cref="EnvAt"/>, or 0
    /// when unset, invalid or not positive.</summary>
    public static double At()
    {
        string raw = Environment.GetEnvironmentVariable(EnvAt);
        // Invariant culture so a decimal point parses the same under any locale; zero, negative or
        // unparsable values fall back to 0.
        return double.TryParse(raw, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double at) && at > 0
            ? at : 0;
    }
}

/// <summary>The human-posture vocabulary of the world: pose name → posture definition.
/// Keys are the values an etiquette's Posture matcher references.
/// </summary>
public static class Postures
{
    public static PostureDef Get(string pose) =>
        pose != null && Table.TryGetValue(pose, out var def) ? def : null;

    public static bool Has(string pose) => Get(pose) != null;

    public static IEnumerable<string> Ids => Table.Keys;

    /// <summary>The few built-in postures. A room whose furniture differs defines its own
    /// posture entities in its manifest.
    /// </summary>
    private static readonly Dictionary<string, PostureDef> Table = new(StringComparer.Ordinal)
    {
        ["seated"] = new PostureDef("seated", "sit", "on", "sat on", 0.65),
        ["floor_sit"] = new PostureDef("floor_sit", "sit", "on", "sat on", 0.80),
        ["lying"] = new PostureDef("lying", "lie", "on", "lay on", 0.90),
    };
}
