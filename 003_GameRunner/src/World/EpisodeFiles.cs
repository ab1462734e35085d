using GameRunner;
using TalkyLlm;

namespace World;

/// <summary>
/// One game's save slots: episode files in their own folder of the data directory (a rooted
/// bucket is used as the folder itself).
/// </summary>
public sealed class EpisodeFiles(string bucket)
{
    private readonly string _folder = Path.Combine(TalkyEnvironment.DataDir("episodes"), bucket);

    /// <summary>Every saved episode, newest first. A file that no longer reads as an episode is
    /// listed by its name, with the reason it cannot be played.</summary>
    public IReadOnlyList<EpisodeSlot> List()
    {
        if (!Directory.Exists(_folder)) return [];
        var slots = new List<EpisodeSlot>();
        foreach (var file in Directory.GetFiles(_folder, "*" + Launch.EpisodeExtension))
        {
            try { slots.Add(new EpisodeSlot(file, EpisodeJsonl.Decode(File.ReadAllText(file)).Meta)); }
            catch (Exception error) when (error is FormatException or IOException or UnauthorizedAccessException)
            {
                slots.Add(new EpisodeSlot(file, new EpisodeMeta { Label = Path.GetFileName(file) }, error.Message));
            }
        }
        return slots.OrderByDescending(s => s.Meta.RecordedAt, StringComparer.Ordinal)
            .ThenByDescending(s => s.File, StringComparer.Ordinal).ToList();
    }

    /// <summary>Saves an episode's text under <paramref name="name"/>.</summary>
    public void Write(string name, string text)
    {
        Directory.CreateDirectory(_folder);
        File.WriteAllText(Path.Combine(_folder, name + Launch.EpisodeExtension), text);
    }

    /// <summary>The text of a listed slot's file.</summary>
    public string Read(string file) => File.ReadAllText(Path.Combine(_folder, file));
}
