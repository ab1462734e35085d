// Stands in for Silk.NET.Windowing (not served). A window with no screen: Run raises Load, then
// Update and Render 60 times a second in real time until Close(), then Closing. It gains focus
// after Load; fullscreen resizes it to the made-up screen, and minimising or the typist's {blur}
// takes its focus away, each raised at the next frame as a window system would. Its native handle
// is a made-up X11 one, so Silk's WebGPUSurface.CreateWebGPUSurface runs. Its keyboard and mouse
// are Silk.NET.Input's stand-in typist (Input.cs).
using System.Diagnostics;
using Silk.NET.Core.Contexts;
using Silk.NET.Input;
using Silk.NET.Maths;

namespace Silk.NET.Windowing;

public static class Window
{
    public static IWindow Create(WindowOptions options) => new StandinWindow(options);
}

public struct WindowOptions
{
    public Vector2D<int> Size { get; set; }
    public string Title { get; set; }

    public static WindowOptions Default => new() { Size = new(1280, 720), Title = "Silk.NET Window" };
}

public enum WindowState
{
    Normal,
    Minimized,
    Fullscreen
}

public interface IView : INativeWindowSource, IDisposable
{
    Vector2D<int> Size { get; }
    Vector2D<int> FramebufferSize { get; }
    event Action? Load;
    event Action<double>? Update;
    event Action<double>? Render;
    event Action<Vector2D<int>>? Resize;
    event Action<Vector2D<int>>? FramebufferResize;
    event Action<bool>? FocusChanged;
    event Action? Closing;
    void Run();
    void Close();
}

public interface IWindow : IView
{
    string Title { get; set; }
    WindowState WindowState { get; set; }
    Vector2D<int> Position { get; }
    void Focus();
}

internal sealed class StandinWindow(WindowOptions options) : IWindow
{
    private const double FramesPerSecond = 60;
    private static readonly Vector2D<int> Screen = new(1920, 1080);

    private Vector2D<int> _size = options.Size, _normalSize = options.Size;
    private WindowState _state = WindowState.Normal, _shownState = WindowState.Normal;
    private bool _focused, _wantFocus = true, _closing;

    internal Typist Keyboard { get; } = new();

    public INativeWindow? Native { get; } = new X11Handle();
    public string Title { get; set; } = options.Title;
    public Vector2D<int> Position => Vector2D<int>.Zero;
    public Vector2D<int> Size => _size;
    public Vector2D<int> FramebufferSize => _size;

    public WindowState WindowState
    {
        get => _state;
        set
        {
            _state = value;
            if (value == WindowState.Minimized) _wantFocus = false;
        }
    }

    public event Action? Load;
    public event Action<double>? Update;
    public event Action<double>? Render;
    public event Action<Vector2D<int>>? Resize;
    public event Action<Vector2D<int>>? FramebufferResize;
    public event Action<bool>? FocusChanged;
    public event Action? Closing;

    public void Focus() => _wantFocus = true;
    internal void Blur() => _wantFocus = false;
    public void Close() => _closing = true;

    public void Run()
    {
        Load?.Invoke();
        var clock = Stopwatch.StartNew();
        var last = 0.0;
        for (long frame = 1; !_closing; frame++)
        {
            var now = clock.Elapsed.TotalSeconds;
            DoEvents(now);
            if (!_closing) Update?.Invoke(now - last);
            if (!_closing) Render?.Invoke(now - last);
            last = now;
            var wait = frame / FramesPerSecond - clock.Elapsed.TotalSeconds;
            if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
        }
        Closing?.Invoke();
    }

    // What the window system reports between frames: state and focus changes, then keys.
    private void DoEvents(double now)
    {
        if (_shownState != _state)
        {
            if (_state == WindowState.Fullscreen) { _normalSize = _size; Resized(Screen); }
            else if (_shownState == WindowState.Fullscreen) Resized(_normalSize);
            _shownState = _state;
        }
        if (_focused != _wantFocus)
        {
            _focused = _wantFocus;
            FocusChanged?.Invoke(_focused);
        }
        Keyboard.Tick(this, now);
    }

    private void Resized(Vector2D<int> size)
    {
        _size = size;
        Resize?.Invoke(size);
        FramebufferResize?.Invoke(size);
    }

    // Nothing native to free.
    public void Dispose() { }

    private sealed class X11Handle : INativeWindow
    {
        public NativeWindowFlags Kind => NativeWindowFlags.X11;
        public (nint Display, nuint Window)? X11 => (0x5117, 0x2a00001);
        public nint? Cocoa => null;
        public (nint Display, nint Surface)? Wayland => null;
        public nint? WinRT => null;
        public (nint Window, uint Framebuffer, uint Colorbuffer, uint ResolveFramebuffer)? UIKit => null;
        public (nint Hwnd, nint HDC, nint HInstance)? Win32 => null;
        public (nint Display, nint Window)? Vivante => null;
        public (nint Window, nint Surface)? Android => null;
        public nint? Glfw => null;
        public nint? Sdl => null;
        public nint? DXHandle => null;
        public (nint? Display, nint? Surface)? EGL => null;
    }
}
