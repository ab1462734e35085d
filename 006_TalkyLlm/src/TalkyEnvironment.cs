/*
 * Loads KEY=VALUE lines from the nearest .env file into the process environment without replacing
 * variables that already have a value, and reads them back as strings or on/off flags. LoadNearest
 * finds a file through Find, and LoadFile parses it line by line, with Clean handling quotes and
 * inline comments. The class also works out where save data and caches go: local application data
 * by default, or a configured cache root when the PlayerCacheDir variable is set.
 */
namespace TalkyLlm;

public static class TalkyEnvironment
{
    public const string Product = "Dramatoric";
    public const string ServerUrl = "TALKY_LLM_SERVER_URL";
    public const string PlayerToken = "TALKY_PLAYER_TOKEN";
    public const string PlayerCacheDir = "TALKY_PLAYER_CACHE_DIR";
    public const string AuthProxy = "TALKY_AUTH_PROXY";
    public const string AuthoringShell = "talky-card";
    public const string TtsCache = "TALKY_TTS_CACHE";

    /// <summary>
    /// Roots are tried in order. The first root whose own directory or one of its ancestors holds a
    /// .env stops the search, so later roots are never looked at. Returns null when no root yields
    /// a file.
    /// </summary>
    public static string? LoadNearest(params string[] roots)
    {
        foreach (var root in roots)
        {
            var file = Find(root);
            if (file is not null) { LoadFile(file); return file; }
        }
        return null;
    }

    public static void LoadFile(string path)
    {
        foreach (var raw in File.ReadLines(path))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
            // Shell-style "export NAME=value" lines are read as if the prefix were absent.
            if (line.StartsWith("export ", StringComparison.Ordinal)) line = line[7..].TrimStart();
            var index = line.IndexOf('=');
            // An index of 0 or below skips lines with no '=' and lines that start with '=', which
            // have no name.
            if (index <= 0) continue;
            var name = line[..index].Trim();
            var value = Clean(line[(index + 1)..].Trim());
            // A name that already has a value is not overwritten. Process variables therefore beat
            // the file, and an earlier line with a value beats a later duplicate.
            if (name.Length > 0 && Environment.GetEnvironmentVariable(name) is null) Environment.SetEnvironmentVariable(name, value);
        }
    }

    public static string? Get(string name) => Environment.GetEnvironmentVariable(name);
    /// <summary>
    /// Only 1, true, yes or on count, after trimming and ignoring case. For example " Yes " gives
    /// true, while "2" or an unset variable gives false.
    /// </summary>
    public static bool On(string name)
    {
        var value = Get(name)?.Trim().ToLowerInvariant();
        return value is "1" or "true" or "yes" or "on";
    }

    /// <summary>Game-local zero-billing mode: clears remote connection variables before services start.</summary>
    public static void UseOffline()
    {
        Environment.SetEnvironmentVariable(ServerUrl, "");
        Environment.SetEnvironmentVariable(PlayerToken, "");
    }

    /// <summary>Writable directory for save data (settings, profiles), <c>%LocalAppData%\Dramatoric\&lt;name&gt;</c>.</summary>
    public static string DataDir() => Path.Combine(AppDataRoot(), Product);
    public static string DataDir(string name) => Path.Combine(DataDir(), name);

    /// <summary>Cache directory for client-local artifacts (TTS clips, graph caches).</summary>
    internal static string CacheDir(string name)
    {
        var configured = Get(PlayerCacheDir);
        // With PlayerCacheDir set to a non-blank path, the result is that path, then Product, then
        // name. Otherwise it falls back to the same folder DataDir(name) gives.
        return !string.IsNullOrWhiteSpace(configured) ? Path.Combine(configured, Product, name) : DataDir(name);
    }

    private static string AppDataRoot()
    {
        var folder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // Falls back to the application's base directory when the platform reports no local
        // application data folder.
        return !string.IsNullOrWhiteSpace(folder) ? folder : AppContext.BaseDirectory;
    }

    private static string? Find(string root)
    {
        // A root that is not an existing directory is taken as a file path, and the search starts
        // in the folder that contains it. The loop climbs through parents and ends after the
        // filesystem root, whose Parent is null.
        for (DirectoryInfo? d = Directory.Exists(root) ? new(root) : new FileInfo(root).Directory; d is not null; d = d.Parent)
        {
            var file = Path.Combine(d.FullName, ".env");
            if (File.Exists(file)) return file;
        }
        return null;
    }

    private static string Clean(string value)
    {
        // A value wrapped in matching quotes is returned without them and kept whole, so "a # b"
        // gives a # b. An unquoted a # b is cut at the first " #" and gives a, but a#b has no
        // space before the '#' and stays as it is.
        if (value.Length >= 2 && (value[0] is '"' or '\'') && value[^1] == value[0]) return value[1..^1];
        var comment = value.IndexOf(" #", StringComparison.Ordinal);
        return comment < 0 ? value : value[..comment].TrimEnd();
    }
}
