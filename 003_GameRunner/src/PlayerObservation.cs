/*
 * Bundles screen, turn and tick, card, percepts, actions, speech, controls, status and end-state
 * fields into one value.
 */
using System.Collections.Generic;

namespace GameRunner;

/// <summary>
/// Generated equality compares the list properties by reference, so two observations whose lists
/// hold equal items but are separate objects are unequal.
/// </summary>
public sealed record PlayerObservation(
  string Type, int Version, string Revision,
  int Cursor,
  string Screen,
  string Activity, string ActivityTarget,
  IReadOnlyList<string> Accepts,
  PlayerViewport Viewport,
  int Turn, int Tick,
  string Title, string Description, string Feedback,
  PlayerCard Card,
  TextPlayer Player,
  IReadOnlyList<TextPercept> Percepts,
  IReadOnlyList<TextTalker> Talkers,
  IReadOnlyList<TextAction> Actions,
  IReadOnlyList<TextBeat> Beats,
  IReadOnlyList<PlayerSpeech> Speech,
  IReadOnlyList<PlayerCharacter> Characters,
  IReadOnlyList<PlayerControl> Controls,
  IReadOnlyList<TextStatus> Status,
  bool Ended, string Outcome
);
