/*
 * Keeps the title screen's voiceover choice across launches. SettingsStore fixes a settings.json
 * path when it is built; Load hands the file text to TalkySettings.Parse, and Save writes what
 * Serialize produces. A missing file, an IOException or UnauthorizedAccessException, bad JSON or
 * an unrecognised value all leave the default settings in place, and failed writes are dropped
 * silently.
 */
using System;
using System.IO;
using System.Text.Json;
using TalkyLlm;

namespace GameRunner;

/// <summary>Title-screen settings, persisted between launches
/// (settings.json in <see cref="TalkyEnvironment.DataDir"/>).</summary>
public sealed class TalkySettings
{
    public VoiceoverMode Voiceover { get; set; } = VoiceoverMode.Gateway;

    public static TalkySettings Parse(string json)
    {
        var s = new TalkySettings();
        if (string.IsNullOrWhiteSpace(json)) return s;
        try
        {
            using var doc = JsonDocument.Parse(json);
            // IsDefined is needed because Enum.TryParse also accepts numeric text such as "7",
            // which names no member and would otherwise be stored.
            if (doc.RootElement.TryGetProperty("voiceover", out var node)
                && node.ValueKind == JsonValueKind.String
                && Enum.TryParse<VoiceoverMode>(node.GetString(),
                                               ignoreCase: true, out var mode)
                && Enum.IsDefined(typeof(VoiceoverMode), mode))
                s.Voiceover = mode;
        }
        catch (JsonException)
        {
            // Empty file or garbage — the defaults stand.
        }
        return s;
    }

    /// <summary>
    /// Writes the lower-cased name, for example Gateway becomes {"voiceover":"gateway"}, which
    /// Parse reads back because it ignores case.
    /// </summary>
    public string Serialize() =>
        "{\"voiceover\":\"" + Voiceover.ToString().ToLowerInvariant() + "\"}";
}

/// <summary>Where the title screen's settings live across launches —
/// the data dir unless another directory is given.</summary>
public sealed class SettingsStore
{
    private readonly string _path;

    public SettingsStore(string? dir = null) =>
        _path = Path.Combine(dir ?? DefaultDir(), "settings.json");

    public TalkySettings Load()
    {
        try
        {
            return File.Exists(_path)
                ? TalkySettings.Parse(File.ReadAllText(_path))
                : new TalkySettings();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new TalkySettings();
        }
    }

    public void Save(TalkySettings settings)
    {
        try
        {
            var dir = Path.GetDirectoryName(_path);
            // A bare file name has no directory part, so creation is skipped; an existing
            // directory is left as it is.
            if (!string.IsNullOrWhiteSpace(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(_path, settings.Serialize());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Settings are a nicety — a read-only profile keeps the defaults.
        }
    }

    private static string DefaultDir() => TalkyEnvironment.DataDir();
}
