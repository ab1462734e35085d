/*
 * Runs real-time play in a desktop window, where the window's load, update, render, resize, focus
 * and closing events drive cartridge loading, the turn loop, audio, replay and drawing on one
 * thread. Keyboard and mouse callbacks only record state (held keys, per-frame key edges, typed
 * text and queued editing actions), and DrainInput turns that state into one UiInput per frame and
 * then clears it. Loading a cartridge rebuilds the services, voice, GPU and world. Starting a game
 * may first run preparation passes on a background task, which Update polls each frame before
 * adopting the resulting manifest and building the world. Saved or recorded episodes can be
 * replayed in a separate world or continued from any revealed record, with a parent id and fork
 * tick tracking the branch lineage.
 */
using System.Globalization;
using Drama;
using NLayer;
using Silk.NET.Input;
using Silk.NET.Maths;
using Silk.NET.Windowing;
using SceneMaker;
using TalkyLlm;
using World;

namespace GameRunner.Render;

/// Real-time play: the shell's window loop, Talky's turn loop, the current 3D renderer,
/// and the current in-canvas UI raster.
internal sealed class Live
{
    /// <summary>
    /// Search roots for bundle discovery, used by the cartridge list, by episode loading and for
    /// the default assets of generated plays.
    /// </summary>
    private readonly IReadOnlyList<string> _roots;
    /// <summary>
    /// When set, OnLoad loads this bundle instead of opening the selector, and LoadEpisode prefers
    /// it over a catalog lookup.
    /// </summary>
    private readonly Bundle? _boot;
    private readonly string? _episodePath;
    private readonly double _replaySpeed;
    /// <summary>
    /// A fixed playthrough seed; when null, BeginPrologue mints one from the UTC clock and
    /// BuildWorld passes null through.
    /// </summary>
    private readonly long? _seed;
    private readonly ShellConfig _shell;
    /// <summary>
    /// A command-line voiceover choice that overrides the saved setting for this run.
    /// </summary>
    private readonly bool? _voiceoverCli;
    private readonly ViewportSize _viewport;
    /// <summary>
    /// Polled in each Update through Consume; its Url is also passed into the Talky options built
    /// for every cartridge.
    /// </summary>
    private readonly PortalReturn? _portalReturn;
    /// <summary>
    /// When null, PublishObservation does nothing.
    /// </summary>
    private readonly DesktopAgentBridge? _agent;
    private readonly SettingsStore _settings = new(null);

    public Live(Bundle? boot, IReadOnlyList<string> roots, string? episodePath, double replaySpeed,
        long? seed, ShellConfig shell, bool? voiceover, ViewportSize? viewport,
        PortalReturn? portalReturn, DesktopAgentBridge? agent = null, RenderStyle? style = null)
    {
        _boot = boot;
        _style = style;
        _roots = roots;
        _episodePath = episodePath;
        // Non-positive speeds fall back to normal speed, so 0 or -2 both become 1.0.
        _replaySpeed = replaySpeed > 0 ? replaySpeed : 1.0;
        _seed = seed;
        _shell = shell;
        _voiceoverCli = voiceover;
        // An explicit viewport wins; otherwise the shell's default size is used.
        _viewport = viewport ?? shell.Viewport;
        _portalReturn = portalReturn;
        _agent = agent;
    }

    /// <summary>Opens the window at the viewport size under the shell's title and plays until it closes.</summary>
    public void Run()
    {
        // Handlers are attached before Run because Run blocks in the window loop until the window
        // closes, and the window is disposed only after that.
        _window = Window.Create(WindowOptions.Default with { Size = new Vector2D<int>(_viewport.W, _viewport.H), Title = _shell.Title });
        _window.Load += OnLoad;
        _window.Update += OnUpdate;
        _window.Render += OnRender;
        _window.FramebufferResize += OnResize;
        _window.Closing += OnClosing;
        _window.FocusChanged += OnFocusChanged;
        _window.Run();
        _window.Dispose();
    }

