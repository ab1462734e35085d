/*
 * Immutable records for text output: numbered beats, selectable actions, and a status panel of
 * lines and actors, all compared by value.
 */
using System.Collections.Generic;

namespace GameRunner;

/// <summary>
/// Optional fields default to empty strings rather than null.
/// </summary>
public sealed record TextBeat(
    int Seq,
    string Kind,
    string Text,
    string Actor = "",
    string ActorName = "",
    string Verb = "",
    string Target = "",
    string TargetName = "",
    string Object = "",
    string ObjectName = "");

public sealed record TextAction(
    string Id,
    string Verb,
    string Label,
    string Target,
    string TargetName,
    string Object,
    string ObjectName);

/// <summary>
/// Meter is nullable, so an actor can have no meter.
/// </summary>
public sealed record TextStatusActor(
    string Id,
    string Name,
    string Mood,
    double? Meter,
    bool Player);

public sealed record TextStatus(
    string Title,
    IReadOnlyList<string> Lines,
    IReadOnlyList<TextStatusActor> Actors);
