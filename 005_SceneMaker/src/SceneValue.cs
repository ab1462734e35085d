/*
 * Holds an immutable tagged value. The static factories pair a kind with a payload, and the As
 * accessors cast the payload back, throwing SceneLoadException when it has a different type. The
 * Or accessors check Kind instead and return the fallback on a mismatch, so callers can choose
 * between strict and tolerant reads.
 */
using System.Collections.Generic;

namespace SceneMaker;

/// <summary>A loosely-typed JSON-like value: the typed payload of an entity
/// definition before any renderer interprets it.</summary>
public sealed class SceneValue
{
    /// <summary>
    /// Holds a string, a boxed double or bool, a list, a map or null, matching Kind; a list or map
    /// is kept as the reference that was passed in.
    /// </summary>
    private readonly object? _value;

    private SceneValue(SceneValueKind kind, object? value)
    {
        Kind = kind; _value = value;
    }

    public SceneValueKind Kind { get; }

    public string AsString =>
        _value as string ?? throw new SceneLoadException("expected string");
    /// <summary>
    /// Unboxes through double?, so a Null value or any payload that is not a number throws.
    /// </summary>
    public double AsNumber =>
        (_value as double?) ?? throw new SceneLoadException("expected number");
    public bool AsBool =>
        (_value as bool?) ?? throw new SceneLoadException("expected bool");
    public IReadOnlyList<SceneValue> AsList =>
        _value as IReadOnlyList<SceneValue> ?? throw new SceneLoadException("expected list");
    public IReadOnlyDictionary<string, SceneValue> AsMap =>
        _value as IReadOnlyDictionary<string, SceneValue>
        ?? throw new SceneLoadException("expected map");

    public static SceneValue Null() => new(SceneValueKind.Null, null);
    public static SceneValue String(string value) => new(SceneValueKind.String, value);
    public static SceneValue Number(double value) => new(SceneValueKind.Number, value);
    public static SceneValue Bool(bool value) => new(SceneValueKind.Bool, value);
    public static SceneValue List(IReadOnlyList<SceneValue> value) => new(SceneValueKind.List, value);
    public static SceneValue Map(IReadOnlyDictionary<string, SceneValue> value) =>
        new(SceneValueKind.Map, value);

    /// <summary>
    /// A Null value yields the fallback here, whereas AsString would throw.
    /// </summary>
    public string StringOr(string fallback) => Kind == SceneValueKind.String ? AsString : fallback;
    public double NumberOr(double fallback) => Kind == SceneValueKind.Number ? AsNumber : fallback;
    public bool BoolOr(bool fallback) => Kind == SceneValueKind.Bool ? AsBool : fallback;
}
