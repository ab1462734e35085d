/*
 * Holds the human-written design documents as read-only values. A null reference list is stored as
 * an empty list, so callers can enumerate the lists without null checks.
 */
using System.Collections.Generic;

namespace GameRunner;

/// <summary>Immutable human authoring inputs.</summary>
public sealed class CharacterDesignDocs {
    public CharacterDesignDocs(string generalGuide, string gameGuide, string visualGuide, string roster,
        IReadOnlyList<string>? textureReferences = null, IReadOnlyList<string>? castReferences = null,
        string direction = "") {
        GeneralGuide = generalGuide; GameGuide = gameGuide; VisualGuide = visualGuide; Roster = roster;
        TextureReferences = textureReferences ?? []; CastReferences = castReferences ?? [];
        Direction = direction;
    }
    public string GeneralGuide { get; }
    public string GameGuide { get; }
    public string VisualGuide { get; }
    public string Roster { get; }
    public IReadOnlyList<string> TextureReferences { get; }
    public IReadOnlyList<string> CastReferences { get; }
    public string Direction { get; }
}
