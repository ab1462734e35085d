/*
 * Parses a markdown roster table into validated entries. Read finds the first row whose cells
 * match Header, ignoring case, bold and backticks. It skips the separator row below it and reads
 * rows until the first line that is not a table row. It rejects rows with the wrong cell count, an
 * empty table, and names that repeat when case is ignored. Find parses the whole table again on
 * each call and selects one entry by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GameRunner;

/// <summary>
/// Every cell is required and trimmed; Id is recomputed from Name through Slug on each read.
/// </summary>
public sealed class CharacterRosterEntry {
    public CharacterRosterEntry(string name, string category, string rule, string mechanic, string proactive) {
        Name = Need(name, nameof(name)); Category = Need(category, nameof(category)); Rule = Need(rule, nameof(rule));
        Mechanic = Need(mechanic, nameof(mechanic)); Proactive = Need(proactive, nameof(proactive));
    }
    public string Name { get; } public string Category { get; } public string Rule { get; }
    public string Mechanic { get; } public string Proactive { get; }
    public string Id => Drama.DramaIds.Slug(Name);
    private static string Need(string value, string name) =>
        string.IsNullOrWhiteSpace(value) ? throw new ArgumentException("A roster " + name + " is required.", name) : value.Trim();
}

/// <summary>Reads the human roster table and assigns its names exactly once.</summary>
public static class CharacterRoster {
    static readonly string[] Header = ["name", "pair / category", "decision rule", "derived vote", "proactive behavior"];

    public static IReadOnlyList<CharacterRosterEntry> Read(string markdown) {
        var lines = markdown.Replace("\r\n", "\n").Split('\n');
        // The bound leaves room for a separator row and at least one data row after a header.
        for (var index = 0; index < lines.Length - 2; index++) {
            if (!Cells(lines[index]).Select(Normal).SequenceEqual(Header)) continue;
            var entries = new List<CharacterRosterEntry>();
            // Starting two rows below the header skips the separator row without inspecting it.
            for (var row = index + 2; row < lines.Length; row++) {
                var cells = Cells(lines[row]);
                if (cells.Count == 0) break;
                // row + 1 turns the zero-based index into the line number a person sees in the
                // file.
                if (cells.Count != Header.Length) throw new FormatException("Roster row " + (row + 1) + " has " + cells.Count + " cells; expected " + Header.Length + ".");
                entries.Add(new CharacterRosterEntry(Clean(cells[0]), Clean(cells[1]), Clean(cells[2]), Clean(cells[3]), Clean(cells[4])));
            }
            if (entries.Count == 0) throw new FormatException("The roster table has no character rows.");
            var duplicate = entries.GroupBy(x => x.Name, StringComparer.OrdinalIgnoreCase).FirstOrDefault(x => x.Count() > 1);
            if (duplicate is not null) throw new FormatException("Roster name appears more than once: " + duplicate.Key);
            return entries;
        }
        throw new FormatException("No core juror table was found.");
    }

    public static CharacterRosterEntry Find(string markdown, string name) =>
        Read(markdown).SingleOrDefault(x => string.Equals(x.Name, name.Trim(), StringComparison.OrdinalIgnoreCase))
        ?? throw new FormatException("Roster character not found: " + name.Trim());

    private static IReadOnlyList<string> Cells(string line) {
        var value = line.Trim();
        // "| a | b |" gives ["a", "b"]; a line without a leading and a trailing pipe gives an
        // empty list, which ends the table in Read.
        return !value.StartsWith('|') || !value.EndsWith('|') ? [] : value[1..^1].Split('|').Select(x => x.Trim()).ToArray();
    }

    private static string Clean(string value) => value.Replace("**", "").Replace("`", "").Trim();
    private static string Normal(string value) => Clean(value).ToLowerInvariant();
}
