using Cel;
using SceneMaker;

namespace GameRunner;

/// <summary>A body for the UI world map: its id drives the color, half-height positions its tag. An observation
/// ladder fills Head (Halt eyeline, five feet), Mouth (LowTalk eyeline, five feet), or Chest (Touch height, the
/// body center) when its character has a computed standing pose; the others are authored lanes and stay zero.
/// Posed marks a ladder body that also has a standing-room outline; the map draws every outline larger while any
/// ladder body is Posed.</summary>
public readonly record struct UiActor(string Id, double HalfH, Vec3 Head = default, Vec3 Mouth = default, Vec3 Chest = default, bool Posed = false);
