using System.Globalization;
using GameRunner;

namespace World;

/// <summary>Names for recorded playthroughs.</summary>
public static class EpisodeNames
{
    /// <summary>The label a save is offered under: the game's title and the ending reached.</summary>
    public static string Default(string title, string outcome) =>
        string.Join(" — ", new[] { title.Trim(), outcome.Trim() }.Where(part => part.Length > 0)) is { Length: > 0 } name
            ? name : "Playthrough";

    /// <summary>An exported file's name, telling its game, label and UTC time apart from any other:
    /// <c>room-a_bed_for_the_night-20260101-120000.episode.jsonl</c>.</summary>
    public static string Portable(string label, string cartridgeId, DateTime at) =>
        Ids.Slug(cartridgeId, "game") + "-" + Ids.Slug(label, "playthrough") + "-" +
        at.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + Launch.EpisodeExtension;
}
