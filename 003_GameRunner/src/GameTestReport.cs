using System.Collections.Generic;
using System.Linq;

namespace GameRunner;

/// <summary>Each check a game test made, in order; the test passes when every one did.</summary>
public sealed class GameTestReport
{
    private readonly List<(bool Ok, string Label, string? Detail)> _checks = [];

    public IReadOnlyList<(bool Ok, string Label, string? Detail)> Checks => _checks;
    public bool Passed => _checks.All(c => c.Ok);

    public void Add(bool ok, string label, string? detail) => _checks.Add((ok, label, detail));

    /// <summary>One line per check: "ok" or "FAIL", the label, and why it failed.</summary>
    public override string ToString() => string.Join("\n", _checks.Select(c =>
        (c.Ok ? "ok   " : "FAIL ") + c.Label + (c.Detail is { Length: > 0 } d ? ": " + d : "")));
}
