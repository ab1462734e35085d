using World;

namespace GameRunner;

/// <summary>
/// Every input the application collected for one frame, already classified. The skin sees
/// only this and the clocks it is handed: whether the pointer is over something, whether a
/// click landed there, which letters were typed, which navigation key went down. It has no
/// way to ask for a key's state, so it has no way to poll a key either -- and it has no
/// notion of which key navigates, because that mapping is part of the application.
/// </summary>
public sealed class UiInput
{
    /// <summary>The pointer in window pixels, and where its button is.</summary>
    public int MouseX, MouseY;
    /// <summary>
    /// Click marks a press landing this frame, while MouseDown is the button state itself.
    /// </summary>
    public bool Click, MouseDown;

    /// <summary>Scroll notches this frame. Positive is up.</summary>
    public int Wheel;

    /// <summary>
    /// The player is composing text right now.
    /// </summary>
    public bool Composing;

    /// <summary>A line of text was committed this frame.</summary>
    public bool Submit;

    /// <summary>
    /// The dedicated commit key, separate from <see cref="Submit"/>.
    /// </summary>
    public bool Commit;

    /// <summary>Editing, by character, word and line.</summary>
    public bool Backspace, Delete, WordBackspace, WordDelete;
    /// <summary>
    /// Cursor movement, by character, word and line end.
    /// </summary>
    public bool Left, Right, WordLeft, WordRight, Home, End;

    /// <summary>
    /// Classified as a key press; what it cancels is left to the skin.
    /// </summary>
    public bool Escape;

    /// <summary>Menu navigation, and the pacing controls while a recording plays.</summary>
    public bool Up, Down, NextAction;

    /// <summary>
    /// Counts handed over for this frame alongside the flags; the skin does not derive them itself.
    /// </summary>
    public int Turn, Step;
    public bool Touch;

    /// <summary>
    /// Whatever text was typed since the last frame, already assembled by the platform.
    /// </summary>
    public string Typed = "";

    /// <summary>
    /// Unfinished text from the platform's input composer, shown separately from committed Typed
    /// text.
    /// </summary>
    public string Composition = "";

}

/// <summary>
/// One frame of a recording, as the renderer draws it. The renderer reads it and writes nothing.
/// </summary>
public sealed class ReplayView
{
    public ReplayView(EpisodePlayer player, bool paused, double speed, int tick, bool film)
    {
        // Fixed at construction with no setters, so a renderer holding the view cannot change
        // playback through it.
        Player = player;
        Paused = paused;
        Speed = speed;
        Tick = tick;
        Film = film;
    }

    public EpisodePlayer Player { get; }

    /// <summary>
    /// Playback is stopped, either by the player or because the recording has nothing more.
    /// </summary>
    public bool Paused { get; }

    /// <summary>
    /// Playback rate multiplier for the recording.
    /// </summary>
    public double Speed { get; }
    /// <summary>
    /// The frame's tick, passed through as given.
    /// </summary>
    public int Tick { get; }

    public bool Film { get; }
}
