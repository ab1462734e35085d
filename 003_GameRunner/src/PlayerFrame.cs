using System.Text.Json;
using TalkyLlm;

namespace GameRunner;

/// Immutable viewport size supplied by the player's UI.
public sealed record PlayerViewport(int Width, int Height);

/// Pixel bounds of an element on screen.
public sealed record PlayerBounds(int X, int Y, int Width, int Height);

/// Button, slider, or other interactive control in the current surface.
public sealed record PlayerControl(
    string Id, string Role, string Label, PlayerBounds Bounds,
    bool Enabled, string Shortcut = "", string Value = "");

/// Addressable character in the current authored view.
public sealed record PlayerCharacter(
    string Id, string Name, PlayerBounds Bounds, bool Talkable, bool Addressed);

/// One visible line of dialogue.
public sealed record PlayerSpeech(
    int Seq, string Speaker, string SpeakerName, string Text, bool Complete,
    string To = "", string ToName = "");

/// Centered narration card.
public sealed record PlayerCard(string Text, string Subtitle);
