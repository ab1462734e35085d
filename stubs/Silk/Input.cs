// Stands in for Silk.NET.Input (not served). The window's one keyboard stands for a person
// typing: each line of the file or pipe named by STANDIN_KEYS is typed, one line a second, as
// its characters and then Enter. A line such as {Escape}, {Down} or {Enter} presses that key
// (held a tenth of a second), and {wait 5} pauses five seconds. {click 640 360} moves the window's
// one mouse to that point of the window and clicks its left button (held as long as a key);
// {blur} and {focus} switch away from the window and back. When the input ends, the person
// closes the window. With STANDIN_KEYS unset nobody types. Nobody turns the mouse's wheel.
using System.Collections.Concurrent;
using System.Globalization;
using System.Numerics;
using Silk.NET.Windowing;

namespace Silk.NET.Input;

public static class InputWindowExtensions
{
    public static IInputContext CreateInput(this IView view) => new InputContext(((StandinWindow)view).Keyboard);
}

public interface IInputContext
{
    IReadOnlyList<IKeyboard> Keyboards { get; }
    IReadOnlyList<IMouse> Mice { get; }
}

public interface IKeyboard
{
    event Action<IKeyboard, Key, int>? KeyDown;
    event Action<IKeyboard, Key, int>? KeyUp;
    event Action<IKeyboard, char>? KeyChar;
    string ClipboardText { get; set; }
}

public interface IMouse
{
    Vector2 Position { get; }
    bool IsButtonPressed(MouseButton button);
    event Action<IMouse, ScrollWheel>? Scroll;
}

public enum MouseButton
{
    Left
}

public readonly record struct ScrollWheel(float X, float Y);

// Silk's key codes (those of GLFW) for the keys the player reads.
public enum Key
{
    Unknown = -1,
    Space = 32,
    B = 66,
    V = 86,
    Escape = 256,
    Enter = 257,
    Tab = 258,
    Backspace = 259,
    Delete = 261,
    Right = 262,
    Left = 263,
    Down = 264,
    Up = 265,
    Home = 268,
    End = 269,
    KeypadEnter = 335,
    ControlLeft = 341,
    AltLeft = 342,
    SuperLeft = 343,
    ControlRight = 345,
    AltRight = 346,
    SuperRight = 347
}

internal sealed record InputContext(Typist Keyboard) : IInputContext
{
    public IReadOnlyList<IKeyboard> Keyboards => [Keyboard];
    public IReadOnlyList<IMouse> Mice => [Keyboard.Mouse];
}

internal sealed class Mouse : IMouse
{
    internal bool Left { get; set; }
    public Vector2 Position { get; set; }
    public bool IsButtonPressed(MouseButton button) => button == MouseButton.Left && Left;
    public event Action<IMouse, ScrollWheel>? Scroll { add { } remove { } }
}

internal sealed class Typist : IKeyboard
{
    private const double LineGap = 1;
    private const int HoldFrames = 6;             // a tenth of a second at 60 frames a second

    // Lines as read; null marks the end of the input.
    private readonly ConcurrentQueue<string?> _lines = new();
    // One entry per frame: the key events of that frame, or null for a frame with none.
    private readonly Queue<Action?> _frames = new();
    private double _due = LineGap;

    public event Action<IKeyboard, Key, int>? KeyDown;
    public event Action<IKeyboard, Key, int>? KeyUp;
    public event Action<IKeyboard, char>? KeyChar;
    public string ClipboardText { get; set; } = "";
    internal Mouse Mouse { get; } = new();

    public Typist()
    {
        // The file or pipe is read on a thread of its own, since a pipe blocks until written.
        if (Environment.GetEnvironmentVariable("STANDIN_KEYS") is { Length: > 0 } path)
            new Thread(() =>
            {
                foreach (var line in File.ReadLines(path)) _lines.Enqueue(line);
                _lines.Enqueue(null);
            }) { IsBackground = true, Name = "STANDIN_KEYS" }.Start();
    }

    // Called by the window once a frame, before Update, with the seconds since Run began.
    internal void Tick(StandinWindow window, double now)
    {
        if (_frames.TryDequeue(out var keys))
        {
            keys?.Invoke();
            if (_frames.Count == 0) _due = now + LineGap;
            return;
        }
        if (now < _due || !_lines.TryDequeue(out var line)) return;
        if (line is null) { window.Close(); return; }
        if (line.StartsWith("{wait ", StringComparison.Ordinal) && line.EndsWith('}'))
        {
            _due = now + double.Parse(line[6..^1], CultureInfo.InvariantCulture);
            return;
        }
        if (line is "{blur}" or "{focus}")
        {
            _frames.Enqueue(line == "{blur}" ? window.Blur : window.Focus);
            return;
        }
        if (line.StartsWith("{click ", StringComparison.Ordinal) && line.EndsWith('}'))
        {
            var xy = line[7..^1].Split(' ').Select(n => float.Parse(n, CultureInfo.InvariantCulture)).ToArray();
            _frames.Enqueue(() => Mouse.Position = new Vector2(xy[0], xy[1]));
            Hold(() => Mouse.Left = true, () => Mouse.Left = false);
            return;
        }
        if (line.StartsWith('{') && line.EndsWith('}'))
        {
            if (!Enum.TryParse<Key>(line[1..^1], out var key) || !Enum.IsDefined(key) || key == Key.Unknown)
                throw new InvalidDataException($"STANDIN_KEYS: no key named {line}");
            Hold(() => KeyDown?.Invoke(this, key, 0), () => Up(key));
            return;
        }
        // Each character goes down with its key, and that key comes up the next frame as the
        // next one goes down; Enter ends the line.
        Key? held = null;
        foreach (var ch in line)
        {
            var (release, key) = (held, KeyOf(ch));
            _frames.Enqueue(() => { Up(release); KeyDown?.Invoke(this, key, 0); KeyChar?.Invoke(this, ch); });
            held = key;
        }
        var last = held;
        _frames.Enqueue(() => { Up(last); KeyDown?.Invoke(this, Key.Enter, 0); });
        _frames.Enqueue(() => Up(Key.Enter));
    }

    // Pressed now and released a tenth of a second later.
    private void Hold(Action press, Action release)
    {
        _frames.Enqueue(press);
        for (var i = 1; i < HoldFrames; i++) _frames.Enqueue(null);
        _frames.Enqueue(release);
    }

    private void Up(Key? key)
    {
        if (key is { } k) KeyUp?.Invoke(this, k, 0);
    }

    private static Key KeyOf(char ch) =>
        ch == ' ' ? Key.Space
        : char.IsAsciiLetter(ch) && Enum.TryParse<Key>(char.ToUpperInvariant(ch).ToString(), out var key) ? key
        : Key.Unknown;
}
