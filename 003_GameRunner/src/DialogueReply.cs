/*
 * Holds the outcome of an NPC dialogue turn. DialogueReply pairs the NPC's reaction with its
 * candidate actions, and its Dialog reads the reaction's text. DialogueDraft carries a drafted
 * line along with the turn context and the two prompt message lists.
 */
using System.Collections.Generic;
using TalkyLlm;
using World;

namespace GameRunner;

public sealed class DialogueReply {
  public DialogueReply(NpcReaction reaction, IReadOnlyList<ActionCandidate> candidates) {
    Reaction = reaction;
    Candidates = candidates;
  }

  public NpcReaction Reaction { get; }
  public IReadOnlyList<ActionCandidate> Candidates { get; }
  public string Dialog => Reaction.Dialog;
}

public sealed class DialogueDraft {
  /// <summary>
  /// The constructor, the context and the prompts are internal, so only this assembly can create
  /// drafts or read their prompts.
  /// </summary>
  internal DialogueDraft(
    string target,
    string brain,
    int cause,
    string dialog,
    NpcTurnContext context,
    IReadOnlyList<TalkyMessage> dialogPrompt,
    IReadOnlyList<TalkyMessage> decisionPrompt
  ) {
    Target = target;
    Brain = brain;
    Cause = cause;
    Dialog = dialog;
    Context = context;
    DialogPrompt = dialogPrompt;
    DecisionPrompt = decisionPrompt;
  }

  public string Target { get; }
  public string Brain { get; }
  public int Cause { get; }
  public string Dialog { get; }
  internal NpcTurnContext Context { get; }
  internal IReadOnlyList<TalkyMessage> DialogPrompt { get; }
  internal IReadOnlyList<TalkyMessage> DecisionPrompt { get; }
}
