using System.Collections.Generic;

namespace GameRunner;

/// <summary>
/// How one scheduler batch went: which characters were asked to act and
/// how each attempt ended. Aggregated across a user's turn (one user
/// message can fan out into several batches) so a character the LLM
/// silently skipped shows up in the host log instead of vanishing —
/// otherwise a "why didn't X respond" trail ends at the dialog timeout
/// with no record of who was asked.
/// </summary>
public sealed class TurnOutcomes
{
    public int Attempted;        // characters asked to act (dialog)
    public int Spoken;           // produced dialog, SayTo survived validation
    public int Silent;           // deliberately silent (dialog stop reason)
    public int DialogFailed;     // dialog gen ended other than Stop
    public int DialogTimedOut;   // dialog gen cut off by the timeout
    public int DecisionFailed;   // no decision reply at all
    public int DecisionTimedOut; // decision cut off by the timeout
    public int DialogRetried;    // attempts that answered but SayTo failed validation

    public override string ToString()
    {
        // Attempted and Spoken always appear, even at zero, so a batch that asked nobody still
        // logs "0 attempted, 0 spoken"; other counts show only when positive.
        var parts = new List<string> { Attempted + " attempted", Spoken + " spoken" };
        if (Silent > 0) parts.Add(Silent + " silent");
        if (DialogRetried > 0) parts.Add(DialogRetried + " dialog retried");
        if (DialogFailed > 0) parts.Add(DialogFailed + " dialog failed");
        if (DialogTimedOut > 0) parts.Add(DialogTimedOut + " dialog timed out");
        if (DecisionFailed > 0) parts.Add(DecisionFailed + " decision failed");
        if (DecisionTimedOut > 0) parts.Add(DecisionTimedOut + " decision timed out");
        // Example: 3 attempted, 1 spoken, 2 silent gives "3 attempted, 1 spoken, 2 silent".
        return string.Join(", ", parts);
    }
}
