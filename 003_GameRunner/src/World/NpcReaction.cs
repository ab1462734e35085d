using System.Globalization;

namespace World;

/// <summary>
/// What a mind does on its turn: the line it says (empty for silence), the thought it keeps to
/// itself and the numbers of the candidate actions it takes. Replies come as labelled lines,
/// <c>Dialog: …</c> for the dialog call and <c>Thought: …</c> / <c>Actions: 1, 3</c> for the
/// decision; a label's text runs on until the next label.
/// </summary>
public sealed class NpcReaction(string dialog, string thought, IReadOnlyList<int> actions)
{
    private static readonly string[] Labels = ["Dialog", "Thought", "Actions"];

    public string Dialog { get; } = dialog;
    public string Thought { get; } = thought;
    public IReadOnlyList<int> Actions { get; } = actions;

    /// <summary>The line a dialog reply says, without its label and outer quotes; empty when it
    /// keeps silent. A reply with no Dialog line is not a reply.</summary>
    public static string ParseDialog(string raw) =>
        Field(raw, "Dialog") ?? throw new FormatException("the dialog reply has no 'Dialog:' line");

    /// <summary>The decision a reply makes about the drafted line: its thought, and each action
    /// number named once, in order. A reply that names none takes no action.</summary>
    public static NpcReaction ParseDecision(string raw, string dialog)
    {
        var numbers = new List<int>();
        foreach (var word in (Field(raw, "Actions") ?? "").Split([',', ' ', ';'], StringSplitOptions.RemoveEmptyEntries))
            if (int.TryParse(word.Trim('.', '#'), NumberStyles.None, CultureInfo.InvariantCulture, out var n) && !numbers.Contains(n))
                numbers.Add(n);
        return new NpcReaction(dialog, Field(raw, "Thought") ?? "", numbers);
    }

    /// <summary>The text after a label, up to the next label, trimmed and unquoted; null when the
    /// reply has no such label.</summary>
    private static string? Field(string raw, string label)
    {
        string? found = null;
        var text = new List<string>();
        foreach (var line in raw.Replace("\r", "").Split('\n'))
        {
            var trimmed = line.Trim().TrimStart('*').Trim();
            var at = Labels.FirstOrDefault(l => trimmed.StartsWith(l + ":", StringComparison.OrdinalIgnoreCase));
            if (at != null)
            {
                if (found != null) break;
                if (at != label) continue;
                found = label;
                text.Add(trimmed[(label.Length + 1)..]);
            }
            else if (found != null) text.Add(line);
        }
        if (found == null) return null;
        var value = string.Join("\n", text).Trim().Trim('*').Trim();
        return value.Length >= 2 && value[0] == '"' && value[^1] == '"' ? value[1..^1].Trim() : value;
    }
}
