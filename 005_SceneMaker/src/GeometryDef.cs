/*
 * Holds a geometry description as a kind plus a read-only map of named argument values, stored as
 * given.
 */
using System.Collections.Generic;

namespace SceneMaker;

public sealed class GeometryDef
{
    public GeometryDef(GeometryKind kind, IReadOnlyDictionary<string, SceneValue> args)
    {
        Kind = kind; Args = args;
    }
    public GeometryKind Kind { get; }
    public IReadOnlyDictionary<string, SceneValue> Args { get; }
}