    private IWindow _window = null!;
    private IKeyboard? _keyboard;
    private IMouse? _mouse;
    /// <summary>
    /// While composition is active, KeyDown is ignored so that input-method keystrokes are not also
    /// taken as edits or shortcuts.
    /// </summary>
    private MacComposition? _composition;
    private Gpu? _gpu;
    /// <summary>
    /// The view that draws _stages on the current GPU; it is disposed and rebuilt whenever the GPU
    /// or the world is replaced.
    /// </summary>
    private StageTreeView? _stage;
    private StageInstance? _stages;
    private GameManifest _game = null!;
    private readonly GameUi _ui = new();
    private readonly Raster _raster = new();
    private readonly UiInput _uiInput = new();
    private readonly RenderStyle _style;
    /// <summary>
    /// Signature of the pass layers the current _game was built from; "" means the authored
    /// manifest. AdoptGame and BindEpisodeGame compare against it to skip needless rebuilds.
    /// </summary>
    private string _layersSig = "";
    /// <summary>
    /// The manifest exactly as loaded from the cartridge, before any preparation result; new games
    /// without a prologue and episodes with no layers fall back to it.
    /// </summary>
    private GameManifest _authored = null!;
    private Bundle _playBundle = null!;
    private int _shotFrames;
    /// <summary>
    /// The preparation task that is still running; Update polls it and clears it once it completes.
    /// </summary>
    private Task<PassResult>? _prologueTask;
    /// <summary>
    /// A finished preparation result waiting to be consumed by StartNewGame; StartNewGame clears it
    /// as soon as it reads it.
    /// </summary>
    private PassResult? _prologue;
    private long _prologueSeed;
    private GamePreparation? _preparation;
    /// <summary>
    /// The remainder of the preparation that runs while the overture plays; Update consumes it once
    /// the overture has finished.
    /// </summary>
    private Task<PassResult>? _deferredTask;
    /// <summary>
    /// With _uiReady, decides in Draw whether the UI raster must be redrawn and uploaded again.
    /// </summary>
    private long _uiToken;
    private bool _uiReady;
    private bool _focused;
    /// <summary>
    /// Until a cartridge loads, asset opening yields null; LoadBundle and AdoptGame swap in the
    /// manifest's opener.
    /// </summary>
    private Func<string, Stream> _assets = _ => null!;
    private readonly AudioOut _audio = new();
    private World.World _world = null!;
    private TalkyGameServices _talky = null!;
    private DialogueSession _session = null!;
    private EpisodeFiles? _episodes;
    private readonly Lobby _lobby = new();
    private TalkerLoop _loop = null!;
    private GridMovement _movement = null!;
    private VoiceOver? _voice;
    private EpisodeRecorder _rec = null!;
    private ReplayDirector? _replay;
    private World.World? _savedWorld;
    private Episode? _watchEpisode;
    private string? _watchParent;
    /// <summary>
    /// Lineage written into each captured episode; Commit moves these to the last saved episode,
    /// and Continue sets them when branching.
    /// </summary>
    private string _parentId = "";
    private int _forkTick;
    /// <summary>
    /// How many session events have already been scanned for audio; DrainAudio plays only the
    /// events past this index.
    /// </summary>
    private int _audioSeen;
    private int _replayAudioSeen;
    /// <summary>
    /// True once a playthrough is live; this decides whether leaving a replay returns to play or to
    /// the menu, and whether generated plays may be entered.
    /// </summary>
    private bool _started;
    private IReadOnlyList<CartridgeRef> _cartridges = Array.Empty<CartridgeRef>();
    private Bundle? _sourceBundle;
    private string _sourceDir = "";
    private string _sourceSig = "";
    /// <summary>
    /// _down holds the keys currently pressed; _edges holds the keys pressed during this frame and
    /// is cleared at the end of every Update path.
    /// </summary>
    private readonly HashSet<Key> _down = new(), _edges = new();
    /// <summary>
    /// Per-key countdown in seconds used by Held for auto-repeat; KeyUp removes a key's entry so
    /// the next press starts the initial delay again.
    /// </summary>
    private readonly Dictionary<Key, float> _repeat = new();
    /// <summary>
    /// Text typed since the last DrainInput, which hands it to the UI once and then empties it.
    /// </summary>
    private string _typed = "";
    private bool _backspaceQueued, _deleteQueued, _wordBackspaceQueued, _wordDeleteQueued;
    private bool _leftQueued, _rightQueued, _wordLeftQueued, _wordRightQueued;
    private bool _homeQueued, _endQueued, _submitQueued, _commitQueued, _pasteChord;
    private float _wheel;
    private bool _clickWas;
    private int _portalReturnSeq;
    private static readonly string? ShotPath = Environment.GetEnvironmentVariable("TALKY_SHOT");
    /// <summary>
    /// The delay in seconds is turned into frames at 60 per second, with a minimum of 1; for
    /// example "1.5" gives 90, and an unset or unparseable value gives 30.
    /// </summary>
    private static readonly int ShotFrames = double.TryParse(Environment.GetEnvironmentVariable("TALKY_SHOT_AT"),
        NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? Math.Max(1, (int)(f * 60.0)) : 30;
    internal static readonly string? StartCue = Environment.GetEnvironmentVariable("TALKY_CUE");
    private static readonly string? EpisodeOut = Environment.GetEnvironmentVariable("TALKY_EPISODE");

    /// <summary>
    /// The integer ratio of framebuffer width to window width, clamped to at least 1; for example
    /// 2560 / 1280 = 2, and a zero-width window still yields 1.
    /// </summary>
    private int Dpi => Math.Max(1, _window.FramebufferSize.X / Math.Max(1, _window.Size.X));
    /// <summary>
    /// With no game loaded, both scales fall back to Dpi.
    /// </summary>
    private int SceneScale => _game?.Render.SceneScale(_window.FramebufferSize.Y, Dpi) ?? Dpi;
    private int UiScale => _game?.Render.UiScale(_window.FramebufferSize.Y, Dpi) ?? Dpi;

    private void OnLoad()
    {
        _focused = true;
        var input = _window.CreateInput();
        _keyboard = input.Keyboards.FirstOrDefault();
        _mouse = input.Mice.FirstOrDefault();
        _composition = MacComposition.Create(_window);
        _ui.CopyText = text => { if (_keyboard != null) _keyboard.ClipboardText = text; };
        if (_keyboard != null)
        {
            // Records key presses for DrainInput rather than acting on them; each flag survives
            // only until the next drain.
            _keyboard.KeyDown += (_, key, _) =>
            {
                if (_composition?.Active == true)
                    return;
                _down.Add(key);
                // Ctrl/Cmd+V appends the clipboard directly and returns before the edge is
                // recorded. _pasteChord then suppresses KeyChar until V is released, so the 'v' is
                // not typed as well.
                if (key == Key.V && Shortcut)
                {
                    _pasteChord = true;
                    var clipboard = _keyboard?.ClipboardText;
                    if (!string.IsNullOrEmpty(clipboard)) _typed += clipboard;
                    return;
                }
                _edges.Add(key);
                // Alt turns the editing keys into their word-level variants.
                var m = _down.Contains(Key.AltLeft) || _down.Contains(Key.AltRight);
                if (key == Key.Backspace && m) _wordBackspaceQueued = true;
                else if (key == Key.Backspace) _backspaceQueued = true;
                if (key == Key.Delete && m) _wordDeleteQueued = true;
                else if (key == Key.Delete) _deleteQueued = true;
                if (key == Key.Left && m) _wordLeftQueued = true;
                else if (key == Key.Left) _leftQueued = true;
                if (key == Key.Right && m) _wordRightQueued = true;
                else if (key == Key.Right) _rightQueued = true;
                if (key == Key.Home) _homeQueued = true;
                if (key == Key.End) _endQueued = true;
                // Enter with Ctrl or Cmd held queues a commit; plain Enter queues a submit.
                if (key == Key.Enter || key == Key.KeypadEnter)
                {
                    if (Shortcut) _commitQueued = true;
                    else _submitQueued = true;
                }
            };
            _keyboard.KeyUp += (_, key, _) => { _down.Remove(key); _repeat.Remove(key); if (key == Key.V) _pasteChord = false; };
            _keyboard.KeyChar += (_, ch) =>
            {
                if (_pasteChord) return;
                // A newline character becomes a submit only if KeyDown has not already queued a
                // commit; a repeated submit collapses into the same flag.
                if (ch is '\n' or '\r')
                {
                    if (!_commitQueued) _submitQueued = true;
                    return;
                }
                if (ch == '\b') { _backspaceQueued = true; return; }
                // Control characters and DEL are dropped, so only printable text reaches _typed.
                if (ch < 0x20 || ch == 0x7f) return;
                _typed += ch;
            };
        }
        // Scroll accumulates as a float; DrainInput hands on the whole part and keeps the
        // remainder.
        if (_mouse != null) _mouse.Scroll += (_, s) => _wheel += s.Y;
        // The GPU is built before any game exists, and SceneScale falls back to Dpi at this point.
        RebuildGpu();
        // Out-of-range indexes are ignored.
        _ui.SelectCartridge = i => { if (i < _cartridges.Count) SelectCartridge(_cartridges[i]); };
        _ui.RefreshCartridges = RefreshCartridges;
        _ui.NewGame = StartNewGame;
        _ui.SkipCutscene = SkipCutscene;
        // The Source capability is changed later for each cartridge by LoadCartridge.
        _ui.Platform = new GameMenuPlatform
        {
            Capabilities = new GameMenuCapabilities(true, true, false),
            Episodes = () => _episodes!.List(),
            Resume = file => { if (file != null) ResumeFile(file); },
            ShareLabel = "Export file",
            Save = SaveCurrent,
            Share = ShareCurrent,
            Source = OpenSource,
            Quit = QuitGame,
            Fullscreen = () => _window.WindowState == WindowState.Fullscreen,
            ToggleFullscreen = ToggleFullscreen,
        };
        _ui.SubmitLine = HandleLine;
        // Turns the player toward the entity with this id, only when both the player and that
        // entity exist.
        _ui.FaceTarget = id =>
        {
            if (_world?.Player is { } player &&
                _world.Get(id) is { } npc)
                _movement?.FacePlayer(_world, player, npc);
        };
        // Precedence: a command-line true gives Characters, a command-line false gives Off, and
        // otherwise the saved setting is used.
        _ui.Voiceover = _voiceoverCli is { } v ? (v ? VoiceoverMode.Characters : VoiceoverMode.Off) : _settings.Load().Voiceover;
        // Off is always available; Characters needs a built voice and a Talky backend.
        _ui.VoiceoverAvailable = mode => mode == VoiceoverMode.Off ||
            mode == VoiceoverMode.Characters && _voice != null && _talky?.HasBackend == true;
        // Persists the choice and switches the live voice on or off without rebuilding it.
        _ui.OnVoiceover = mode =>
        {
            _settings.Save(new TalkySettings { Voiceover = mode });
            if (_voice != null) _voice.Enabled = mode == VoiceoverMode.Characters;
            _ui.Voice = mode == VoiceoverMode.Characters ? _voice : null;
        };
        // Startup order: an episode path first, then the boot bundle (a failure throws with the
        // status message), and otherwise the cartridge selector.
        if (_episodePath != null) LoadEpisode(_episodePath);
        else if (_boot != null)
        {
            if (!LoadCartridge(_boot))
                throw new InvalidOperationException(_ui.CartridgeStatus);
            // TALKY_AUTOSTART must be exactly "1" to skip the Start menu.
            if (Environment.GetEnvironmentVariable("TALKY_AUTOSTART") == "1")
                StartNewGame();
        }
        else OpenCartridgeSelector();
    }

    private void RebuildGpu(bool restage = false)
    {
        var s = _window.FramebufferSize;
        // The stage view is disposed before the GPU it was built on, and it is recreated only
        // through RestageWorld.
        _stage?.Dispose();
        _stage = null;
        _gpu?.Dispose();
        // The framebuffer size is clamped to at least 1 in each dimension, and the current
        // SceneScale is baked into the new GPU.
        _gpu = new Gpu(Math.Max(1, s.X), Math.Max(1, s.Y), SceneScale, 4, _window);
        // Forces the next Draw to rasterise and upload the UI again, because the new GPU holds no
        // UI texture.
        _uiReady = false;
        if (restage) RestageWorld();
    }

    private void RestageWorld()
    {
        // Staging needs a GPU, a world and a stage instance; if any is missing this waits for a
        // later call.
        if (_gpu == null || _world == null || _stages == null) return;
        // An existing view is reused and only rebound to the current world.
        _stage ??= new StageTreeView(_gpu, _stages, _game.Stage, _assets, StbDecode.Image, _ui, _voice);
        _stage.Bind(_world);
    }

    private void OpenCartridgeSelector(string status = "")
    {
        _window.Title = _shell.Title;
        RefreshCartridges();
        if (status.Length > 0) _ui.CartridgeStatus = status;
    }

    private void RefreshCartridges()
    {
        _cartridges = CartridgeCatalog.Catalog(FileBundles.Discover(_roots));
        // Falls back to the bundle name when the cartridge header has no title.
        _ui.ShowCartridges(_cartridges.Select(c =>
            new UiCartridge(c.Header?.Cartridge.Title ?? c.Bundle.Name, MetaLine(c), c.Enabled)).ToList());
    }

    private static string MetaLine(CartridgeRef c)
    {
        // An error replaces the meta line; otherwise the author (or the source when the author is
        // empty) is joined to the bundle name, for example empty author with source "local" gives
        // "local / bundle".
        if (c.Error != null) return c.Error;
        var m = c.Header!.Cartridge;
        return (m.Author.Length == 0 ? c.Source : m.Author) + " / " + c.Bundle.Name;
    }

    private void SelectCartridge(CartridgeRef cartridge)
    {
        _ui.CartridgeStatus = "";
        if (!cartridge.Enabled)
        {
            _ui.CartridgeStatus = cartridge.Error ?? "Invalid cartridge.";
            return;
        }
        LoadCartridge(cartridge.Bundle);
    }

    private bool LoadCartridge(Bundle bundle)
    {
        // Edited source files in a directory keyed by the cartridge id take priority over the
        // bundle's own sources.
        _sourceBundle = bundle;
        var header = CartridgeJson.ReadHeader(bundle.Doc, bundle.Name);
        _sourceDir = SourceUtils.Dir(header.Cartridge.Id);
        var sources = SourceUtils.Read(_sourceDir);
        // The signature is stored so that ReloadSource can tell whether the files have changed
        // since.
        _sourceSig = SourceUtils.Signature(sources);
        Bundle? opened = null;
        var sourceProblem = "";
        if (sources.Count > 0)
            (opened, sourceProblem) = SourceUtils.Compile(bundle, sources);
        if (!LoadBundle(opened ?? bundle))
            return false;
        // The Source capability follows the original bundle's own sources, not the edited
        // directory.
        _ui.Platform.Capabilities =
            _ui.Platform.Capabilities with { Source = bundle.Sources.Count > 0 };
        if (sourceProblem.Length > 0)
            _ui.SetStatus("Source: " + sourceProblem);
        return true;
    }

    /// Opens one cartridge and arms its Start menu. The passes do not run here.
    private bool LoadBundle(Bundle bundle)
    {
        try
        {
            // Pending turns and sound from the previous game are stopped before the manifest is
            // swapped.
            _loop?.CancelPending();
            ClearAudio();
            _game = CartridgeJson.Load(bundle.Doc, bundle.Name, bundle.Assets);
            if (_style != null) _game.Restyle(_style);
            // The freshly loaded manifest becomes both the authored and the current game, so the
            // layer signature resets to "".
            _authored = _game;
            _playBundle = bundle;
            _layersSig = "";
            CancelPreparation();
            _assets = _game.Imported.Open;
            _audio.Assets = _assets;
            _window.Title = _game.Title;
            // The previous Talky services are disposed before the new game's services are created.
            _talky?.Dispose();
            var options = GameTalky.Options(_game, _shell.Id, _portalReturn?.Url);
            options.ServerUrl = _shell.Gateway;
            _talky = TalkyGameServices.FromEnvironment(options);
            _talky.Billing.Refresh();
            _ui.Talky = _talky;
            _voice = Narration.Build(_talky, _game, null);
            if (_voice != null)
            {
                _voice.Enabled = _ui.Voiceover == VoiceoverMode.Characters;
                _voice.OutputPlaying = _audio.VoicePlaying;
                _voice.Trouble = reason => Console.Error.WriteLine("[talky] " + reason);
            }
            _ui.Voice = _ui.Voiceover == VoiceoverMode.Characters ? _voice : null;
            _episodes = new EpisodeFiles(_game.EpisodeBucket);
            _started = false;
            _ui.Started = false;
            Lighting.Configure(_game.Environment);
            // The GPU is rebuilt before BuildWorld because RestageWorld needs the new GPU; the
            // world exists behind the splash screen, but _started stays false.
            RebuildGpu();
            BuildWorld();
            _ui.ShowSplash();
            return true;
        }
        catch (Exception ex)
        {
            // On any failure the game, world and services are cleared and the selector opens with
            // the exception message.
            _talky?.Dispose();
            _talky = null!;
            _ui.Talky = null;
            _game = null!;
            _world = null!;
            _episodes = null;
            OpenCartridgeSelector(ex.Message);
            return false;
        }
    }

    private void OpenSource()
    {
        if (_sourceBundle == null || _sourceBundle.Sources.Count == 0) return;
        try
        {
            // The signature is recorded at open time, so coming back to the window without editing
            // does not trigger a reload.
            var sources = SourceUtils.Ensure(_sourceBundle, _sourceDir);
            _sourceSig = SourceUtils.Signature(sources);
            SourceUtils.Open(sources, _sourceDir);
            _ui.SetStatus("Editing source in " + _sourceDir + ". Return here to reload.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            _ui.SetStatus("Could not open source: " + ex.Message);
        }
    }

    private void ReloadSource()
    {
        // Called whenever the window regains focus; it returns early when there is no directory,
        // no files or no change.
        if (_sourceBundle == null || _sourceDir.Length == 0) return;
        try
        {
            var sources = SourceUtils.Read(_sourceDir);
            if (sources.Count == 0) return;
            var sig = SourceUtils.Signature(sources);
            if (sig == _sourceSig) return;
            // The signature is updated before compiling, so a broken edit is not recompiled on
            // every focus change.
            _sourceSig = sig;
            var (opened, problem) = SourceUtils.Compile(_sourceBundle, sources);
            // A compile failure keeps the current game running and only reports the problem.
            if (opened == null)
            {
                _ui.SetStatus("Source: " + problem);
                return;
            }
            CartridgeJson.Load(opened.Doc, opened.Name, opened.Assets);
            if (!LoadBundle(opened)) return;
            // A successful reload loads the bundle and starts a new playthrough at once.
            StartNewGame();
            _ui.Toast("Source reloaded.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException)
        {
            _ui.SetStatus("Source: " + ex.Message);
        }
    }

    /// Builds the current game's live world. The restore forms share one codepath:
    /// no args = a fresh playthrough, a world + its history = resuming a saved or
    /// rewound episode. Construction stays in PlaySession; this seam owns caller-visible
    /// surface bindings, which live above the core session.
    private void BuildWorld(World.World? restore = null, EventLog? history = null,
        IReadOnlyList<PassLayer>? layers = null, long? seed = null, PassProgress? progress = null)
    {
        // The old stage view and stage instance are disposed before PlaySession builds their
        // replacements.
        _stage?.Dispose();
        _stage = null;
        _stages?.Dispose();
        var played = PlaySession.Build(_game, _talky, restore, history,
            notice => { Console.Error.WriteLine("[talky] " + notice); _ui.Feedback(notice); },
            seed ?? _seed, layers, progress);
        _world = played.World;
        _session = played.Dialogue;
        _loop = played.Loop;
        _movement = played.Movement;
        _rec = played.Recorder;
        _stages = played.Stage;
        // _stage was nulled above, so this creates a fresh view on the current GPU.
        RestageWorld();
        _ui.Bind(_game, _world, _loop, _session);
    }

    /// Plays text returned by generation as a nested, unsaved world.
    private void EnterGeneratedPlay(string play)
    {
        try
        {
            // Compiles the returned text as a single source; on failure the first problem becomes
            // the exception message.
            var compiled = DramaCompiler.CompileCartridge(
                new[] { new DramaSource("generated.drama", play) }, "generated");
            if (!compiled.Succeeded) throw new FormatException(compiled.Problems[0].ToString());
            // The generated bundle uses the default asset set found under the roots.
            var generated = new Bundle(compiled.Id, "generated",
                compiled.Canonical(), FileBundles.DefaultOnly(_roots));
            // Goes through LoadCartridge, so the generated play replaces the current cartridge;
            // failures are only logged.
            if (LoadCartridge(generated)) StartNewGame();
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("enter: " + ex.Message);
        }
    }

    /// Enter from the cartridge's Start menu: runs the authored prologue passes (none, by
    /// default), mints this playthrough's seed, and plays the opening itself when the
    /// cartridge wrote one. Builds the world with the seed already set — the cast sits
    /// somewhere before the first turn, so a seed applied later would pick someone else.
    private void StartNewGame()
    {
        // Two phases: the first call, with no result ready and passes wanted, starts preparation
        // and returns. Update calls this again once the task has set _prologue.
        if (_prologue is null && PassRunner.Wanted(_authored, _talky))
        {
            BeginPrologue();
            return;
        }
        // The result is consumed here, so a later new game runs the passes again.
        var run = _prologue;
        _prologue = null;
        _loop.CancelPending();
        ClearAudio();
        // A prologue may have rebuilt the whole game. A new playthrough must start from
        // that exact result; falling back to the authored cartridge would discard the
        // hidden work that was just paid for.
        if (run is not null)
            AdoptGame(run.Manifest, LayersSig(run.Layers));
        else
            AdoptGame(_authored, "");
        // The minted prologue seed is used only with a prologue result; otherwise a null seed
        // means _seed.
        BuildWorld(layers: run?.Layers, seed: run is not null ? _prologueSeed : null);
        _parentId = "";
        _forkTick = 0;
        _loop.Attach(_world, _session, 0);
        // A completed Skip became a scripted handoff inside the prologue; only an
        // unfinished preparation may start from the game's normal first cue.
        _loop.PrimeCue(_preparation?.Skipped == true && _game.Skip.Length > 0
            ? _game.Skip
            : StartCue is { Length: > 0 } ? StartCue : _game.Start);
        // Must follow the cue choice, which reads _preparation.Skipped before it is cleared.
        CancelPreparation();
        _started = true;
        _ui.Started = true;
        _ui.ShowPlaying();
        _talky.Billing.OnActivated();
    }

    /// Starts the opening's passes off the UI thread. They can take tens of seconds, and
    /// they call Talky themselves — this runner has no other thread, so blocking here
    /// would freeze the window the whole time.
    private void BeginPrologue()
    {
        // A second request while a task is running is ignored.
        if (_prologueTask is not null) return;
        CancelPreparation();
        _loop.Stop();
        ClearAudio();
        // With no fixed seed, the current UTC tick count becomes this playthrough's seed.
        _prologueSeed = _seed ?? DateTime.UtcNow.Ticks;
        _preparation = new GamePreparation(_playBundle.Sources, _authored, _talky,
            _playBundle.Assets, _prologueSeed);
        _ui.ShowLoading(_preparation.Label);
        // The passes run on the thread pool; Update polls the task on the window thread.
        _prologueTask = Task.Run(_preparation.PrepareAsync);
    }

    private void BeginOverture(PassResult gating)
    {
        var preparation = _preparation!;
        // The gating result yields a manifest good enough to play the overture while the remaining
        // passes finish in the background.
        var progress = preparation.BeginOverture(gating);
        _loop.Stop();
        ClearAudio();
        AdoptGame(gating.Manifest, LayersSig(gating.Layers));
        // The world is built with the preparation's seed and progress so that the overture plays
        // in the prepared cast.
        BuildWorld(layers: gating.Layers, seed: preparation.Seed, progress: progress);
        _loop.Attach(_world, _session, 0);
        _loop.PrimeCue(_authored.Overture);
        _started = true;
        _ui.Started = true;
        _ui.ShowPlaying();
        _talky.Billing.OnActivated();
        // FinishAsync continues from the gating result; Update hands its outcome to StartNewGame
        // once the overture is done.
        _deferredTask = Task.Run(() => preparation.FinishAsync(gating));
    }

    private void SkipCutscene()
    {
        // Without a deferred preparation, skipping only skips the current cue.
        if (_deferredTask is null || _preparation is null)
        {
            _loop.SkipCue();
            return;
        }
        _preparation.Skip();
        _loop.Stop();
        // An empty cue clears the queued cue, so the overture stops and Update's deferred check
        // can proceed.
        _world.QueueCue("", null);
        ClearAudio();
        // The loading screen stays up until the deferred task completes.
        _ui.ShowLoading(_preparation.Label);
    }

    private void CancelPreparation()
    {
        // Disposes the preparation and drops every task and result; abandoned tasks are no longer
        // polled.
        _preparation?.Dispose();
        _preparation = null;
        _prologueTask = null;
        _deferredTask = null;
        _prologue = null;
    }

    private void AdoptGame(GameManifest game, string sig)
    {
        // The same instance with the same signature needs no rebuild.
        if (ReferenceEquals(_game, game) && _layersSig == sig) return;
        if (_style != null) game.Restyle(_style);
        _game = game;
        _layersSig = sig;
        _assets = _game.Imported.Open;
        _audio.Assets = _assets;
        // Voice, lighting and GPU depend on the manifest, so they are rebuilt here; the world is
        // not rebuilt, and callers do that.
        _voice = Narration.Build(_talky, _game, null);
        if (_voice != null)
        {
            _voice.Enabled = _ui.Voiceover == VoiceoverMode.Characters;
            _voice.OutputPlaying = _audio.VoicePlaying;
            _voice.Trouble = reason => Console.Error.WriteLine("[talky] " + reason);
        }
        _ui.Voice = _ui.Voiceover == VoiceoverMode.Characters ? _voice : null;
        Lighting.Configure(_game.Environment);
        RebuildGpu();
    }

    /// A cartridge layer's digest, not its source.
    private static string LayersSig(IReadOnlyList<PassLayer> layers)
        => string.Join("|", layers.Select(l => l.Pass + ":" + l.Source.Length + ":" +
            Ids.Hash(l.Source)));

    /// Adopts the recording's manifest before any of its acts run. Returns false only
    /// when the recording's cartridge cannot be rebuilt; the player is told why.
    private bool BindEpisodeGame(Episode episode)
    {
        var layers = PassRunner.FromEpisode(episode);
        var sig = LayersSig(layers);
        // A matching signature means the current manifest already fits the recording.
        if (sig == _layersSig) return true;
        try
        {
            AdoptGame(layers.Count == 0
                ? _authored
                : PassRunner.Load(_playBundle.Sources, layers, _playBundle.Name, _playBundle.Assets).Item2,
                sig);
            return true;
        }
        catch (Exception ex)
        {
            var reason = "Could not rebuild this recording's cartridge: " + ex.Message;
            Console.Error.WriteLine("[talky] " + reason);
            _ui.SetStatus(reason);
            _ui.Feedback(reason);
            return false;
        }
    }

    /// Leaves the current playthrough back to its cartridge's Start menu (Esc), so
    /// another run can be made; the cartridge itself stays loaded either way.
    private void QuitGame()
    {
        // A fresh world is built for the menu background. _rec is then nulled, so Save and Share
        // report that there is nothing to save and OnClosing skips its dump.
        CancelPreparation();
        _loop.CancelPending();
        ClearAudio();
        _replay = null;
        _savedWorld = null;
        BuildWorld();
        _rec = null!;
        _started = false;
        _ui.Started = false;
        _ui.ShowMenu();
    }

    private bool HandleLine(string line, string listener) =>
        _ui.Apply(Commands.Submit(line, listener, _game, _world, _loop, _session),
            () => _window.Close(), StartReplay);

    private void SaveCurrent(string label)
    {
        if (_rec == null) { _ui.PlaythroughCompleted(false, "Nothing to save yet."); return; }
        try
        {
            var now = DateTime.UtcNow;
            var episode = CurrentEpisode(label.Length > 0 ? label : "Playthrough");
            // The file name comes from the UTC time down to milliseconds, in invariant culture.
            _episodes!.Write(now.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture),
                EpisodeJsonl.Encode(episode));
            // Commit makes any later save a child of this one.
            Commit(episode);
            _ui.PlaythroughCompleted(true, "Saved \"" + episode.Meta.Label + "\"");
        }
        catch (Exception ex) { _ui.PlaythroughCompleted(false, "Could not save that playthrough: " + ex.Message); }
    }

    private void ShareCurrent(string label)
    {
        if (_rec == null) { _ui.PlaythroughCompleted(false, "Nothing to share yet."); return; }
        try
        {
            var now = DateTime.UtcNow;
            var episode = CurrentEpisode(label.Length > 0 ? label : "Playthrough");
            var downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Downloads");
            // Target folder: Downloads under the user profile if it exists, else Documents, and,
            // if that path is empty, the data directory's exports folder.
            var folder = Directory.Exists(downloads) ? downloads
                : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            if (folder.Length == 0)
                folder = TalkyEnvironment.DataDir("exports");
            Directory.CreateDirectory(folder);
            var file = Path.Combine(folder, EpisodeNames.Portable(episode.Meta.Label,
                _game.Cartridge.Id, now));
            File.WriteAllText(file, EpisodeJsonl.Encode(episode));
            Commit(episode);
            _ui.PlaythroughCompleted(true, "Playthrough exported to " + folder + ".", file, "Copy path");
        }
        catch (Exception ex) { _ui.PlaythroughCompleted(false, "Could not export that playthrough: " + ex.Message); }
    }

    /// <summary>
    /// Captures the records up to the loop's current turn, with lineage, an outcome label and the
    /// loop's continuation, so a save made mid-dialogue can resume there.
    /// </summary>
    private Episode CurrentEpisode(string label) => _rec.Capture(_session.Events, _loop.Turn,
        new EpisodeMeta
        {
            Label = label,
            RecordedAt = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
            Scene = _game.SceneKey,
            Outcome = OutcomeRules.Label(_game.Outcomes, _world.Outcome),
            Id = EpisodeMeta.NewId(),
            Parent = _parentId,
            ForkTick = _forkTick,
        },
        _loop.Continuation);

    private void Commit(Episode episode)
    {
        _parentId = episode.Meta.Id;
        _forkTick = episode.LastTick;
    }

    private void ToggleFullscreen()
    {
        _window.WindowState = _window.WindowState == WindowState.Fullscreen
            ? WindowState.Normal : WindowState.Fullscreen;
    }

    private void ResumeFile(string file)
    {
        Episode episode;
        try { episode = EpisodeJsonl.Decode(_episodes!.Read(file)); }
        catch (Exception ex)
        {
            var reason = "Could not load that save: " + ex.Message;
            _ui.SetStatus(reason);
            _ui.Feedback(reason);
            return;
        }
        // Resumes after every record, with TALKY_CUE (or nothing) as the cue when no continuation
        // restores.
        Continue(episode, episode.Records.Count, episode.Meta.Id, StartCue ?? "");
    }

    /// Opens a replay of the current playthrough from the attract screen.
    private void StartReplay()
    {
        // Needs a recorder that holds at least one record.
        if (_rec is not { Any: true }) { _ui.Feedback("Nothing to replay yet."); return; }
        _loop.CancelPending();
        // The live world is kept aside so that ExitReplay can put it back.
        _savedWorld = _world;
        // Flushes the latest events into the recorder before its records are copied into the
        // replay episode.
        _rec.Capture(_session.Events, _loop.Turn);
        EnterReplay(new Episode(_rec.Initial, _rec.Records.ToList(), new EpisodeMeta(), null), null);
    }

    /// Watches an episode unfolding. Playback owns its own world, so nothing the game did to the
    /// live one can leak into it.
    private void EnterReplay(Episode episode, string? parent)
    {
        // If the recording's cartridge cannot be rebuilt, the replay does not open.
        if (!BindEpisodeGame(episode)) return;
        _audio.Clear();
        _watchEpisode = episode;
        _watchParent = parent;
        // Restore builds a separate world, and it gets the current manifest's lookup tables before
        // staging.
        _world = episode.Restore();
        BindEpisodeWorld(_world);
        RestageWorld();
        _replay = new ReplayDirector(episode.Records, _replaySpeed,
            dialogue: _game.Dialogue);
        _ui.Bind(_game, _world, _loop, _session);
        _replayAudioSeen = 0;
        _ui.ShowPlaying();
    }

    private void ExitReplay()
    {
        _audio.Clear();
        _replay = null;
        _watchEpisode = null; _watchParent = null;
        _replayAudioSeen = 0;
        _typed = "";
        // Queued typing is dropped so that keys pressed during the replay do not leak into the
        // text box.
        _backspaceQueued = _submitQueued = _commitQueued = false;
        // With no saved world (a replay opened from a file), the replay's world stays current.
        if (_savedWorld != null)
        {
            _world = _savedWorld;
            _savedWorld = null;
            RestageWorld();
        }
        if (_started) _ui.ShowPlaying();
        else _ui.ShowMenu();
    }

    /// Resumes live play from wherever the replay has got to.
    private void BranchHere()
    {
        if (_replay is not { } r || _watchEpisode is not { } episode) return;
        // The number of records revealed so far becomes the pick-up point.
        var revealed = r.Player.Revealed;
        // For a replay of the current playthrough this is null, so Continue keeps the existing
        // lineage; for a loaded file it is that episode's id.
        var parent = _watchParent;
        _audio.Clear();
        _savedWorld = null;
        _replay = null;
        _replayAudioSeen = 0;
        _watchEpisode = null; _watchParent = null;
        Continue(episode, revealed, parent, "");
        _ui.Feedback("Branched — you're live from here.");
    }

    private void LoadEpisode(string path)
    {
        Episode episode;
        try { episode = EpisodeJsonl.Decode(File.ReadAllText(path)); }
        catch (Exception ex) { OpenCartridgeSelector("Could not read episode: " + ex.Message); return; }
        // --episode alone opens on the attract screen; the episode's own cartridge, named
        // in its meta, brings the spatial setup with it.
        var bundle = _boot ?? CartridgeCatalog.Find(FileBundles.Discover(_roots),
            Launch.CartridgeId(episode.Meta.Scene));
        if (bundle == null || !LoadCartridge(bundle))
        {
            // The default message is used only when LoadCartridge has not already set a status.
            if (_ui.CartridgeStatus.Length == 0)
                _ui.CartridgeStatus = "No cartridge found for scene '" + episode.Meta.Scene + "'.";
            return;
        }
        _savedWorld = null;
        // Not started, so leaving this replay returns to the menu rather than to play.
        _started = false;
        _ui.Started = false;
        EnterReplay(episode, episode.Meta.Id);
    }

    /// Continues from any episode (branching): the world is rebuilt exactly as it was at the
    /// reveal point, new turns append to the file, and — when the pick-up point falls
    /// mid-dialogue — the conversation is offered again from where it stood.
    private void Continue(Episode episode, int revealed, string? parent, string fallbackCue)
    {
        if (!BindEpisodeGame(episode)) return;
        // Reconstructs the world, history, records, tick and continuation as of the revealed
        // count, binding the manifest's tables into the world it builds.
        var state = episode.At(revealed, BindEpisodeWorld);
        BuildWorld(state.World, state.History);
        // The recorder resumes from the records kept up to the pick-up point, so new turns append
        // after them.
        _rec = EpisodeRecorder.Resume(episode.Initial, state.Records, _session.Events);
        // Branching records the parent and forks at the pick-up tick; a null parent keeps the
        // current lineage.
        if (parent != null) { _parentId = parent; _forkTick = state.Tick; }
        _loop.Attach(_world, _session, state.Tick);
        // The fallback cue is queued only when no continuation was restored and the cue is
        // non-empty.
        if (!_loop.Restore(state.Continuation) && fallbackCue.Length > 0)
            _world.QueueCue(fallbackCue);
        _started = true;
        _ui.Started = true;
        _ui.ShowPlaying();
        _talky.Billing.OnActivated();
    }

    private void BindEpisodeWorld(World.World world)
    {
        // Copies the current manifest's lookup tables into a world that was restored from a
        // recording.
        world.Prefabs = _game.Prefabs;
        world.Programs = _game.Programs;
        world.Personas = _game.Personas;
        world.Duets = _game.Duets;
        Look.Bind(world);
    }

    private void ClearAudio()
    {
        _audio.Clear();
        _audioSeen = 0;
        _replayAudioSeen = 0;
    }

    private void SyncAudioPause()
    {
        // Sound pauses when either the UI or the replay is paused.
        var paused = _ui.Paused || _replay?.Paused == true;
        _voice?.SetPaused(paused);
        _audio.SetPaused(paused);
    }

    private void DrainVoice()
    {
        if (_voice == null) return;
        while (_voice.TryDequeue(out var clip)) _audio.PlayPcm(clip!.Stamp, clip.Audio);
    }

    /// Plays new authored audio events. The cut list lives in the world log, so live play and
    /// every replay hear the same sounds at the same ticks.
    private void DrainAudio()
    {
        if (_session == null) return;
        var events = _session.Events.Events;
        // If the log is shorter than the index, the index is clamped; for example seen 40 against
        // 12 events becomes 12, and only newer events play.
        if (_audioSeen > events.Count) _audioSeen = events.Count; // the log was rebuilt
        while (_audioSeen < events.Count) PlayAudio(events[_audioSeen++]);
    }

    /// Replay's own drain: it is its own world, and nothing it plays may touch the live one.
    private void DrainReplayAudio()
    {
        if (_replay is not { } r) return;
        var n = r.Player.Revealed;
        // Rewinding lowers the revealed count, and the index is clamped without replaying the
        // earlier sounds.
        if (_replayAudioSeen > n) _replayAudioSeen = n;
        while (_replayAudioSeen < n) PlayAudio(r.Player.Records[_replayAudioSeen++].Event);
    }

    private void PlayAudio(WorldEvent ev)
    {
        // Only events with the verb "Audio" whose value parses as a stage audio cue are played;
        // all others are ignored.
        if (ev.Verb == "Audio" && StageAudio.TryParse(ev.Value, out var cue)) _audio.Apply(cue);
    }

    private void OnClosing()
    {
        // Preparation is cancelled before the dump so that no background pass keeps running while
        // the window closes.
        CancelPreparation();
        // TALKY_EPISODE is the screenshot rig's playthrough dump: what it played, so the
        // pixels can be turned into a walkthrough. No effect on save files.
        if (EpisodeOut is { Length: > 0 } && _rec != null && _session != null)
            File.WriteAllText(EpisodeOut,
                EpisodeJsonl.Encode(CurrentEpisode("Recording")));
        _audio.Dispose();
    }

    private void Update(float dt)
    {
        // When the portal signals a return, the window is restored from minimised, focused, and
        // billing is told.
        if (_portalReturn?.Consume(ref _portalReturnSeq) == true)
        {
            if (_window.WindowState == WindowState.Minimized)
                _window.WindowState = WindowState.Normal;
            _window.Focus();
            _talky?.Billing.OnReturned();
        }
        // The 2D raster is in UI pixels, not framebuffer pixels. Keep it on a whole-number
        // grid so small text has consistent stroke width instead of half-scale interpolation.
        var uw = Math.Max(1, _window.FramebufferSize.X / UiScale);
        var uh = Math.Max(1, _window.FramebufferSize.Y / UiScale);
        SyncAudioPause();
        DrainVoice();
        DrainAudio();
        _audio.Update(dt);
        // Progress counts read 0 when no preparation exists.
        _ui.LoadingCompleted = _preparation?.Completed ?? 0;
        _ui.LoadingTotal = _preparation?.Total ?? 0;
        if (_prologueTask is { } prologue)
        {
            _ui.LoadingLabel = _preparation?.Label ?? "";
            if (prologue.IsCompleted)
            {
                _prologueTask = null;
                _ui.LoadingLabel = "";
                // A successful gating result with an overture starts the overture; a plain success
                // hands the result to StartNewGame; a failure returns to the menu with the base
                // exception's message.
                if (prologue.IsCompletedSuccessfully && _preparation?.Overture == true)
                {
                    BeginOverture(prologue.Result);
                }
                else if (prologue.IsCompletedSuccessfully)
                {
                    _prologue = prologue.Result;
                    StartNewGame();
                }
                else
                {
                    var reason = prologue.Exception?.GetBaseException().Message ?? "prologue failed";
                    Console.Error.WriteLine("[talky] " + reason);
                    _loop.Stop();
                    CancelPreparation();
                    _ui.Started = false;
                    _ui.ShowMenu();
                    _ui.SetStatus("New game failed: " + reason);
                }
            }
        }
        if (_deferredTask is { } deferred &&
            (deferred.IsFaulted || deferred.IsCanceled || (!_loop.Directing && _world.PendingCue.Length == 0)))
        {
            // The overture is over but the passes are still running, so the loading screen shows
            // until they complete.
            if (!deferred.IsCompleted) _ui.ShowLoading(_preparation?.Label ?? "");
            else
            {
                _deferredTask = null;
                _ui.LoadingLabel = "";
                if (deferred.IsCompletedSuccessfully)
                {
                    _prologue = deferred.Result;
                    StartNewGame();
                }
                else
                {
                    var reason = deferred.Exception?.GetBaseException().Message ?? "the passes did not finish";
                    Console.Error.WriteLine("[talky] " + reason);
                    _loop.Stop();
                    CancelPreparation();
                    _ui.Started = false;
                    _ui.ShowMenu();
                    _ui.SetStatus("New game failed: " + reason);
                }
            }
        }
        // On non-playing screens the UI still updates, and the lobby decides whether the stage
        // keeps animating behind it.
        if (_ui.Screen != GameScreen.Playing)
        {
            _ui.Update(DrainInput(dt), dt, uw, uh, false);
            if (_replay == null && _world != null && _lobby.Tick(_ui, _loop, _world))
            {
                _stages.TickTree(dt);
                _stage?.Tick(dt);
            }
            SyncAudioPause();
            _talky?.Billing.Tick();
            // Edges are cleared on every return path so that each press counts for one frame only.
            _edges.Clear();
            return;
        }
        // Replay is whole-screen: it consumes the frame's input entirely.
        if (_replay is { } r)
        {
            DrainInput(dt);
            if (Edge(Key.Escape)) ExitReplay();
            else if (Edge(Key.B)) BranchHere();
            else
            {
                if (Edge(Key.Space)) r.Paused = !r.Paused;
                r.Advance(_world, dt * 60);
                DrainReplayAudio();
            }
            SyncAudioPause();
            // The comparison skips ticking when Esc or B has just replaced the replay.
            if (_replay == r && !r.Paused) _stage?.Tick(dt);
            _edges.Clear();
            return;
        }
        _ui.Movable = _movement?.Any ?? false;
        // The UI sees whether the world currently captures interaction.
        _ui.Update(DrainInput(dt), dt, uw, uh, _world.InteractionCaptured);
        SyncAudioPause();
        // The UI update may have left the playing screen, so the rest of the frame is skipped.
        if (_ui.Screen != GameScreen.Playing) { _edges.Clear(); return; }
        // The player moves only when the world does not capture movement; NPCs step every tick.
        _stages.TickTree(dt, () =>
        {
            if (!_world.MovementCaptured) Move(dt);
            _movement?.StepNpcs(_world, dt, _session.Events, _loop.Engagement);
        });
        // A pending generated play is consumed once and entered only during live, started play.
        if (_world.PendingEnter is { Length: > 0 } play)
        {
            _world.PendingEnter = "";
            if (_started && _replay == null) EnterGeneratedPlay(play);
        }
        _stage?.Tick(dt);
        // Recording runs every frame, so saves and replays include the latest events.
        _rec?.Capture(_session.Events, _loop.Turn);
        SyncAudioPause();
        _edges.Clear();
    }

    private void Move(float dt)
    {
        var p = _world.Player;
        if (p == null) return;
        // Any turn or step input is reported to the loop as player intent before movement is
        // applied.
        if (_ui.Turn != 0 || _ui.Step != 0) _loop.NotePlayerIntent();
        _movement?.StepPlayer(_world, p, new GridIntent(_ui.Turn, _ui.Step), dt,
            _session.Events);
    }

    private bool Edge(Key key) => _edges.Contains(key);
    /// <summary>
    /// Ctrl on either side or Super (Cmd) on either side counts as the shortcut modifier.
    /// </summary>
    private bool Shortcut => _down.Contains(Key.ControlLeft) || _down.Contains(Key.ControlRight) ||
        _down.Contains(Key.SuperLeft) || _down.Contains(Key.SuperRight);
    private UiInput DrainInput(float dt)
    {
        var uiScale = UiScale;
        var dpi = Dpi;
        var mouse = _mouse?.Position ?? default;
        var down = _mouse?.IsButtonPressed(MouseButton.Left) == true;
        // Mouse position: window pixels → UI pixels (display scale, then UiScale).
        _uiInput.MouseX = (int)((mouse.X * dpi) / uiScale);
        _uiInput.MouseY = (int)((mouse.Y * dpi) / uiScale);
        // A click is only the frame where the button goes from up to down.
        _uiInput.Click = down && !_clickWas;
        _uiInput.MouseDown = down;
        // Only the whole part of the accumulated scroll is sent; for example 2.7 sends 2 and 0.7
        // carries over.
        _uiInput.Wheel = (int)_wheel;
        _uiInput.Typed = _typed;
        _uiInput.Composition = _composition?.Text ?? "";
        _uiInput.Composing = _uiInput.Composition.Length > 0;
        bool altDown = _down.Contains(Key.AltLeft) || _down.Contains(Key.AltRight);
        var backspace = Held(Key.Backspace, dt);
        var delete = Held(Key.Delete, dt);
        var left = Held(Key.Left, dt);
        var right = Held(Key.Right, dt);
        // Each edit fires from a queued press or from held auto-repeat, and Alt selects the
        // word-level variant for repeats.
        _uiInput.Backspace = _backspaceQueued || backspace && !altDown;
        _uiInput.Delete = _deleteQueued || delete && !altDown;
        _uiInput.WordBackspace = _wordBackspaceQueued || backspace && altDown;
        _uiInput.WordDelete = _wordDeleteQueued || delete && altDown;
        _uiInput.Left = _leftQueued || left && !altDown;
        _uiInput.Right = _rightQueued || right && !altDown;
        _uiInput.WordLeft = _wordLeftQueued || left && altDown;
        _uiInput.WordRight = _wordRightQueued || right && altDown;
        _uiInput.Home = _homeQueued || Held(Key.Home, dt);
        _uiInput.End = _endQueued || Held(Key.End, dt);
        _uiInput.Submit = _submitQueued;
        _uiInput.Commit = _commitQueued;
        _uiInput.Escape = Edge(Key.Escape);
        _uiInput.Up = Edge(Key.Up);
        _uiInput.Down = Edge(Key.Down);
        _uiInput.NextAction = Edge(Key.Tab);
        // Turning fires once per Left or Right press (Left = 1, Right = -1), while stepping
        // follows Up or Down for as long as the key is held.
        _uiInput.Turn = Edge(Key.Left) ? 1 : Edge(Key.Right) ? -1 : 0;
        _uiInput.Step = _down.Contains(Key.Up) ? 1 : _down.Contains(Key.Down) ? -1 : 0;
        _clickWas = down;
        _wheel -= _uiInput.Wheel;
        // Every queued action is consumed here, so it reaches the UI in exactly one frame.
        _typed = "";
        _backspaceQueued = false;
        _deleteQueued = false;
        _wordBackspaceQueued = false;
        _wordDeleteQueued = false;
        _leftQueued = false;
        _rightQueued = false;
        _wordLeftQueued = false;
        _wordRightQueued = false;
        _homeQueued = false;
        _endQueued = false;
        _submitQueued = false;
        _commitQueued = false;
        return _uiInput;
    }

    private bool Held(Key key, float dt)
    {
        if (!_down.Contains(key)) return false;
        // The first frame held returns true and starts a 0.42 s delay; after that the key repeats
        // every 0.035 s. At 60 fps that is one fire, a pause of about 26 frames, then one fire
        // about every third frame.
        if (!_repeat.TryGetValue(key, out var t)) { _repeat[key] = 0.42f; return true; }
        t -= dt;
        if (t > 0) { _repeat[key] = t; return false; }
        _repeat[key] = 0.035f;
        return true;
    }

    private void Draw()
    {
        var gpu = _gpu;
        if (gpu == null) return;
        gpu.Style = _game?.Render.Style ?? RenderStyle.None;
        Camera.Rig cam;
        // With no game or world, or on the cartridge screen, a flat background is drawn and a
        // fixed camera sits at (0, 1.6, 0) looking along -Z.
        if (_ui.Screen == GameScreen.Cartridge || _game == null || _world == null)
        {
            gpu.BeginFrame(Atmosphere.Flat(System.Numerics.Vector3.Zero));
            cam = new Camera.Rig(new Vec3(0.0, 1.6, 0.0), new Vec3(0.0, 0.0, -1.0), 65.0, 0.05, 200.0);
        }
        else
        {
            var aspect = (double)gpu.W / gpu.H;
            Func<World.Entity, string, Vec3?>? resolver = _stage == null ? null : _stage.Point;
            // A replay drives its own camera rig; live play resolves the camera from the world,
            // the player and the loop's turn.
            cam = _replay is { } replay ? replay.Rig(_world, _world.Player, aspect, resolver)
                : Camera.Resolve(_world, _world.Player, _loop?.Turn ?? _world.Turn, aspect, resolver);
            // Surfaces are rendered before the frame begins, at scene resolution.
            _stage?.RenderSurfaces(cam, gpu.SceneW, gpu.SceneH);
            gpu.BeginFrame(Atmosphere.Resolve(_game.Environment, _world.Environment));
            var stage = _stage;
            stage?.Draw(cam, gpu.W, gpu.H, _replay?.Seconds ?? _world.Time, _replay?.Tick ?? _loop?.Turn ?? _world.Turn,
                _replay == null);
        }
        var uw = Math.Max(1, _window.FramebufferSize.X / UiScale);
        var uh = Math.Max(1, _window.FramebufferSize.Y / UiScale);
        // Live frames re-rasterise the UI only when its token changes or after a GPU rebuild; a
        // replay uses token 0 and redraws every frame.
        var key = _replay == null ? _ui.FrameToken(cam, uw, uh) : 0;
        if (_replay != null || !_uiReady || key != _uiToken)
        {
            _ui.Frame(_raster, uw, uh, cam, _replay?.View(false));
            gpu.UploadUi(_raster.Pixels, _raster.W, _raster.H);
            _uiToken = key;
            _uiReady = true;
        }
        PublishObservation(cam, uw, uh);
        gpu.EndScene();
        // In screenshot mode, after the configured number of playing frames, the frame is saved
        // and the window closes without presenting.
        if (ShotPath != null && _ui.Screen == GameScreen.Playing && ++_shotFrames >= ShotFrames)
        {
            DumpShot(gpu, ShotPath);
            _window.Close();
            return;
        }
        gpu.Present();
    }

    private void PublishObservation(Camera.Rig rig, int w, int h)
    {
        if (_agent == null) return;
        var position = _window.Position;
        var size = _window.Size;
        // The scale is framebuffer width over window width, kept fractional here, unlike Dpi.
        var scale = (double)_window.FramebufferSize.X / Math.Max(1, size.X);
        var surface = new DesktopSurface(Environment.ProcessId, _window.Title, _focused,
            _window.WindowState.ToString().ToLowerInvariant(), scale, position.X, position.Y, size.X, size.Y);
        // Without a full game, world, session and loop, only the UI is projected.
        var core = _game == null || _world == null || _session == null || _loop == null
            ? PlayerProjection.Revision(_ui)
            : PlayerProjection.Revision(_world, _loop, _ui, rig, w, h);
        var revision = DesktopPlayerProjection.Revision(core, surface);
        // Encoding is deferred to a callback that receives a value to pass on as "after", so it
        // runs only when the agent asks for a frame.
        _agent.Frame(revision, after => DesktopPlayerProjection.Encode(
            _game == null || _world == null || _session == null || _loop == null
                ? PlayerProjection.Observe(_ui, w, h, _window.Title)
                : PlayerProjection.Observe(_game, _world, _session, _loop, _ui,
                    rig, w, h, after),
            surface, revision));
    }

    private static void DumpShot(Gpu gpu, string path)
    {
        var pixels = gpu.ReadFrame();
        using var stream = File.Create(path);
        // Writes the read-back frame as an RGBA PNG at GPU size.
        new StbImageWriteSharp.ImageWriter().WritePng(pixels, gpu.W, gpu.H,
            StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, stream);
    }

    private void OnUpdate(double dt)
    {
        Update((float)dt);
    }

    private void OnRender(double _)
    {
        Draw();
    }

    private void OnResize(Vector2D<int> size)
    {
        if (_gpu == null) return;
        // If the scale baked into the GPU no longer matches, the GPU is rebuilt and the world
        // restaged; otherwise a plain resize is enough.
        if (SceneScale != _gpu.Scale)
        {
            RebuildGpu(true);
            return;
        }
        _gpu.Resize(size.X, size.Y);
    }

    private void OnFocusChanged(bool focused)
    {
        _focused = focused;
        // Only gaining focus notifies billing and checks the source directory for edits.
        if (!focused) return;
        _talky?.Billing.OnActivated();
        ReloadSource();
    }
}
