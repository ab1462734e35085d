/*
 * Runs the game's 2D surface over the 3D view. Each frame the host calls Update with that frame's
 * input to advance the current GameScreen (cartridge picker, splash, menu and modals, loading,
 * play), then Frame to draw it into a Raster; FrameToken hashes the drawn state so unchanged
 * frames can be skipped. Bind attaches a manifest, world, talker loop and session and resets
 * per-game state. During play, feed lines become speech bubbles over projected heads and go to the
 * voice, alongside context actions, cartridge controls, a direction pad and a say bar. Update's
 * hit tests and drawing share the same layout functions, and drawn controls are recorded in
 * PlayerControls.
 */
using System.Globalization;
using World;
using System.Collections.Generic;
using System.Linq;
using System;
using SceneMaker;
using Cel;

namespace GameRunner
{
    /// <summary>
    /// The game's surface: the title cards, pause menu, status notice, and conversation log.
    /// Drawn through <see cref="Raster"/> into the player's own framebuffer by the per-platform
    /// loop.
    /// </summary>
    public sealed partial class GameUi
    {
        /// <summary>
        /// World-unit lift added above a head for the compact name badges in DrawOverlay; full
        /// bubbles use Spec's default lift of .3 instead, so badges sit lower than line bubbles.
        /// </summary>
        const double CompactHeadLift = .075;
        /// <summary>
        /// Entries of the two menus below. Resume, Playthrough and Quit appear only in the paused
        /// menu; Load and NewGame only in the fresh one. MenuLabel and Activate map each value to
        /// its label and its action.
        /// </summary>
        enum MenuItem
        {
            Resume, Playthrough, Quit,
            Load, NewGame, Source, Tokens, Settings, About, Help,
        }
        /// <summary>
        /// Menu shown before the game has started. Order matters: in the two-column layout
        /// MenuButton draws index 0 as the wide top button, so NewGame gets it. MenuItems drops
        /// Source when the platform does not offer it.
        /// </summary>
        static readonly MenuItem[] FreshMenu =
        [
            MenuItem.NewGame, MenuItem.Load, MenuItem.Source, MenuItem.Settings,
            MenuItem.Tokens, MenuItem.About,
        ];

        /// <summary>
        /// Menu shown once Started is set. With eight entries MenuLayout switches to two columns
        /// when a single stack would not fit the viewport.
        /// </summary>
        static readonly MenuItem[] PausedMenu =
        [
            MenuItem.Resume, MenuItem.Playthrough, MenuItem.Source, MenuItem.Settings,
            MenuItem.Help, MenuItem.Tokens, MenuItem.About, MenuItem.Quit,
        ];

        /// <summary>
        /// One pre-wrapped line of the About text with its scale, colour and weight, plus pixel
        /// padding before and after. AboutContentHeight sums exactly these fields, so the scroll
        /// range and the drawn rows always agree.
        /// </summary>
        readonly record struct AboutRow(
            string Text,
            int Scale,
            Rgba Ink,
            bool Bold,
            int Before,
            int After);

        /// <summary>
        /// Key and meaning pairs that DrawHelpModal lists one per row, key in ink and meaning in a
        /// muted colour to its right.
        /// </summary>
        static readonly (string Key, string Meaning)[] Controls =
        [
            ("Arrows", "Move and turn"),
            ("Type, Enter", "Talk to who you face"),
            ("Tab", "Cycle object actions"),
            ("Esc", "Menu"),
        ];

        /// <summary>
        /// Logical (x,y) points in the box, not pixels, so the arrow keeps its overall shape at
        /// any key size.
        /// </summary>
        static readonly (double x, double y)[][] NavPaths =
        [
            [(.5, .84), (.5, .16)],
            [(.5, .16), (.5, .84)],
            [(.74, .84), (.74, .38), (.2, .38)],
            [(.26, .84), (.26, .38), (.8, .38)],
        ];

        /// The platform callbacks for Source, Share, and Fullscreen, none assumed.
        public GameMenuPlatform Platform = new GameMenuPlatform();
        /// Public platform landing page for hand-off links. Empty locally.
        public string HandoffUrl = "";
        /// <summary>
        /// Only changed through the Show and Open methods, CloseTokens and the screen branches of
        /// Update; hosts read it to decide what else to run.
        /// </summary>
        public GameScreen Screen { get; private set; }
        /// Fires after the player picks a cartridge with Enter or a click.
        public Action<int> SelectCartridge;
        /// Rebuilds the cartridge list.
        public Action RefreshCartridges;
        /// Stops the automatic cut. Absent means the cue is skipped locally.
        public Action SkipCutscene;
        /// Starts a new game. Absent disables the tile.
        public Action NewGame;
        /// Sends a typed line with the addressed actor, or null for everyone; true once accepted.
        public Func<string, string, bool> SubmitLine;
        /// Fires after the player addresses an actor in the HUD.
        public Action<string> FaceTarget;
        /// <summary>
        /// Receives the playthrough result value when the player presses the copy button in the
        /// playthrough modal.
        /// </summary>
        public Action<string> CopyText;
        /// <summary>
        /// Called with false when the set of on-screen text zones goes from some to none, so the
        /// host can close its soft keyboard.
        /// </summary>
        public Action<bool> EditText;
        /// <summary>
        /// Called once with all zeros to clear, then once per text zone, whenever the zone list
        /// changes; see PublishKeyboardZones.
        /// </summary>
        public Action<int, int, int, int> SetKeyboardZone;
        /// Player controls, projected for automated adapters.
        public IReadOnlyList<PlayerControl> PlayerControls => _playerControls;
        /// <summary>
        /// Rebuilt from empty on every Frame; Track adds or replaces entries by id while drawing,
        /// so the list describes exactly the last drawn frame.
        /// </summary>
        readonly List<PlayerControl> _playerControls = [];
        /// <summary>
        /// Source of billing state: the credit-low sequence that interrupts play, the Tokens modal
        /// contents and several FrameToken inputs. Most reads go through a null-conditional, so an
        /// absent value reads as no billing.
        /// </summary>
        public TalkyLlm.TalkyGameServices Talky;
        /// The cast's voice. Absent, dialogue is silent.
        public IVoiceOver Voice;

        /// How the player wants the cast voiced.
        public VoiceoverMode Voiceover;
        /// Whether mode is offered. Off always is.
        public Func<VoiceoverMode, bool> VoiceoverAvailable;
        /// Fires when the player changes it, so the host can remember the choice.
        public Action<VoiceoverMode> OnVoiceover;

        /// <summary>
        /// Set by the host. It picks the paused menu over the fresh one, lets Escape on the menu
        /// resume play, lets CloseTokens return to play, and empties LobbyCue.
        /// </summary>
        public bool Started;
        /// <summary>
        /// Message shown under the menu and reported by Notice; reset whenever a menu or splash
        /// screen is shown.
        /// </summary>
        string _status = "";
        /// <summary>
        /// Short notice set by Toast and cleared by Update when its countdown runs out.
        /// </summary>
        string _toast = "";

        /// <summary>
        /// Say-bar text with its caret; replaced wholesale by the Input setter, edited in place by
        /// Edit.
        /// </summary>
        TextBuffer _input = TextBuffer.End("");
        /// <summary>
        /// Maximum number of upcoming lines handed to Voice.Prepare ahead of their bubbles.
        /// </summary>
        const int VoiceWindow = 2;
        /// <summary>
        /// Cartridge list from ShowCartridges; empty until the host supplies one.
        /// </summary>
        IReadOnlyList<UiCartridge> _cartridges = [];
        /// <summary>
        /// Message under the cartridge list; ShowCartridges fills it with a default when the list
        /// is empty and no status was given.
        /// </summary>
        public string CartridgeStatus = "";
        /// <summary>
        /// Save slots from the platform, listed by the Load modal.
        /// </summary>
        IReadOnlyList<EpisodeSlot> _slots = [];

        /// Whether the player can walk, which shows the direction pad.
        public bool Movable;
        /// <summary>
        /// The manifest, world, loop and session below are all set together by Bind; before that
        /// most drawing falls back to the cartridge layer.
        /// </summary>
        GameManifest _game;
        World.World _world;
        TalkerLoop _loop;
        DialogueSession _session;
        /// <summary>
        /// Image cache built on the manifest's imported files; used for the wordmark and HUD
        /// portraits.
        /// </summary>
        UiImages _images;
        /// <summary>
        /// Feedback lines added by Feedback; the log panel prints them after the session history,
        /// each prefixed with "&gt; ".
        /// </summary>
        readonly List<string> _logLines = [];
        /// <summary>
        /// Last HUD frame set, from Hud.Tick; only refreshed while the world has HUD panels.
        /// </summary>
        IReadOnlyList<HudPanelFrame> _hud = [];
        double _bubbleDt;
        /// <summary>
        /// Update counter; the HUD is re-ticked when it is a multiple of six, so every sixth
        /// Update.
        /// </summary>
        int _hudPoll;
        /// <summary>
        /// Bumped whenever the HUD set is replaced so FrameToken changes even if nothing else
        /// moved.
        /// </summary>
        int _hudRev;
        /// <summary>
        /// Whether the world has HUD panels; decided once per Bind.
        /// </summary>
        bool _hasHud;
        /// <summary>
        /// Highlighted entry of the menu, clamped to the current item count before use.
        /// </summary>
        int _menuIndex;
        int _settingsIndex;
        /// <summary>
        /// About modal scroll offset in pixels; the fields after it track the two drag modes
        /// (content drag and scrollbar thumb drag).
        /// </summary>
        int _aboutScroll;
        bool _aboutContentDrag;
        bool _aboutScrollDrag;
        /// <summary>
        /// Pointer y and scroll offset captured when a content drag starts, so the drag moves the
        /// text by the pointer's travel.
        /// </summary>
        int _aboutDragY;
        int _aboutDragScroll;
        /// <summary>
        /// Distance from the thumb's top to the pointer when a thumb drag starts, so the thumb does
        /// not jump under the pointer.
        /// </summary>
        int _aboutScrollOffset;
        /// <summary>
        /// Highlighted cartridge; clamped whenever the list changes.
        /// </summary>
        int _cartridgeIndex;
        /// Characters on the stage in first-person play, in draw order. The host supplies
        /// them; the UI lays their bubbles out.
        public IReadOnlyList<UiActor> Actors = [];
        /// <summary>
        /// Seconds left on the toast, and a running clock in seconds that drives caret blink,
        /// thinking dots and the loading mouth pulse.
        /// </summary>
        double _toastLeft, _blink;
        /// <summary>
        /// Whether the conversation log panel is shown; flipped by ToggleLog.
        /// </summary>
        bool _log;
        /// <summary>
        /// Pointer position from the latest Update, used by every hit test and by hover
        /// highlighting.
        /// </summary>
        int _mx, _my;
        /// <summary>
        /// True on touch input: hover highlighting is disabled and keyboard zones are published.
        /// </summary>
        bool _touch;
        /// <summary>
        /// Highest billing credit-low sequence already acted on; a larger one during play opens the
        /// Tokens screen once.
        /// </summary>
        int _creditLowSeen;
        /// <summary>
        /// Direction pad key held by the pointer, as an index into NavPaths, or -1 when none is
        /// held.
        /// </summary>
        int _navPress = -1;
        /// <summary>
        /// Seconds of glow left for each pad key, indexed like NavPaths; FrameToken only hashes
        /// whether each is above zero.
        /// </summary>
        readonly double[] _navLit = new double[4];
        /// <summary>
        /// The last published keyboard zones, serialized, so an unchanged set is not sent to the
        /// host again.
        /// </summary>
        string _kbZones = "";
        /// <summary>
        /// Caret index inside the focused control's draft.
        /// </summary>
        int _controlCursor;
        /// <summary>
        /// Id of the cartridge control whose text field has focus, or empty.
        /// </summary>
        string _focusControl = "";
        /// <summary>
        /// Id of a just-focused control whose whole text counts as selected: the first typed key
        /// replaces the text, and a caret key just moves to an end.
        /// </summary>
        string _selectControl = "";
        /// <summary>
        /// Screen to go back to when Tokens closes; only Playing or Menu.
        /// </summary>
        GameScreen _tokensReturn = GameScreen.Menu;
        /// Drafts for text fields, by id. Edits buffer here and commit on Done.
        readonly Dictionary<string, string> _controlText = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// IME composition in progress, already cleaned to one line; drawn at the caret but not yet
        /// part of any text.
        /// </summary>
        string _composition = "";
        /// <summary>
        /// Highlighted button of the playthrough modal.
        /// </summary>
        int _playthroughIndex;
        /// <summary>
        /// Name field of the playthrough modal, pre-filled by OpenPlaythrough.
        /// </summary>
        TextBuffer _playthroughName = TextBuffer.End("");
        /// <summary>
        /// Whether the last share or save reported success; picks the message colour and whether a
        /// copy button is offered.
        /// </summary>
        bool _playthroughOk;
        /// <summary>
        /// True while the pre-filled playthrough name counts as selected, so typing replaces it.
        /// </summary>
        bool _playthroughNameSelected;
        /// <summary>
        /// Result text shown instead of the name form; set to "Sharing" while a share is pending.
        /// </summary>
        string _playthroughMessage = "";
        /// <summary>
        /// Value the copy button hands to CopyText; only kept for successful results.
        /// </summary>
        string _playthroughValue = "";
        string _playthroughCopyLabel = "";
        /// <summary>
        /// Set while a share is in flight; the modal then only reacts to Escape until
        /// PlaythroughCompleted arrives.
        /// </summary>
        bool _playthroughPending;
        /// <summary>
        /// Set by RequestNewGame; Update calls NewGame once the loading fade has finished.
        /// </summary>
        bool _newGamePending;
        /// <summary>
        /// Distinct context ids of the current action list joined by a record separator; when it
        /// changes, the selection and the hit rows are reset.
        /// </summary>
        string _actionTargets = "";
        /// <summary>
        /// ActionKey of the highlighted context action, or empty.
        /// </summary>
        string _actionKey = "";
        /// The HUD actor the player last addressed, or empty for everyone.
        string _addressed = "";
        /// <summary>
        /// Actions offered for what the player is near or picked, in display order.
        /// </summary>
        IReadOnlyList<Affordance> _contextActions = [];
        /// <summary>
        /// Each context action row drawn last frame with its key, used for pointer hits.
        /// </summary>
        readonly List<(string key, Rect bounds)> _contextHits = [];
        /// <summary>
        /// Speech feed rebuilt from a replay's records, separate from the live loop's feed.
        /// </summary>
        readonly SpeechFeed _replayFeed = new SpeechFeed();
        /// <summary>
        /// Replay player the replay state below was built for; a different reference starts it
        /// over.
        /// </summary>
        World.EpisodePlayer _replaySrc;
        /// <summary>
        /// Index of the next replay record to consume, and the replay tick last used for bubble
        /// timing (-1 until the first frame).
        /// </summary>
        int _replayCursor, _replayTweenTick = -1;
        /// <summary>
        /// The hand-off cue from the replay with its QR code, shown address and starting tick (-1
        /// when none).
        /// </summary>
        World.HandoffCue _replayHandoff;
        QrCode _handoffQr;
        string _handoffUrl = "";
        int _handoffStart = -1;
        /// Stamps the voice has been handed, kept across frames.
        readonly HashSet<int> _voiced = new HashSet<int>();
        /// <summary>
        /// Stamps already passed to Voice.Prepare, so a line is prepared at most once.
        /// </summary>
        readonly HashSet<int> _voicePrepared = new HashSet<int>();
        /// Lines in flight next to the speaker's head, this frame.
        readonly HashSet<int> _staged = new HashSet<int>();
        /// Entities whose head carries a line this frame.
        readonly HashSet<string> _activeSpeakers = new HashSet<string>(StringComparer.Ordinal);
        /// The newest line stamp of each speaker.
        readonly Dictionary<string, int> _latest = new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// Scratch list of rectangles a bubble tail must avoid; refilled for each bubble.
        /// </summary>
        readonly List<Rect> _avoid = new List<Rect>();
        /// <summary>
        /// Stamps that were on stage in the previous frame, compared by PruneReveals.
        /// </summary>
        readonly HashSet<int> _wasStaged = new HashSet<int>();
        /// The live scene's bubbles, and the replay's.
        readonly BubbleTweens _liveBubbles = new BubbleTweens();
        /// <summary>
        /// Tweens for the replay's bubbles, kept apart so live and replay animations never mix.
        /// </summary>
        readonly BubbleTweens _replayBubbles = new BubbleTweens();
        /// <summary>
        /// Cache key and value for cast colours: rebuilt when the Actors list reference or the
        /// player id changes.
        /// </summary>
        string _castPlayer = "";
        IReadOnlyList<UiActor> _castRoster;
        Dictionary<string, Rgba> _cast;
        /// The side each speaker's bubble last turned to when the speaker was behind the camera.
        readonly Dictionary<string, int> _rearSide = new Dictionary<string, int>();
        /// <summary>
        /// Name buttons drawn by the HUD this frame; filled by Hud.Draw and hit-tested by
        /// AddressActorAt.
        /// </summary>
        readonly List<HudActorHit> _hudActorHits = [];
        /// <summary>
        /// Length in seconds of the loading fade and of the reveal veil after loading, and of the
        /// splash title fade-in.
        /// </summary>
        const double TransitionSeconds = .4,
            SplashSeconds = .8;
        /// <summary>
        /// Host-set loading text and progress; DrawLoadingLayer draws a bar only when LoadingTotal
        /// is above zero.
        /// </summary>
        public string LoadingLabel = "";
        public int LoadingCompleted, LoadingTotal;
        /// <summary>
        /// Seconds on the loading screen, seconds of reveal veil left, seconds on the splash.
        /// </summary>
        double _loadingAge, _reveal, _splashAge;

        /// <summary>
        /// Empty once Started or with no game. Otherwise the game's Attract value on the splash and
        /// its Menu value on the menu and the modals listed, else empty; Help, Loading and
        /// Cartridge give empty.
        /// </summary>
        public string LobbyCue => _game == null || Started ? ""
            : Screen == GameScreen.Splash ? _game.Attract
            : Screen is GameScreen.Menu or GameScreen.Playthrough or GameScreen.Load or GameScreen.Tokens or GameScreen.Settings or GameScreen.About ? _game.Menu : "";
        /// <summary>
        /// True on every screen other than Playing, except where LobbyCue is non-empty, so the
        /// pre-game splash and menu do not count as paused.
        /// </summary>
        public bool Paused => Screen != GameScreen.Playing && LobbyCue.Length == 0;

        /// Focus or an unsubmitted draft. This lets a host suspend key capture without
        /// exposing text buffers or draw coordinates.
        public bool EditingText =>
            Screen == GameScreen.Playing
            && (Input.Length > 0 || _composition.Length > 0 || _focusControl.Length > 0);
        /// What the host prints when it has nothing to talk about itself: a toast,
        /// else the loading label, the playthrough message or the status.
        public string Notice => _toast.Length > 0
            ? _toast
            : Screen == GameScreen.Loading ? LoadingLabel
            : Screen == GameScreen.Playthrough ? _playthroughMessage : _status;
        /// The line being typed.
        public string Input
        {
            // The getter reads the buffer's text; assigning a value puts the caret at its end.
            get => _input.Text;
            private set => _input = TextBuffer.End(value);
        }

        /// <summary>
        /// Zeroed at the start of each Update and set by Navigate during play; hosts read them
        /// after Update to move the player.
        /// </summary>
        public int Turn { get; private set; }
        public int Step { get; private set; }
        /// <summary>
        /// True only while playing a bound game in first-person view with movement not captured by
        /// a cut.
        /// </summary>
        bool PlayLayer => Screen == GameScreen.Playing && _game != null && _world is not null && !_world.MovementCaptured
            && Camera.FirstPerson(_world);
        /// <summary>
        /// The say bar needs the play layer and a game whose UI allows typed input.
        /// </summary>
        bool SayBarShown => PlayLayer && _game.Ui.Input;

        /// <summary>
        /// The direction pad needs the play layer and the host's Movable flag.
        /// </summary>
        bool NavPadShown => PlayLayer && Movable;
        /// <summary>
        /// Pixel sizes for the play chrome; the pad's 120 by 79 box is three 38-pixel keys and two
        /// 3-pixel gaps wide and two keys and a gap tall.
        /// </summary>
        const int ChromeMargin = 12, SayH = 26, SayPad = 6, NavSize = 38, NavGap = 3, SayScale = 2;
        const double NavGlow = .12;
        /// <summary>
        /// Placeholder drawn in the empty say bar and its label for automated adapters.
        /// </summary>
        const string SayPrompt = "Say something";
        const string SendGlyph = "➤";
        /// <summary>
        /// Context action rows shown at once, and the size bounds of cartridge control buttons.
        /// </summary>
        const int ContextMaxRows = 4, ControlH = 32, ControlGap = 8, ControlMaxW = 190, ControlMinW = 116;
        /// <summary>
        /// Heights for multiline fields and the number of cartridge rows listed at once.
        /// </summary>
        const int TextAreaButtonH = 26, TextAreaGap = 6, TextAreaHeaderH = 20, MaxCartridgeRows = 7;
        /// <summary>
        /// Number of save slots listed and clickable in the Load modal.
        /// </summary>
        const int MaxRows = 4;

        /// <summary>
        /// Replaces the cartridge list and switches to the picker. The index is clamped into the
        /// new list; with an empty list Math.Max keeps the upper bound at 0, so the clamp still has
        /// a valid range.
        /// </summary>
        public void ShowCartridges(IReadOnlyList<UiCartridge> carts, string status = "")
        {
            _cartridges = carts;
            _cartridgeIndex = Math.Clamp(_cartridgeIndex, 0, Math.Max(0, carts.Count - 1));
            // A given status wins; otherwise an empty list gets a default message and a non-empty
            // one clears it.
            CartridgeStatus = status.Length > 0 ? status : carts.Count == 0 ? "No cartridges found." : "";
            Screen = GameScreen.Cartridge;
        }

        /// <summary>
        /// Attaches a new game and resets everything tied to the previous one: bubbles, voice
        /// bookkeeping, replay and hand-off state, HUD, drafts, focus and context actions. Call it
        /// before showing any screen that draws the game.
        /// </summary>
        public void Bind(GameManifest game, World.World world, TalkerLoop loop, DialogueSession session)
        {
            _game = game;
            _world = world;
            _loop = loop;
            _session = session;
            _images = new UiImages(game.Imported.Open);
            _addressed = "";
            // These lambdas read Voice at each call, so a voice assigned after Bind is still used.
            _loop.Playback = stamp => Voice?.Playback(stamp) ?? default;
            _loop.Hush = stamp => Voice?.Abandon(stamp);
            _loop.CueStarted = s => Narration.Prefetch(Voice, s);
            _loop.PlayerNotice = Toast;
            // The replay feed gets the game's dialogue timing and the world's voice speaker up
            // front, so replays pace lines like live play.
            _replayFeed.Configure(game.Dialogue, World.Perception.Voice(world), false);
            _logLines.Clear();
            _hud = [];
            _hudPoll = 0;
            // Whether the world has HUD panels is decided once here; Update polls Hud.Tick only
            // when it does.
            _hasHud = Hud.Panels(world).Count > 0;
            if (_hasHud) _hud = Hud.Tick(world);
            // A new revision makes FrameToken change even if the HUD content happens to match.
            _hudRev++;
            _voiced.Clear();
            _voicePrepared.Clear();
            _wasStaged.Clear();
            _rearSide.Clear();
            Voice?.Reset();
            _replaySrc = null;
            _replayTweenTick = -1;
            _replayHandoff = null;
            _handoffQr = null;
            _handoffUrl = "";
            _handoffStart = -1;
            _liveBubbles.Clear();
            _replayBubbles.Clear();
            _focusControl = _selectControl = "";
            _tokensReturn = GameScreen.Menu;
            // Starts from the current credit-low sequence, so a warning raised before this game
            // does not open Tokens at once.
            _creditLowSeen = Talky?.Billing.CreditLowSeq ?? 0;
            _controlText.Clear();
            ClearContextActions();
        }

        /// <summary>
        /// Fresh menu entry: unlike OpenMenu it also drops text focus and the status line.
        /// </summary>
        public void ShowMenu()
        {
            Input = "";
            _focusControl = _selectControl = "";
            _menuIndex = 0;
            _status = "";
            Screen = GameScreen.Menu;
        }

        public void ShowSplash()
        {
            // Without an Attract value there is nothing to show on a splash, so it goes straight
            // to the menu.
            if (_game is not { Attract.Length: > 0 })
            {
                ShowMenu();
                return;
            }
            Input = "";
            _focusControl = _selectControl = "";
            _status = "";
            _splashAge = 0;
            Screen = GameScreen.Splash;
        }

        public void ShowPlaying()
        {
            // Coming from Loading, the screen starts fully black and Update fades it out over
            // TransitionSeconds.
            if (Screen == GameScreen.Loading) _reveal = TransitionSeconds;
            Input = "";
            _focusControl = _selectControl = "";
            Screen = GameScreen.Playing;
        }

        public void ShowLoading(string label)
        {
            LoadingLabel = label;
            // Entering from another screen starts the age at the full fade, so the loading screen
            // appears at once; RequestNewGame starts it at 0 instead so the menu fades out first.
            if (Screen != GameScreen.Loading) _loadingAge = TransitionSeconds;
            Screen = GameScreen.Loading;
        }

        public void ShowTokens()
        {
            // Re-entry is ignored so the remembered return screen is not overwritten with Tokens
            // itself.
            if (Screen == GameScreen.Tokens) return;
            _tokensReturn = Screen == GameScreen.Playing ? GameScreen.Playing : GameScreen.Menu;
            Screen = GameScreen.Tokens;
        }

        /// <summary>
        /// Opened from play: clears the typed line and highlights the first item, but keeps the
        /// status and any control focus.
        /// </summary>
        public void OpenMenu()
        {
            Input = "";
            _menuIndex = 0;
            Screen = GameScreen.Menu;
        }

        public void SetStatus(string text) => _status = text;

        /// <summary>
        /// Called by the host when a save or share finishes. The copy value and its label are kept
        /// only on success; the message also goes to the log.
        /// </summary>
        public void PlaythroughCompleted(bool ok, string message, string value = "", string copyLabel = "")
        {
            _playthroughPending = false;
            _playthroughMessage = message;
            _playthroughValue = ok ? value : "";
            _playthroughCopyLabel = ok ? copyLabel : "";
            _playthroughOk = ok;
            Feedback(message);
        }

        /// <summary>
        /// Empty text is dropped, so callers can pass feedback through without checking.
        /// </summary>
        public void Feedback(string text)
        {
            if (text.Length > 0) _logLines.Add(text);
        }

        /// <summary>
        /// Applies a command's side effects and returns whether the command was accepted. Quit
        /// without a quit callback opens the menu, Replay without a callback writes a feedback
        /// line, and Save hands the argument to the platform.
        /// </summary>
        public bool Apply(CommandResult result, Action quit = null, Action replay = null)
        {
            Feedback(result.Feedback);
            switch (result.Operation)
            {
                case CommandOperation.ToggleLog: ToggleLog(); break;
                case CommandOperation.OpenMenu: OpenMenu(); break;
                case CommandOperation.Quit:
                    if (quit is null) OpenMenu();
                    else quit();
                    break;
                case CommandOperation.Save:
                    Platform.Save(result.Argument);
                    break;
                case CommandOperation.Replay:
                    if (replay is null) Feedback("Replay is not available here.");
                    else replay();
                    break;
            }
            return result.Accepted;
        }

        /// <summary>
        /// The toast lasts five seconds, counted down by Update.
        /// </summary>
        public void Toast(string text) { _toast = text; _toastLeft = 5; }
        public void ToggleLog() => _log = !_log;

        /// <summary>
        /// Advances the UI one frame. Timers and pointer state are updated first; then the
        /// fullscreen button, the HUD poll and the loading screen each get a chance to end the
        /// frame before the current screen handles the input. At most one action happens per frame,
        /// since each handled branch returns.
        /// </summary>
        public void Update(UiInput input, double dt, int w, int h, bool captured = false, bool replaying = false)
        {
            // Decrement and test in one expression: the toast clears in the frame its time runs
            // out.
            if (_toastLeft > 0 && (_toastLeft -= dt) <= 0)
                _toast = "";
            // Composition is cleaned as single-line text; change detection compares the cleaned
            // value.
            var composition = Clean(input.Composition, false);
            var compositionChanged = composition != _composition;
            // Taken before _mx and _my are updated; RefreshContextActions lets hover move the
            // selection only when the pointer actually moved.
            var pointerMoved = input.MouseX != _mx || input.MouseY != _my;
            _composition = composition;
            _blink += dt;
            _reveal = Math.Max(0, _reveal - dt);
            _bubbleDt = dt;
            _mx = input.MouseX;
            _my = input.MouseY;
            _touch = input.Touch;
            // Movement is zeroed every frame so a screen other than Playing never repeats the last
            // step or turn.
            Turn = 0;
            Step = 0;
            for (var i = 0; i < _navLit.Length; i++)
                _navLit[i] = Math.Max(0, _navLit[i] - dt);
            // Zones are published only on touch devices and not during replays; otherwise an empty
            // list clears any the host holds.
            PublishKeyboardZones(!_touch || replaying ? Array.Empty<Rect>() : KeyboardZones(w, h));
            // The fullscreen button is checked on every screen and consumes the whole frame's
            // input when clicked.
            if (Platform.Capabilities.Fullscreen && input.Click && FullscreenButton(w).Contains(_mx, _my))
            {
                Platform.ToggleFullscreen();
                return;
            }
            // The HUD is re-ticked every sixth Update: counts 0, 6, 12 and so on.
            if (_hasHud && _hudPoll++ % 6 == 0)
            {
                _hud = Hud.Tick(_world);
                _hudRev++;
            }
            // The loading screen takes no input. A pending new game starts only after .45 seconds,
            // just past the .4 second fade over the menu.
            if (Screen == GameScreen.Loading)
            {
                _loadingAge += dt;
                if (_newGamePending && _loadingAge >= .45)
                {
                    _newGamePending = false;
                    NewGame?.Invoke();
                }
                return;
            }
            // A new credit-low warning during play interrupts it with the Tokens screen.
            var creditLow = Talky?.Billing.CreditLowSeq ?? 0;
            if (Screen == GameScreen.Playing && creditLow > _creditLowSeen)
            {
                _creditLowSeen = creditLow;
                ShowTokens();
                return;
            }
            if (Screen == GameScreen.Playing)
            {
                // While a replay runs no play input is handled; the host drives the replay itself.
                if (replaying) return;
                // During IME composition only intent is noted, and only when the composition
                // changed and is non-empty; context actions are cleared so Enter cannot trigger
                // one.
                if (input.Composing)
                {
                    if (compositionChanged && composition.Length > 0) _loop?.NotePlayerIntent();
                    ClearContextActions();
                    return;
                }
                // Escape or the HUD menu button pause the game.
                if (input.Escape || (input.Click && HudMenuButton().Contains(_mx, _my)))
                {
                    OpenMenu();
                    return;
                }
                // The skip button only works while a cut holds movement; the host's callback is
                // preferred over the loop's own skip.
                if (_world?.MovementCaptured == true && input.Click && CutsceneButton(w, h).Contains(_mx, _my))
                {
                    if (SkipCutscene is not null) SkipCutscene();
                    else _loop?.SkipCue();
                    ClearContextActions();
                    return;
                }
                // While the host captures input, context actions and text focus are dropped so
                // keys and clicks cannot reach them.
                if (captured)
                {
                    ClearContextActions();
                    _focusControl = _selectControl = "";
                }
                else RefreshContextActions(pointerMoved);
                // Movement is read even when captured; Navigate combines the keys with the pad.
                Navigate(input, w, h);
                // Clicks are tried in a fixed order: HUD names, pad and say bar, context rows,
                // cartridge controls, then picking in the world. A click that hits none of them
                // drops text focus.
                if (input.Click)
                {
                    if (!captured && AddressActorAt()) return;
                    if (PlayControlsClick(w, h)) return;
                    if (!captured && (ActivateContextActionAt() || ActivateControlAt(w, h) || ActivateWorldAt(w, h)))
                        return;
                    _focusControl = _selectControl = "";
                }
                // A focused text field takes the frame's keys, so the say bar gets none of them.
                if (!captured && ActiveTextControl(VisibleControls()) is { } control)
                {
                    EditTextControl(control, input);
                    return;
                }
                // The say bar is edited only when the game's UI allows typed input.
                if (_game.Ui.Input)
                {
                    // A bare space on an empty line opens the menu.
                    if (Input.Length == 0 && input.Typed.Length > 0 && input.Typed.Trim().Length == 0)
                    {
                        OpenMenu();
                        return;
                    }
                    // Intent is noted only when the text changed, not when the caret just moved.
                    var before = _input;
                    _input = Edit(_input, input);
                    if (_input.Text != before.Text) _loop?.NotePlayerIntent();
                }
                // The cycle key steps through context actions; Confirm then sends the line, or
                // runs the highlighted action when the line is empty.
                if (input.NextAction) CycleContextAction();
                if (Confirm(input)) Send();
                return;
            }
            // Composition blocks the other screens, except the playthrough modal whose name field
            // accepts IME input.
            if (input.Composing && Screen != GameScreen.Playthrough) return;
            if (Screen == GameScreen.Cartridge) UpdateCartridgeSelector(input, w, h);
            else if (Screen == GameScreen.Splash)
            {
                _splashAge += dt;
                // Any confirm, escape, click or typed key dismisses the splash.
                if (Confirm(input) || input.Escape || input.Click || input.Typed.Length > 0) ShowMenu();
            }
            else if (Screen == GameScreen.Menu) UpdateMenu(input, w, h);
            else if (Screen == GameScreen.Playthrough) UpdatePlaythrough(input, w, h);
            else if (Screen == GameScreen.About) UpdateAbout(input, w, h);
            else if (input.Escape)
            {
                if (Screen == GameScreen.Tokens) CloseTokens();
                else Screen = GameScreen.Menu;
            }
            else
            {
                // The modals below hit-test against the same ModalBounds and button layout their
                // draw methods use.
                var modal = ModalBounds(w, h);
                if (Screen == GameScreen.Load)
                {
                    if (!input.Click) return;
                    // Only the first MaxRows slots are drawn, so only those can be clicked.
                    for (var i = 0; i < Math.Min(_slots.Count, MaxRows); i++)
                        if (SlotRow(modal, i).Contains(_mx, _my))
                        {
                            var slot = _slots[i];
                            // A readable slot resumes through the platform; a broken one reports
                            // its error in the status and the log.
                            if (slot.Enabled)
                            {
                                Platform.Resume(slot.File);
                                return;
                            }
                            _status = "Could not read save: " + slot.Error;
                            Feedback(_status);
                            return;
                        }
                    // Close is the second of two modal buttons, matching DrawLoadModal.
                    if (ModalButton(modal, 1).Contains(_mx, _my)) Screen = GameScreen.Menu;
                }
                else if (Screen == GameScreen.Tokens)
                {
                    // Tokens has three buttons: account (index 0), Close (1), Help (2). Confirm or
                    // the first button opens the billing portal only when billing allows it.
                    if ((Confirm(input) || (input.Click && ModalButton(modal, 0, 3).Contains(_mx, _my)))
                        && Talky?.Billing.CanOpenPortal == true)
                        Talky.Billing.OpenPortal();
                    if (input.Click && ModalButton(modal, 1, 3).Contains(_mx, _my)) CloseTokens();
                    if (input.Click && ModalButton(modal, 2, 3).Contains(_mx, _my)) Screen = GameScreen.Help;
                }
                else if (Screen == GameScreen.Settings)
                {
                    // Settings buttons are Voiceover, Fullscreen when offered, and Close last.
                    // With fullscreen the count is 3 and Close is index 2; without it the count is
                    // 2 and Close is index 1.
                    var fullscreen = Platform.Capabilities.Fullscreen;
                    var count = fullscreen ? 3 : 2;
                    _settingsIndex = Math.Clamp(_settingsIndex, 0, count - 1);
                    // Up and Down wrap around: from index 0, Up with a count of 3 gives (0 + 2) %
                    // 3 = 2.
                    if (input.Down) _settingsIndex = (_settingsIndex + 1) % count;
                    else if (input.Up) _settingsIndex = (_settingsIndex + count - 1) % count;
                    else
                    {
                        // Confirm picks the highlighted button; a click on a button overrides it;
                        // -1 means nothing was picked.
                        var selected = Confirm(input) ? _settingsIndex : -1;
                        if (input.Click)
                            for (var i = 0; i < count; i++)
                                if (ModalButton(modal, i, count).Contains(_mx, _my)) selected = i;
                        // Picking voiceover cycles to the next available mode and reports it so
                        // the host can keep the choice.
                        if (selected == 0)
                        {
                            Voiceover = NextVoiceover();
                            OnVoiceover?.Invoke(Voiceover);
                        }
                        else if (fullscreen && selected == 1) Platform.ToggleFullscreen();
                        else if (selected == count - 1) Screen = GameScreen.Menu;
                    }
                }
                else if (Confirm(input) || (input.Click && ModalButton(modal, 1).Contains(_mx, _my)))
                    Screen = GameScreen.Menu;
            }
        }

        /// <summary>
        /// Handles the playthrough modal in three states: waiting for a share, where only Escape
        /// leaves; showing a result; or editing the name with Save, optional Share and Cancel
        /// buttons.
        /// </summary>
        void UpdatePlaythrough(UiInput input, int w, int h)
        {
            if (_playthroughPending)
            {
                if (input.Escape) Screen = GameScreen.Menu;
                return;
            }
            var modal = ModalBounds(w, h);
            if (_playthroughMessage.Length > 0)
            {
                // A result with a value offers Copy then Close; otherwise Close is the only
                // button.
                var outcomes = _playthroughValue.Length > 0 ? 2 : 1;
                if (_playthroughValue.Length > 0 && input.Click && PlaythroughButton(modal, 0, outcomes).Contains(_mx, _my))
                {
                    CopyText?.Invoke(_playthroughValue);
                    // The confirmation text is chosen by the copy label the host supplied.
                    _playthroughMessage = _playthroughCopyLabel == "Copy path" ? "Path copied." : "Link copied.";
                    return;
                }
                if (input.Escape || Confirm(input) || (input.Click && PlaythroughButton(modal, outcomes - 1, outcomes).Contains(_mx, _my)))
                    Screen = GameScreen.Menu;
                return;
            }
            // Save is index 0, Share index 1 when offered, and Cancel always last.
            var count = Platform.Capabilities.Share ? 3 : 2;
            _playthroughIndex = Math.Clamp(_playthroughIndex, 0, count - 1);
            // Arrow keys only move the highlight and end the frame, so they never also edit the
            // name.
            if (input.Down) { _playthroughIndex = (_playthroughIndex + 1) % count; return; }
            if (input.Up) { _playthroughIndex = (_playthroughIndex + count - 1) % count; return; }
            var selected = Confirm(input) ? _playthroughIndex : -1;
            if (input.Click)
                for (var i = 0; i < count; i++)
                    if (PlaythroughButton(modal, i, count).Contains(_mx, _my)) selected = i;
            if (input.Escape || selected == count - 1)
            {
                Screen = GameScreen.Menu;
                return;
            }
            // Typing over the pre-filled name replaces it; moving left first keeps it.
            if (_playthroughNameSelected && (input.Typed.Length > 0 || input.Backspace || input.WordBackspace || input.Delete || input.WordDelete))
                _playthroughName = TextBuffer.End("");
            else if (_playthroughNameSelected && (input.Left || input.WordLeft || input.Home)) _playthroughName = _playthroughName.MoveHome();
            // Editing runs after the selection rule above, so a typed key lands in the emptied
            // buffer.
            _playthroughName = Edit(_playthroughName, input);
            // Any edit or caret move ends the selected state of the pre-filled name.
            if (Edited(input)) _playthroughNameSelected = false;
            // Names are capped at 80 characters, and the caret is clamped to the cut text.
            if (_playthroughName.Text.Length > 80)
                _playthroughName = new TextBuffer(_playthroughName.Text[..80],
                    Math.Min(_playthroughName.Cursor, 80));
            // Nothing leaves the modal until a button is picked.
            if (selected < 0) return;
            var name = _playthroughName.Text.Trim();
            // Saving goes straight to the platform; sharing marks the modal pending until the host
            // calls PlaythroughCompleted.
            if (selected == 0) Platform.Save(name);
            else
            {
                _playthroughPending = true;
                _playthroughMessage = "Sharing";
                Platform.Share(name);
            }
        }

        /// The About modal's wrapped, scrollable description of the current cartridge.
        void UpdateAbout(UiInput input, int w, int h)
        {
            // Close by Escape, Confirm or the Close button takes priority over scrolling.
            var modal = ModalBounds(w, h);
            if (input.Escape || Confirm(input) || (input.Click && AboutCloseButton(modal).Contains(_mx, _my)))
            {
                Screen = GameScreen.Menu;
                return;
            }
            var view = AboutViewport(modal);
            // Content height is recomputed every frame from rows wrapped at the viewport width, so
            // a resize changes the scroll range at once.
            var content = AboutContentHeight(AboutRows(view.W));
            var maximum = Math.Max(0, content - view.H);
            // Keeps the offset inside the range if the content or viewport shrank.
            _aboutScroll = Math.Clamp(_aboutScroll, 0, maximum);
            // Releasing the pointer ends either drag.
            if (!input.MouseDown)
            {
                _aboutContentDrag = _aboutScrollDrag = false;
            }
            if (_aboutScrollDrag)
            {
                // Thumb drag: the pointer y minus the grab offset is the thumb's top, mapped back
                // to a scroll offset.
                _aboutScroll = AboutScrollAt(view, content, _my - _aboutScrollOffset);
                return;
            }
            if (_aboutContentDrag)
            {
                // Content drag scrolls opposite to the pointer: starting at scroll 40 with the
                // pointer at 300, moving it to 260 gives 40 + 300 - 260 = 80.
                _aboutScroll = Math.Clamp(_aboutDragScroll + _aboutDragY - _my, 0, maximum);
                return;
            }
            // One step is a scale-2 line: a wheel notch scrolls three lines, with positive wheel
            // values moving toward the top; Down and Up scroll one line.
            var line = Raster.LineHeight(2);
            if (input.Home) _aboutScroll = 0;
            else if (input.End) _aboutScroll = maximum;
            else _aboutScroll = Math.Clamp(_aboutScroll - input.Wheel * line * 3 + (input.Down ? line : 0) - (input.Up ? line : 0),
                0, maximum);
            if (!input.Click) return;
            var track = AboutScrollTrack(view);
            var thumb = AboutScrollThumb(view, content, _aboutScroll);
            // On a scrollable text, a click on the thumb starts a thumb drag; elsewhere on the
            // track the scroll jumps so the thumb centres on the pointer.
            if (maximum > 0 && track.Contains(_mx, _my))
            {
                if (thumb.Contains(_mx, _my))
                {
                    _aboutScrollDrag = true;
                    _aboutScrollOffset = _my - thumb.Y;
                }
                else _aboutScroll = AboutScrollAt(view, content, _my - thumb.H / 2);
                return;
            }
            // A click inside the text starts a content drag from the current offset.
            if (!view.Contains(_mx, _my)) return;
            _aboutContentDrag = true;
            _aboutDragY = _my;
            _aboutDragScroll = _aboutScroll;
        }

        /// <summary>
        /// Sends the say-bar line. An empty or blank line runs the highlighted context action
        /// instead. The line goes to SubmitLine with the addressed actor, or null for everyone, and
        /// the bar and address clear only when the host accepts it.
        /// </summary>
        void Send()
        {
            var text = Input.Trim();
            if (text.Length == 0)
            {
                ActivateContextAction();
                return;
            }
            if (_game?.Ui.Input != true || SubmitLine is null
                || !SubmitLine(text, _addressed.Length > 0 ? _addressed : null))
                return;
            Input = "";
            _addressed = "";
        }

        /// <summary>
        /// Handles the cartridge picker: R refreshes, arrows wrap through the list, Confirm
        /// selects, hover highlights and a click selects the row under the pointer.
        /// </summary>
        void UpdateCartridgeSelector(UiInput input, int w, int h)
        {
            // R works even with an empty list, so a refresh can fill it.
            if (Typed(input, 'r')) { RefreshCartridges?.Invoke(); return; }
            if (_cartridges.Count == 0) return;
            _cartridgeIndex = Math.Clamp(_cartridgeIndex, 0, _cartridges.Count - 1);
            if (input.Down) { _cartridgeIndex = (_cartridgeIndex + 1) % _cartridges.Count; return; }
            if (input.Up) { _cartridgeIndex = (_cartridgeIndex + _cartridges.Count - 1) % _cartridges.Count; return; }
            if (Confirm(input)) { SelectCartridge?.Invoke(_cartridgeIndex); return; }
            // Rows on screen are a window of at most MaxCartridgeRows starting at
            // FirstCartridgeRow, so row i stands for cartridge first + i.
            var first = FirstCartridgeRow();
            var shown = Math.Min(MaxCartridgeRows, _cartridges.Count - first);
            for (var i = 0; i < shown; i++)
            {
                var row = CartridgeRow(w, h, i, shown);
                if (Hover(row)) _cartridgeIndex = first + i;
                if (input.Click && row.Contains(_mx, _my)) { SelectCartridge?.Invoke(first + i); return; }
            }
            if (input.Click && CartridgeRefreshButton(w, h).Contains(_mx, _my)) RefreshCartridges?.Invoke();
        }

        /// <summary>
        /// Handles the menu: Escape resumes only once started, arrows wrap, Confirm activates, and
        /// letter shortcuts depend on whether the game has started.
        /// </summary>
        void UpdateMenu(UiInput input, int w, int h)
        {
            if (input.Escape)
            {
                if (Started) ShowPlaying();
                return;
            }
            var items = MenuItems();
            // The highlight is clamped because the item list can shrink, for example when Started
            // changes.
            _menuIndex = Math.Clamp(_menuIndex, 0, items.Count - 1);
            if (input.Down) { _menuIndex = (_menuIndex + 1) % items.Count; return; }
            if (input.Up) { _menuIndex = (_menuIndex + items.Count - 1) % items.Count; return; }
            if (Confirm(input)) { Activate(items[_menuIndex]); return; }
            // Before starting only Load and New game have letters; once started, Credits, Resume,
            // Save, Quit and Help do. A is About in both.
            if (Started)
            {
                if (Typed(input, 't')) { OpenCredits(); return; }
                if (Typed(input, 'r')) { ShowPlaying(); return; }
                if (Typed(input, 's')) { OpenPlaythrough(); return; }
                if (Typed(input, 'q')) { Platform.Quit(); return; }
                if (Typed(input, 'h')) { Screen = GameScreen.Help; return; }
            }
            else
            {
                if (Typed(input, 'l')) { OpenLoad(); return; }
                if (Typed(input, 'n')) { RequestNewGame(); return; }
            }
            if (Typed(input, 'a')) { OpenAbout(); return; }
            for (var i = 0; i < items.Count; i++)
            {
                // Buttons are laid out exactly as DrawMenuButton draws them, including the taller
                // title when a wordmark image exists.
                var button = MenuButton(w, h, i, items.Count, Wordmark() is not null);
                if (Hover(button)) _menuIndex = i;
                if (input.Click && button.Contains(_mx, _my))
                {
                    Activate(items[i]);
                    return;
                }
            }
        }

        /// <summary>
        /// Touch input has no hover, so a tap does not leave a row highlighted.
        /// </summary>
        bool Hover(Rect r) => !_touch && r.Contains(_mx, _my);
        /// <summary>
        /// Case-insensitive check for a letter anywhere in this frame's typed text.
        /// </summary>
        static bool Typed(UiInput input, char ch) => input.Typed.IndexOf(ch) >= 0
            || input.Typed.IndexOf(char.ToUpperInvariant(ch)) >= 0;
        /// <summary>
        /// Enter and the host's commit gesture both count as confirming.
        /// </summary>
        static bool Confirm(UiInput input) => input.Submit || input.Commit;
        IReadOnlyList<MenuItem> MenuItems() => (Started ? PausedMenu : FreshMenu)
            .Where(item => item != MenuItem.Source || Platform.Capabilities.Source).ToList();
        /// <summary>
        /// Credits is drawn with its balance by DrawMenuButton; this plain label is used for the
        /// other items and for tracking.
        /// </summary>
        static string MenuLabel(MenuItem item) => item switch
        {
            MenuItem.Resume => "Resume game",
            MenuItem.Playthrough => "Save or share...",
            MenuItem.Quit => "Quit game",
            MenuItem.Load => "Load game",
            MenuItem.NewGame => "New game",
            MenuItem.Source => "Source",
            MenuItem.Tokens => "Credits",
            MenuItem.Settings => "Settings",
            MenuItem.About => "About",
            MenuItem.Help => "Help",
            _ => "",
        };
        /// <summary>
        /// Runs a menu entry; the keyboard, letter shortcuts and clicks all end here or in the same
        /// methods.
        /// </summary>
        void Activate(MenuItem item)
        {
            switch (item)
            {
                case MenuItem.Resume: ShowPlaying(); break;
                case MenuItem.Playthrough: OpenPlaythrough(); break;
                case MenuItem.Quit: Platform.Quit(); break;
                case MenuItem.Load: OpenLoad(); break;
                case MenuItem.NewGame: RequestNewGame(); break;
                case MenuItem.Source: Platform.Source(); break;
                case MenuItem.Tokens: OpenCredits(); break;
                // Settings always opens with its first button highlighted.
                case MenuItem.Settings: _settingsIndex = 0; Screen = GameScreen.Settings; break;
                case MenuItem.About: OpenAbout(); break;
                case MenuItem.Help: Screen = GameScreen.Help; break;
            }
        }

        /// <summary>
        /// Starts a new game behind the loading screen. Nothing happens without a NewGame callback.
        /// The age starts at 0 so the menu fades to black first, and Update calls NewGame once .45
        /// seconds have passed.
        /// </summary>
        void RequestNewGame()
        {
            if (NewGame is null) return;
            _newGamePending = true;
            _loadingAge = 0;
            LoadingLabel = "Preparing the game";
            LoadingCompleted = LoadingTotal = 0;
            Screen = GameScreen.Loading;
        }

        /// <summary>
        /// Opens About scrolled to the top with no drag in progress.
        /// </summary>
        void OpenAbout()
        {
            _aboutScroll = 0;
            _aboutContentDrag = _aboutScrollDrag = false;
            Screen = GameScreen.About;
        }

        /// <summary>
        /// Opens the playthrough form with a default name built from the game title and the world's
        /// outcome label, marked selected so the first key replaces it.
        /// </summary>
        void OpenPlaythrough()
        {
            var outcome = OutcomeRules.Label(_game?.Outcomes ?? Array.Empty<OutcomeDef>(), _world?.Outcome ?? "");
            _playthroughName = TextBuffer.End(EpisodeNames.Default(_game?.Title ?? "", outcome));
            _playthroughMessage = "";
            _playthroughValue = "";
            _playthroughCopyLabel = "";
            _playthroughIndex = 0;
            _playthroughOk = false;
            _playthroughNameSelected = true;
            _playthroughPending = false;
            Screen = GameScreen.Playthrough;
        }

        /// <summary>
        /// Goes straight to the billing portal when billing allows it, else shows the Tokens
        /// screen.
        /// </summary>
        void OpenCredits()
        {
            if (Talky?.Billing.CanOpenPortal == true)
            {
                Talky.Billing.OpenPortal();
                return;
            }
            ShowTokens();
        }

        /// <summary>
        /// A null slot list means the platform handles loading itself, so Resume is called with
        /// null; otherwise the Load modal lists the slots.
        /// </summary>
        void OpenLoad()
        {
            var slots = Platform.Episodes();
            if (slots is null)
            {
                Platform.Resume(null);
                return;
            }
            _slots = slots;
            Screen = GameScreen.Load;
        }

        /// <summary>
        /// Returns to play only when Tokens was opened from play and the game has started;
        /// otherwise to the menu.
        /// </summary>
        void CloseTokens() =>
            Screen = _tokensReturn == GameScreen.Playing && Started ? GameScreen.Playing : GameScreen.Menu;

        /// A hash of everything the next frame would draw, so the host can skip unchanged frames.
        public long FrameToken(Camera.Rig rig, int w, int h)
        {
            // A fixed seed; each value is folded in turn with the Fnv helpers, so the result
            // depends on both the values and their order.
            var key = -3750763034362895579L;
            void Add(long value) => key = Fnv.Add(key, value);
            void Num(double value) => key = Fnv.Num(key, value);
            void Text(string value) => key = Fnv.Text(key, value);

            Add(w);
            Add(h);
            Add((int)Screen);
            Add(Started ? 1 : 0);
            Text(LoadingLabel);
            Add(LoadingCompleted);
            Add(LoadingTotal);
            Num(_reveal);
            // The loading dots change twice a second, so only that step is hashed, not the raw
            // age.
            if (Screen == GameScreen.Loading)
            {
                Add((int)(_loadingAge * 2));
                // The fade over the menu only exists while a new game is pending.
                if (_newGamePending) Num(Math.Min(_loadingAge, TransitionSeconds));
            }
            // The splash fade is hashed in 1/60 second steps and stops changing after
            // SplashSeconds.
            if (Screen == GameScreen.Splash) Add((int)(Math.Min(_splashAge, SplashSeconds) * 60));
            Add(_mx);
            Add(_my);
            Add(_menuIndex);
            Add(_settingsIndex);
            Add(_aboutScroll);
            Add(_cartridgeIndex);
            Add(_hudRev);
            Add(_touch ? 1 : 0);
            Add(SayBarShown ? 1 : 0);
            Add(NavPadShown ? 1 : 0);
            // Only whether a pad key glows is hashed, so its countdown alone does not force a
            // redraw.
            foreach (var lit in _navLit) Add(lit > 0 ? 1 : 0);
            Add(_log ? 1 : 0);
            Add((int)Voiceover);
            Add(_logLines.Count);
            Add(Platform.Capabilities.Share ? 1 : 0);
            Text(Platform.ShareLabel);
            Add(Platform.Capabilities.Source ? 1 : 0);
            Add(Platform.Capabilities.Fullscreen ? 1 : 0);
            Add(Platform.Fullscreen() ? 1 : 0);
            Text(Input);
            // Toast text.
            Text(_toast);
            Text(_composition);
            Add(_input.Cursor);
            Add(_controlCursor);
            Text(_status);
            Text(CartridgeStatus);
            Text(_focusControl);
            Text(_selectControl);
            Text(_playthroughName.Text);
            Add(_playthroughName.Cursor);
            Text(_playthroughMessage);
            Text(_playthroughValue);
            Text(_playthroughCopyLabel);
            Add(_playthroughIndex);
            Add(_playthroughNameSelected ? 1 : 0);
            Add(_playthroughOk ? 1 : 0);
            Add(_playthroughPending ? 1 : 0);
            Text(_actionTargets);
            Text(_actionKey);
            Add(_contextActions.Count);
            Text(_addressed);
            Add(_cartridges.Count);
            Add(_slots.Count);
            // Camera values affect the drawing only during play, so other screens ignore camera
            // motion.
            var playing = Screen == GameScreen.Playing;
            if (playing)
            {
                Num(rig.Eye.X);
                Num(rig.Eye.Y);
                Num(rig.Eye.Z);
                Num(rig.Fwd.X);
                Num(rig.Fwd.Y);
                Num(rig.Fwd.Z);
                Num(rig.FovDeg);
                Num(rig.Near);
                Num(rig.Far);
            }
            // Drafts are sorted by id so the dictionary's enumeration order cannot change the
            // hash.
            foreach (var pair in _controlText.OrderBy(pair => pair.Key, StringComparer.Ordinal))
            {
                Text(pair.Key);
                Text(pair.Value);
            }
            if (_world is not null)
            {
                Add(_world.SpawnSeq);
                Text(_world.ActiveCamera);
                Add((int)_world.CapturedControl);
                Add(_session?.Events.NextSeq ?? 0);
                Add(_loop?.Feed.Panel ?? 0);
                Add(_loop?.Feed.Lines.Count ?? 0);
                Text(_loop?.ThinkingTarget);
                // The cinematic backdrop's alpha at the current turn.
                if (_world.Cinematic is { } cinematic) Num(cinematic.Alpha(_world.Turn));
                // The turn is hashed only when the game defines controls, whose visibility is
                // re-evaluated from world state each frame.
                if (_game?.Controls.Count > 0) Add(_world.Turn);
                // Each actor's projected head, visibility and name, since those place the bubbles
                // and badges; a missing entity adds -1 instead.
                foreach (var actor in playing ? Actors : Array.Empty<UiActor>())
                {
                    Text(actor.Id);
                    if (_world.Get(actor.Id) is not { } entity)
                    {
                        Add(-1);
                        continue;
                    }
                    var head = actor.Posed ? actor.Head : _world.WorldPosition(entity) + new Vec3(0, actor.HalfH, 0);
                    Add(Camera.ProjectClamped(head, rig, w, h, ChromeMargin, out var x, out var y, 0) ? 1 : 0);
                    Add(x);
                    Add(y);
                    Add(entity.Hidden ? 1 : 0);
                    Text(entity.Name);
                }
            }
            var billing = Talky?.Billing;
            Add(billing?.Configured == true ? 1 : 0);
            Add(billing?.Unavailable == true ? 1 : 0);
            Add(billing?.IsRefreshing == true ? 1 : 0);
            Add(billing?.IsOpeningPortal == true ? 1 : 0);
            Add(billing?.Snapshot?.Sponsored == true ? 1 : 0);
            Add(billing?.Snapshot?.AvailableMicrosUsd ?? long.MinValue);
            Text(billing?.Notice);
            // Animation granularity: the full clock while bubbles animate or audio plays, three
            // steps a second for thinking dots, two a second for a blinking caret, and nothing
            // when nothing blinks.
            var animating = _liveBubbles.Animating || _replayBubbles.Animating;
            var sounding = _loop?.Feed.Lines.Any(l => AudioActive(l.Stamp)) == true;
            if (animating || sounding) Num(_blink);
            else if (_loop?.Thinking == true) Add((int)(_blink * 3));
            else if (SayBarShown || _composition.Length > 0 || _focusControl.Length > 0 || Screen == GameScreen.Playthrough)
                Add((int)(_blink * 2));
            return key;
        }

        /// <summary>
        /// Draws one frame: clears the tracked controls, draws the current screen, lays the reveal
        /// veil over it and draws the fullscreen button last, above everything.
        /// </summary>
        public void Frame(Raster r, int w, int h, Camera.Rig rig, ReplayView replay = null)
        {
            _playerControls.Clear();
            r.Begin(w, h);
            DrawScreen(r, w, h, rig, replay);
            if (_reveal > 0)
            {
                var veil = Palette.Black;
                // The veil fades with the remaining reveal time: .2 of .4 seconds gives 255 * .5 =
                // 127.5, stored as 127.
                veil.A = (byte)(255 * _reveal / TransitionSeconds);
                r.Fill(0, 0, w, h, veil);
            }
            DrawFullscreenButton(r, w);
        }

        /// <summary>
        /// Picks the layer to draw. Loading wins; with no game or world bound the cartridge picker
        /// is drawn whatever the screen; then splash, menu with modals, and play.
        /// </summary>
        void DrawScreen(Raster r, int w, int h, Camera.Rig rig, ReplayView replay)
        {
            if (Screen == GameScreen.Loading)
            {
                DrawLoadingLayer(r, w, h);
                return;
            }
            if (Screen == GameScreen.Cartridge || _game == null || _world is null)
            {
                DrawCartridgeLayer(r, w, h);
                return;
            }
            if (Screen == GameScreen.Splash)
            {
                DrawSplashLayer(r, w, h);
                return;
            }
            if (Screen != GameScreen.Playing)
            {
                DrawMenuLayer(r, w, h);
                return;
            }
            // During a replay the replay overlay, cinematic and hand-off replace the live overlay
            // and play controls.
            if (replay is not null)
            {
                DrawReplayOverlay(r, w, h, rig, replay);
                DrawCinematic(r, w, h, replay.Tick);
                DrawHandoff(r, w, h, replay.Tick);
                return;
            }
            DrawOverlay(r, w, h, rig);
            DrawPlayControls(r, w, h);
            DrawToast(r, w);
            DrawCinematic(r, w, h, _loop?.Turn ?? 0);
            DrawCutsceneButton(r, w, h);
            DrawMenuButton(r);
        }

        /// <summary>
        /// The toast is drawn centred near the top in the warning colour.
        /// </summary>
        void DrawToast(Raster r, int w)
        {
            if (_toast.Length == 0) return;
            DrawCentered(r, _toast, w / 2, 16, 2, Palette.Bad);
        }

        /// <summary>
        /// Fades to black over TransitionSeconds, drawing the menu underneath only while a new game
        /// is pending; once fully black it shows a dot-cycling Loading label, the host's label, and
        /// a progress bar when a total is known.
        /// </summary>
        void DrawLoadingLayer(Raster r, int w, int h)
        {
            var fade = Math.Clamp(_loadingAge / TransitionSeconds, 0, 1);
            if (_newGamePending && fade < 1) DrawMenuLayer(r, w, h);
            var veil = Palette.Black;
            veil.A = (byte)(255 * fade);
            r.Fill(0, 0, w, h, veil);
            if (fade < 1) return;
            // Dots cycle 1, 2, 3 twice a second: at 1.5 seconds, 1 + 3 % 3 = 1 dot.
            DrawCentered(r, "Loading" + new string('.', 1 + (int)(_loadingAge * 2) % 3), w / 2, h / 2 - 24, 2, Palette.Muted);
            if (LoadingLabel.Length > 0)
                DrawCentered(r, Fit(LoadingLabel, w - 32, 1), w / 2, h / 2 + 10, 1, Palette.Muted);
            // With no total there is no bar, which also keeps the division below from using zero.
            if (LoadingTotal <= 0) return;
            var barW = Math.Min(240, w - 48);
            // Completed steps are clamped, so 3 of 8 steps on a 240-pixel bar fill 240 * 3 / 8 =
            // 90 pixels.
            var done = Math.Clamp(LoadingCompleted, 0, LoadingTotal);
            r.Fill((w - barW) / 2, h / 2 + 34, barW, 3, Palette.PauseDim);
            r.Fill((w - barW) / 2, h / 2 + 34, barW * done / LoadingTotal, 3, Palette.Muted);
            DrawCentered(r, done + " of " + LoadingTotal + " steps ready", w / 2, h / 2 + 47, 1, Palette.Muted);
        }

        /// <summary>
        /// Draws the world's cinematic card: a backdrop in the cue's colour at the cue's alpha for
        /// this tick, with the title at scale 4 and the optional subtitle at scale 2, centred as a
        /// block.
        /// </summary>
        void DrawCinematic(Raster r, int w, int h, int tick)
        {
            if (_world?.Cinematic is not { } cue) return;
            var alpha = cue.Alpha(tick);
            if (alpha <= 0) return;
            var backdrop = HexColor(cue.Color);
            backdrop.A = (byte)(255 * alpha);
            r.Fill(0, 0, w, h, backdrop);
            if (cue.Text.Length == 0) return;
            // The title and subtitle are wrapped here only to measure the block;
            // DrawCenteredWrapped wraps them again with the same widths to draw.
            var title = Unifont.Wrap(cue.Text, Math.Max(1, (w - 32) / Raster.CharWidth(4)));
            IReadOnlyList<string> subtitle = cue.Subtitle.Length != 0
                ? Unifont.Wrap(cue.Subtitle, Math.Max(1, (w - 32) / Raster.CharWidth(2)))
                : new List<string>();
            var titleLine = Raster.LineHeight(4);
            var subtitleLine = Raster.LineHeight(2);
            // One subtitle line of space separates title and subtitle, only when there is a
            // subtitle.
            var gap = subtitle.Count > 0 ? subtitleLine : 0;
            var y = (h - title.Count * titleLine - gap - subtitle.Count * subtitleLine) / 2;
            y = DrawCenteredWrapped(r, cue.Text, w / 2, y, w - 32, 4, Palette.Fade(Palette.Ink, alpha)) + gap;
            var ink = HexColor(cue.SubtitleColor);
            ink.A = (byte)(255 * alpha);
            DrawCenteredWrapped(r, cue.Subtitle, w / 2, y, w - 32, 2, ink);
        }

        /// <summary>
        /// Draws each wrapped line centred and returns the y just below the last one; empty text
        /// draws nothing and returns y unchanged.
        /// </summary>
        static int DrawCenteredWrapped(Raster r, string text, int cx, int y, int width, int scale, Rgba color)
        {
            if (text.Length == 0) return y;
            var line = Raster.LineHeight(scale);
            foreach (var part in Unifont.Wrap(text, Math.Max(1, width / Raster.CharWidth(scale))))
            {
                DrawCentered(r, part, cx, y, scale, color);
                y += line;
            }
            return y;
        }

        /// <summary>
        /// Reads two hex digits at each of positions 0, 2 and 4 as red, green and blue; a missing
        /// or unparsable pair becomes 0, and alpha is always 255. "ff8000" gives (255, 128, 0).
        /// </summary>
        static Rgba HexColor(string hex)
        {
            static byte B(string s, int i) =>
                (byte)(i + 2 <= s.Length && int.TryParse(s.Substring(i, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v) ? v : 0);
            return new Rgba(B(hex, 0), B(hex, 2), B(hex, 4), 255);
        }

        /// <summary>
        /// Draws the live play overlay. The log, HUD, cartridge controls and context actions come
        /// first; then the feed's lines are handed to the voice, and bubbles and compact badges are
        /// laid out over the actors.
        /// </summary>
        void DrawOverlay(Raster r, int w, int h, Camera.Rig rig)
        {
            DrawLog(r, w, h);
            DrawHud(r, HudMenuButton().Bottom + 8, HudTop(w, h) - 8);
            DrawControls(r, w, h);
            DrawContextActions(r, w, h, rig);

            var f = _loop.Feed;
            var world = _world;
            var voice = World.Perception.Voice(world);
            // The listener is only known when the game takes typed input; bubbles of that actor
            // are drawn as targeted.
            var speech = _game.Ui.Input ? _loop.Speech() : null;
            var targetId = speech?.Listener?.Id;
            // At most two lines sit ahead of their bubbles, so the voice can start fetching early.
            _staged.Clear();
            // The stamps on stage this frame; prepared lines already on stage are skipped below.
            foreach (var l in f.Lines)
                _staged.Add(l.Stamp);
            var prepared = 0;
            // Up to VoiceWindow upcoming lines are prepared, skipping the voice speaker's own
            // lines, "..." placeholders, previews and lines already on stage; each stamp is
            // prepared once.
            foreach (var l in f.Prepared)
            {
                if (prepared >= VoiceWindow)
                    break;
                if (l.Speaker == voice || l.Text == "..." || l.Preview || _staged.Contains(l.Stamp))
                    continue;
                prepared++;
                if (_voicePrepared.Add(l.Stamp))
                    Voice?.Prepare(l.Speech);
            }
            // Each staged line is spoken once: HashSet.Add returns false for a stamp already
            // voiced.
            foreach (var l in f.Lines)
            {
                if (l.Speaker == voice || l.Text == "..." || l.Preview || !_voiced.Add(l.Stamp))
                    continue;
                Voice?.Speak(l.Speech);
            }

            // Heads that carry a line. The others in earshot get a compact name badge.
            _activeSpeakers.Clear();
            foreach (var line in f.Lines)
                _activeSpeakers.Add(line.Speaker);
            if (_loop.Thinking)
                _activeSpeakers.Add(_loop.ThinkingTarget);

            // Room for every line, every actor badge, and a thinking bubble.
            var specs = new List<BubbleSpec>(f.Lines.Count + Actors.Count + 2);
            // Compact badges go to actors who have no line this frame, can be talked to, are aware
            // of the player within 12 units and project onto the screen.
            foreach (var a in Actors)
            {
                var e = world.Get(a.Id);
                if (e is null || _activeSpeakers.Contains(e.Id) || !_session.CanTalkTo(e))
                    continue;
                var p = world.Player;
                if (p is null || !World.Perception.Aware(world, e, p, 12))
                    continue;
                if (!Camera.Project(a.Posed ? a.Head + new Vec3(0, CompactHeadLift, 0) : world.WorldPosition(e) + new Vec3(0, a.HalfH + CompactHeadLift, 0),
                    rig, w, h, out _, out _))
                    continue;
                // The stamp int.MaxValue - 1 marks synthetic bubbles with no feed line behind
                // them; DrawStage never drops feed lines through it.
                specs.Add(Spec(new StageLine(int.MaxValue - 1, e.Id, "", -1, null, -1, 0, null, false, "", 0, 1), rig, w, h, headLift: CompactHeadLift) with
                {
                    Compact = true,
                    Targeted = e.Id == targetId,
                });
            }
            // Newest stamp per speaker, so only a speaker's latest line is drawn as targeted.
            _latest.Clear();
            foreach (var l in f.Lines)
                if (!_latest.TryGetValue(l.Speaker, out var s) || l.Stamp > s)
                    _latest[l.Speaker] = l.Stamp;
            // A line whose reveal is not started shows thinking dots, sized for "..."; a started
            // line shows the revealed fraction. The voice speaker's bubbles are opaque, and only
            // other speakers get a mouth level from audio.
            foreach (var l in f.Lines)
            {
                var vis = f.Reveal(l.Stamp);
                var last = !_loop.Thinking && _latest[l.Speaker] == l.Stamp;
                specs.Add((vis <= 0
                    ? Spec(l with { Text = ThinkingDots() }, rig, w, h, "...") with
                    {
                        Targeted = last && l.Speaker == targetId,
                        Opaque = l.Speaker == voice,
                    }
                    : Spec(l, rig, w, h) with
                    {
                        Visible = vis,
                        Targeted = last && l.Speaker == targetId,
                        Opaque = l.Speaker == voice,
                    }) with
                {
                    // Where the voice exposes its playback the mouth follows it.
                    Audio = l.Speaker == voice ? null : AudioLevel(l.Stamp),
                });
            }
            // Lines that left the stage since last frame have their audio abandoned.
            PruneReveals();
            // While the loop is thinking, the thinking target gets a dots bubble even if it has no
            // line yet.
            if (_loop.Thinking)
                specs.Add(Spec(new StageLine(int.MaxValue - 1, _loop.ThinkingTarget, ThinkingDots(), -1, null, -1, 0, null, false, "", 0, 1), rig, w, h, "...") with { Targeted = _loop.ThinkingTarget == targetId });
            // Bubbles keep a 4-pixel top margin and stay clear of the say bar, the pad and the
            // actors' head and body zones.
            DrawStage(r, w, h, specs, 4, ChromeKeepOut(w, h),
                f, Bubbles.Layout(w, h, false), _liveBubbles, _bubbleDt, ActorZones(rig, w, h), true);
        }

        /// Rectangles of the action chip's rows, in screen pixels, from the last frame.
        public IReadOnlyList<Rect> ActionRows => _contextHits.Select(h => h.bounds).ToList();

        /// Areas bubbles must keep clear of: the say bar and the direction pad.
        public IReadOnlyList<Rect> ChromeKeepOut(int w, int h)
        {
            // Each shown control is inflated by 8 pixels on every side as a buffer.
            var keepOut = new List<Rect>(2);
            if (SayBarShown) keepOut.Add(SayBar(w, h).Inflate(8, 8));
            if (NavPadShown) keepOut.Add(NavPad(w, h).Inflate(8, 8));
            return keepOut;
        }

        /// <summary>
        /// A line counts as sounding while a clip is expected and its progress is absent or below
        /// 1.
        /// </summary>
        bool AudioActive(int stamp)
        {
            var playback = Voice?.Playback(stamp) ?? default;
            return playback.Expected && playback.Progress is not >= 1;
        }

        /// How open a speaker's mouth is, 0 (shut) to 1, while a clip is expected for the line.
        /// Null leaves the jaw to its own cycle.
        double? AudioLevel(int stamp)
        {
            // Progress may be absent; only a value of 1 or more counts as finished.
            var p = Voice?.Playback(stamp) ?? default;
            if (!p.Expected)
                return null;
            if (p.Progress is >= 1)
                return 0; // the clip has ended
            // While loading, the level pulses between .55 and 1 at one and a half cycles a second.
            if (p.Playing)
                return 1;
            return .55 + .45 * (.5 + .5 * System.Math.Sin(_blink * System.Math.PI * 3)); // loading
        }
        /// <summary>
        /// Abandons the audio of every stamp staged last frame but not this one, then remembers
        /// this frame's set for the next call.
        /// </summary>
        void PruneReveals()
        {
            foreach (var stamp in _wasStaged)
                if (!_staged.Contains(stamp))
                    Voice?.Abandon(stamp);
            _wasStaged.Clear();
            _wasStaged.UnionWith(_staged);
        }

        /// <summary>
        /// Rebuilds a replay's speech from its records as they are revealed and draws their
        /// bubbles, plus the banner and progress bar for saved replays; films get only the bubbles.
        /// </summary>
        void DrawReplayOverlay(Raster r, int w, int h, Camera.Rig rig, ReplayView replay)
        {
            if (!replay.Film)
                DrawHud(r, ChromeMargin, h - ChromeMargin);
            // A different player's record: start from scratch.
            if (!ReferenceEquals(_replaySrc, replay.Player))
            {
                // Everything derived from the previous replay is dropped so nothing carries over
                // to a different record.
                _replaySrc = replay.Player;
                _replayFeed.Reset(0);
                _replayCursor = 0;
                _replayTweenTick = -1;
                _replayHandoff = null;
                _handoffQr = null;
                _handoffUrl = "";
                _handoffStart = -1;
                _replayBubbles.Clear();
            }

            // Records are consumed once each, in order, up to how many the player has revealed.
            while (_replayCursor < replay.Player.Revealed)
            {
                var e = replay.Player.Records[_replayCursor].Event;
                if (SpeechFeed.BreaksPanel(e.Verb, true))
                    _replayFeed.BreakPanel();
                // A speech end record names the line to end by number; unparsable values are
                // ignored.
                if (e.Verb == "Speech End" && int.TryParse(e.Value, out var end)) _replayFeed.End(end);
                // A hand-off is shown only when the platform link normalizes; its QR and start
                // tick are set here.
                if (e.Verb == "Handoff" && HandoffLink.TryNormalize(HandoffUrl, out var handoff, out _))
                {
                    _replayHandoff = World.HandoffCue.Parse(e.Value);
                    _handoffQr = QrCode.EncodeText(handoff);
                    _handoffUrl = handoff;
                    _handoffStart = replay.Tick;
                }
                // A spoken record with text becomes a feed line and is voiced with its record
                // index as the stamp.
                if (e is { Verb: "Say", Value.Length: > 0 })
                {
                    // A film is one line in most frames.
                    if (replay.Film && _replayFeed.Lines.Count > 0) _replayFeed.Cut();
                    _replayFeed.Add(e.Actor, e.Value, e.Seq, null, e.Object);
                    Voice?.Speak(new SpeechLine(_replayCursor, e.Actor, e.Value, e.Value, 0, 1));
                }
                _replayCursor++;
            }

            // A tick is 1/60s; advance the feed and bubbles from the tick the host reports.
            _replayBubbles.Strict = replay.Film;
            // The bubble clock comes from replay ticks, so pausing the replay freezes the bubbles.
            var dt = ReplayBubbleDt(replay);
            _replayFeed.Advance(dt, null);
            _replayFeed.TakeCompleted();
            var specs = new List<BubbleSpec>(_replayFeed.Lines.Count);
            foreach (var l in _replayFeed.Lines)
                specs.Add(Spec(l, rig, w, h));
            // Films keep bubbles at least h/12 from the top; saved replays keep them below the
            // banner. Speaking flags on entities are left alone here.
            DrawStage(r, w, h, specs, replay.Film ? Math.Max(8, h / 12) : Raster.LineHeight(2) + 36, [],
                _replayFeed, Bubbles.Layout(w, h, replay.Film), _replayBubbles, dt, ActorZones(rig, w, h),
                driveSpeaking: false);

            // Films come with no transport. The banner and scrubber belong to the saved replay.
            if (replay.Film)
                return;
            // Speed is shown only when it is not 1, with up to two decimals: 1.5 shows as "
            // 1.5x".
            var speed = replay.Speed != 1d
                ? "  " + replay.Speed.ToString("0.##", CultureInfo.InvariantCulture) + "x" : "";
            var banner = replay.Player.Done ? "Replay complete  -  B branch  -  Esc exit"
                : replay.Paused ? "Paused  -  Space play  -  B branch  -  Esc exit"
                : "Replay" + speed + "  -  Space pause  -  B branch  -  Esc exit";
            var bw = Raster.Measure(banner, 2) + 28;
            r.Fill(new Rect((w - bw) / 2, 14, bw, Raster.LineHeight(2) + 16),
                new Rgba(8, 10, 14, 215));
            DrawCentered(r, banner, w / 2, 22, 2, Palette.Good);

            // The progress bar fills by tick over total ticks, clamped to the bar.
            var total = replay.Player.TotalTicks;
            if (total > 0)
            {
                var frac = Math.Clamp((double)replay.Tick / total, 0, 1);
                var barW = Math.Min(520, w - 80);
                var bx = (w - barW) / 2;
                var by = h - 40;
                r.Fill(bx, by, barW, 8, new Rgba(40, 48, 58, 230));
                r.Fill(bx, by, (int)(barW * frac), 8, Palette.Accent);
            }
        }
        /// Replay ticks pass to the bubble tweens as frame deltas; the clock stops while paused.
        double ReplayBubbleDt(ReplayView replay)
        {
            // The first call only records the tick. Later calls return the ticks passed at 60 per
            // second: from tick 90 to 120 is .5 seconds; a backward seek gives 0.
            if (_replayTweenTick < 0)
            {
                _replayTweenTick = replay.Tick;
                return 0;
            }
            var dt = Math.Max(0, replay.Tick - _replayTweenTick) / 60.0;
            _replayTweenTick = replay.Tick;
            return dt;
        }

        /// The hand-off cue: the platform's link as a QR square over a dark ground, its
        /// label above and the address under it in plain text.
        void DrawHandoff(Raster r, int w, int h, int tick)
        {
            // The card shows from its start tick until Hold ticks have passed, and stays up once
            // the replay is done.
            if (_replayHandoff is not { } cue
                || _handoffQr is not { } qr
                || _handoffStart < 0
                || (tick >= _handoffStart + cue.Hold && _replaySrc?.Done != true))
                return;
            r.Fill(0, 0, w, h, new Rgba(5, 7, 10, 255));
            // The module size fits the code plus 8 quiet modules into the width less 24 and the
            // height less 88. For a 25-module code on 400 by 300 that is min(376 / 33, 212 / 33) =
            // 6, a 198-pixel square.
            var scale = Math.Max(1, Math.Min((w - 24) / (qr.Size + 8), (h - 88) / (qr.Size + 8)));
            // Four blank modules on each side, drawn white, around the dark modules.
            const int quiet = 4;
            var side = (qr.Size + quiet * 2) * scale;
            var x = (w - side) / 2;
            var y = (h - side) / 2;
            r.Fill(x, y, side, side, new Rgba(255, 255, 255, 255));
            for (var row = 0; row < qr.Size; row++)
                for (var col = 0; col < qr.Size; col++)
                    if (qr.Dark(col, row))
                        r.Fill(x + (col + quiet) * scale, y + (row + quiet) * scale, scale, scale,
                            new Rgba(0, 0, 0, 255));
            var label = Fit(cue.Label, w - 24, 2);
            DrawCentered(r, label, w / 2, Math.Max(10, y - Raster.LineHeight(2) - ChromeMargin), 2,
                Palette.Ink);
            // The address itself, so a viewer can type it.
            var address = Uri.TryCreate(_handoffUrl, UriKind.Absolute, out var uri)
                ? uri.Authority + uri.PathAndQuery + uri.Fragment
                : _handoffUrl;
            var shown = Unifont.Wrap(address, Math.Max(1, (w - 24) / Raster.CharWidth(2)));
            var by = y + side + ChromeMargin;
            foreach (var line in shown)
            {
                // Address lines that would pass the bottom edge are not drawn.
                if (by + Raster.LineHeight(2) > h - 8) break;
                DrawCentered(r, line, w / 2, by, 2, Palette.Faint);
                by += Raster.LineHeight(2);
            }
        }

        /// <summary>
        /// Draws the HUD between top and bottom, then tracks each name button, enabled only when
        /// the actor exists, can be talked to and is aware of the player within 12 units.
        /// </summary>
        void DrawHud(Raster r, int top, int bottom)
        {
            _hudActorHits.Clear();
            Func<string, UiImage> images = _images is null ? null : _images.Get;
            Hud.Draw(r, _hud, top, bottom, images, CastColor, _hudActorHits, _addressed);
            var player = _world?.Player;
            if (player is null || _session is null)
                return;
            foreach (var actor in _hudActorHits)
            {
                var entity = _world.Get(actor.Id);
                var target = entity is not null && _session.CanTalkTo(entity)
                    && World.Perception.Aware(_world, entity, player, 12);
                Track(actor.Bounds, entity is null ? actor.Id : TextProjection.Name(entity),
                    target, "button", "address." + actor.Id);
            }
        }

        /// Toggles the address from a HUD name button. A name with no one behind it or out of
        /// earshot is skipped.
        bool AddressActorAt()
        {
            // Clicking the addressed name again clears the address back to everyone; clicking
            // another reachable name addresses it, turns the player toward it and notes intent.
            if (_world?.Player is not { } player || _session is null) return false;
            foreach (var actor in _hudActorHits)
            {
                if (!actor.Bounds.Contains(_mx, _my)) continue;
                if (actor.Id == _addressed)
                {
                    _addressed = "";
                    return true;
                }
                // A name that can't be talked to, or is out of earshot, is passed over, so the
                // click falls through to later handlers.
                if (_world.Get(actor.Id) is { } target && _session.CanTalkTo(target)
                    && World.Perception.Aware(_world, target, player, 12))
                {
                    _addressed = target.Id;
                    FaceTarget?.Invoke(target.Id);
                    _loop?.NotePlayerIntent();
                    return true;
                }
            }
            return false;
        }

        /// Where a line's bubble anchors: above the speaker's head, with the tail to the mouth.
        BubbleSpec Spec(StageLine l, Camera.Rig rig, int w, int h, string measure = null, double headLift = .3) =>
            StageSpec(_world, Actors, l, rig, w, h, measure, headLift, _rearSide);
        /// <summary>
        /// Builds a bubble spec for a line: head anchor, mouth point, hit rectangle and rear side.
        /// A missing speaker or one carrying the camera anchors head and mouth at the bottom centre
        /// of the screen.
        /// </summary>
        public static BubbleSpec StageSpec(World.World world, IReadOnlyList<UiActor> actors, StageLine l, Camera.Rig rig,
            int w, int h, string measure = null, double headLift = .3, IDictionary<string, int> rearSide = null)
        {
            var speaker = world.Get(l.Speaker);
            var name = speaker is { Name.Length: > 0 } ? speaker.Name : l.Speaker;
            var to = l.Listener ?? "";
            var listener = to.Length > 0 ? world.Get(to) : null;
            var listenerName = listener is { Name.Length: > 0 } ? listener.Name : to;
            if (speaker is null || MountsCamera(world, speaker))
                return new BubbleSpec(l.BubbleStamp, l.Speaker, name, l.Text, measure, w / 2, h, w / 2, h, default, 1,
                    true, 0, false, false, null, false, to, listenerName, false);

            var actor = actors.FirstOrDefault(a => a.Id == l.Speaker);
            var halfH = actor.HalfH;
            // Without a half height the body is assumed to rise .9 units.
            var upper = halfH > 0 ? halfH : .9;
            var pos = world.WorldPosition(speaker);
            // The pose's mouth while it's posed, the geometric one otherwise.
            var mouth = actor.Posed ? actor.Mouth : pos + new Vec3(0, .7 * upper, 0);
            // The side remembered from earlier is passed in, and any non-zero side is stored, so a
            // speaker behind the camera keeps turning to the same side.
            var previous = rearSide is not null && rearSide.TryGetValue(l.Speaker, out var s) ? s : 0;
            var side = Camera.RearTurn(mouth, rig, previous);
            if (side != 0 && rearSide is not null) rearSide[l.Speaker] = side;
            // The head anchor is clamped ChromeMargin pixels inside the screen.
            Camera.ProjectClamped(actor.Posed ? actor.Head + new Vec3(0, headLift, 0) : pos + new Vec3(0, upper + headLift, 0), rig, w, h, ChromeMargin, out var x, out var y, side);

            // The hit rectangle is empty when the silhouette can't be projected.
            var rect = Silhouette(pos, upper, rig, w, h) is { } lens ? lens.hit : default;
            // The mouth may be out of frame entirely.
            var mouthIn = Camera.Project(mouth, rig, w, h, out var mx, out var my);
            // Raw projections are clamped to a few screens around the view; a mouth outside the
            // view is re-projected clamped 2 pixels inside it.
            mx = Math.Clamp(mx, -4 * w, 5 * w);
            my = Math.Clamp(my, -4 * h, 5 * h);
            if (!mouthIn) Camera.ProjectClamped(mouth, rig, w, h, 2, out mx, out my, side);
            return new BubbleSpec(l.BubbleStamp, l.Speaker, name, l.Text, measure, x, y, mx, my, rect, 1,
                false, side, false, false, null, false, to, listenerName,
                World.Perception.IsVoiceRelay(world, l.Speaker));
        }

        /// <summary>
        /// Whoever holds the camera: the active camera's id when set, else the player's.
        /// </summary>
        static bool MountsCamera(World.World world, Entity e) =>
            e.Id == (world.ActiveCamera is { Length: > 0 } a ? a : world.Player?.Id);

        /// A standing actor's screen rectangles from its bounds: a small hit box at the top of
        /// the head, and the whole body frame. Null when either end is behind the camera.
        static (Rect hit, Rect frame)? Silhouette(Vec3 pos, double half, Camera.Rig rig, int w, int h)
        {
            // Both the head top and the feet must project. Top 100 and feet 250 give a 150-pixel
            // body, a 50-pixel frame, and a 30 by 30 hit box at the top.
            if (!Camera.Project(pos + new Vec3(0, half, 0), rig, w, h, out var hx, out var top))
                return null;
            if (!Camera.Project(pos - new Vec3(0, half, 0), rig, w, h, out _, out var feet))
                return null;
            var body = Math.Max(4, feet - top);
            var frameW = Math.Max(8, body / 3);
            var hitH = Math.Max(4, body / 5);
            var hitW = Math.Max(6, hitH);
            return (new Rect(hx - hitW / 2, top, hitW, hitH), new Rect(hx - frameW / 2, top, frameW, body));
        }

        /// <summary>
        /// Colour for a cast member, or null for an empty or unknown id. The table covers Actors
        /// plus the player and is rebuilt only when the list reference or the player changes.
        /// </summary>
        Rgba? CastColor(string id)
        {
            if (id.Length == 0) return null;
            var player = _world?.Player?.Id ?? "";
            if (!ReferenceEquals(_castRoster, Actors) || _castPlayer != player)
            {
                _castRoster = Actors;
                _castPlayer = player;
                _cast = Palette.CastColors(Actors.Select(a => a.Id).Append(player).ToList());
            }
            return _cast.TryGetValue(id, out var c) ? c : null;
        }

        List<Zone> ActorZones(Camera.Rig rig, int w, int h) => StageZones(_world, Actors, rig, w, h);

        /// The visible characters the player can see, with their on-screen bounds.
        public IReadOnlyList<PlayerCharacter> PlayerCharacters(Camera.Rig rig, int w, int h)
        {
            // Lists the characters the player observes within 12 units during play, skipping
            // hidden and camera-mounted ones, with body frames clipped to the screen. Posed actors
            // use the chest as centre and the head distance, at least .2, as half height.
            if (Screen != GameScreen.Playing || _world?.Player is not { } player || _session is null)
                return [];
            var seen = World.Perception.Observe(_world, player, 12).Select(p => p.Entity.Id)
                .ToHashSet(StringComparer.Ordinal);
            var screen = new Rect(0, 0, w, h);
            var characters = new List<PlayerCharacter>();
            foreach (var a in Actors)
            {
                if (_world.Get(a.Id) is not { } e || e.Hidden || MountsCamera(_world, e) || !seen.Contains(e.Id)) continue;
                var pos = a.Posed ? a.Chest : _world.WorldPosition(e);
                var half = a.Posed
                    ? Math.Max(.2, Vec3.Distance(a.Head, a.Chest))
                    : a.HalfH > 0 ? a.HalfH : .9;
                if (Silhouette(pos, half, rig, w, h) is not { } lens) continue;
                var bounds = lens.frame.Intersect(screen);
                if (bounds.W > 0 && bounds.H > 0)
                    characters.Add(new PlayerCharacter(e.Id, TextProjection.Name(e),
                        new PlayerBounds(bounds.X, bounds.Y, bounds.W, bounds.H), _session.CanTalkTo(e), e.Id == _addressed));
            }
            return characters;
        }

        /// Screen zones bubbles avoid: each actor's head box, hard, and its body, lightly.
        public static List<Zone> StageZones(World.World world, IReadOnlyList<UiActor> actors, Camera.Rig rig, int w, int h)
        {
            // Two zones per visible actor: the head box grown by 3 pixels with a huge weight that
            // bubbles must avoid, and the body with a small weight they prefer to avoid.
            var zones = new List<Zone>(actors.Count * 2);
            foreach (var a in actors)
            {
                if (world.Get(a.Id) is not { } e || e.Hidden || MountsCamera(world, e)) continue;
                var pos = a.Posed ? a.Chest : world.WorldPosition(e);
                var half = a.Posed
                    ? Math.Max(.2, Vec3.Distance(a.Head, a.Chest))
                    : a.HalfH > 0 ? a.HalfH : .9;
                if (Silhouette(pos, half, rig, w, h) is not { } lens) continue;
                zones.Add(new Zone(lens.hit.Inflate(3, 3), 1e9));
                zones.Add(new Zone(lens.frame, .008));
            }
            return zones;
        }

        /// Lays out and draws a stage's speech bubbles, and marks who is speaking.
        void DrawStage(Raster r, int w, int h, List<BubbleSpec> specs, int topMargin,
            IReadOnlyList<Rect> reserved, SpeechFeed feed, BubbleLayout layout, BubbleTweens tweens,
            double dt, IReadOnlyList<Zone> zones = null, bool driveSpeaking = true)
        {
            // Fade time comes from the game's dialogue timing, or the default without a game.
            tweens.FadeSeconds = _game?.Dialogue.Fade ?? World.DialogueTiming.Default.Fade;
            // A new feed panel cuts the tweens, so bubbles of the old panel leave.
            tweens.Cut(feed.Panel);
            var (rises, vanishes) = tweens.Targets();
            // Plans bubble positions; when a real line must give way, the feed drops lines through
            // that stamp, keeping the player's own when it has one.
            var (lines, through) = Bubbles.Plan(specs, w, h, topMargin, reserved, layout, zones, rises, vanishes);
            if (through >= 0 && through < int.MaxValue - 1)
                feed.DropThrough(through, feed.Player.Length > 0 ? feed.Player : null);
            tweens.Viewport(w, h);
            var plans = tweens.Step(lines, dt);
            // Every entity's Speaking flag is reset, then set for speakers whose bubble is
            // present, more than half faded in and still revealing its text.
            if (driveSpeaking && _world is not null)
            {
                foreach (var entity in _world.Entities)
                    entity.Speaking = false;
                foreach (var plan in plans)
                    if (!plan.Leaving && plan.Fade > .5 && plan.Plan.Spec.Visible is > 0 and < 1
                        && _world.Get(plan.Plan.Spec.Id) is { } entity)
                        entity.Speaking = true;
            }
            // Each bubble's tail avoids every other bubble and the reserved chrome, each grown by
            // Bubbles.Grown.
            for (var i = 0; i < plans.Count; i++)
            {
                var p = plans[i];
                // The other bubbles, so the tail avoids drawing over them.
                _avoid.Clear();
                for (var j = 0; j < plans.Count; j++)
                    if (j != i) _avoid.Add(Bubbles.Grown(plans[j].Rect));
                foreach (var b in reserved) _avoid.Add(Bubbles.Grown(b));
                Bubbles.Draw(r, p.Plan.Spec, p.Rect, p.Fade, _game?.Ui.BubbleText, p.Plan.WrapCols, _avoid,
                    CastColor(p.Plan.Spec.Id), p.Plan.Spec.ToId.Length > 0 ? CastColor(p.Plan.Spec.ToId) : null, p.Tail,
                    _game?.Ui.BubbleBackground, _game?.Ui.BubbleBorder);
            }
        }

        /// <summary>
        /// Fills one row per dy; with radius 4, dy 2 gives round(sqrt(12)) = 3, so a row 7 pixels
        /// wide.
        /// </summary>
        static void DrawDisc(Raster r, int x, int y, int radius, Rgba color)
        {
            for (var dy = -radius; dy <= radius; dy++)
            {
                var half = (int)Math.Round(Math.Sqrt(radius * radius - dy * dy));
                r.Fill(x - half, y + dy, half * 2 + 1, 1, color);
            }
        }

        /// <summary>
        /// Draws the picker on black: title, the visible window of rows with the highlighted one
        /// marked, any status in the warning colour, and the Refresh button.
        /// </summary>
        void DrawCartridgeLayer(Raster r, int w, int h)
        {
            r.Fill(0, 0, w, h, new Rgba(0, 0, 0, 255));
            DrawCentered(r, "Select cartridge", w / 2, Math.Max(54, h / 6), 5, Palette.Ink);
            if (_cartridges.Count == 0)
                DrawCentered(r, "No cartridges found", w / 2, h / 2 - 20, 3, Palette.Muted);
            else
            {
                var first = FirstCartridgeRow();
                var shown = Math.Min(MaxCartridgeRows, _cartridges.Count - first);
                for (var i = 0; i < shown; i++)
                    DrawCartridgeRow(r, CartridgeRow(w, h, i, shown), _cartridges[first + i],
                        first + i, first + i == _cartridgeIndex);
            }
            if (CartridgeStatus.Length > 0)
                DrawCentered(r, Fit(CartridgeStatus, w - 48, 2),
                    w / 2, h - 104, 2, Palette.Bad);
            DrawButton(r, CartridgeRefreshButton(w, h), "Refresh", true);
        }

        /// <summary>
        /// Draws one cartridge row with title and meta line; disabled cartridges use the broken
        /// colour and are tracked as disabled.
        /// </summary>
        void DrawCartridgeRow(Raster raster, Rect r, UiCartridge cartridge, int index, bool selected)
        {
            var ink = DrawButtonChrome(raster, r, cartridge.Enabled, selected);
            Track(r, cartridge.Title, cartridge.Enabled, "button",
                "cartridge." + index.ToString(CultureInfo.InvariantCulture));
            var y = r.Y + 8;
            raster.Text(Fit(cartridge.Title, r.W - 28, 3), r.X + 14, y, 3, ink);
            raster.Text(Fit(cartridge.Meta, r.W - 28, 2), r.X + 14, y + Raster.LineHeight(3), 2,
                cartridge.Enabled ? Palette.Dim : Palette.Broken);
        }

        /// <summary>
        /// Returns the text unchanged when it fits. Otherwise "..." is shortened until it fits the
        /// width, then as many leading characters as fit in the remaining cells are kept, counting
        /// each character's cells through Unifont.
        /// </summary>
        static string Fit(string text, int width, int scale)
        {
            if (Raster.Measure(text, scale) <= width) return text;
            var suffix = "...";
            while (suffix.Length > 0 && Raster.Measure(suffix, scale) > width)
                suffix = suffix[..^1];
            var cells = Math.Max(0, (width - Raster.Measure(suffix, scale)) / Raster.CharWidth(scale));
            var used = 0;
            var end = 0;
            while (end < text.Length && used + Unifont.Cells(text[end]) <= cells)
                used += Unifont.Cells(text[end++]);
            return text[..end] + suffix;
        }

        /// <summary>
        /// Draws the wordmark image fitted into the box with its aspect kept, or the game title as
        /// text. A 400 by 100 mark in a 600 by 120 box becomes 480 by 120.
        /// </summary>
        void DrawTitle(Raster r, Rect box, int scale, double fade = 1)
        {
            if (Wordmark() is { } mark)
            {
                var width = Math.Min(box.W, box.H * mark.W / Math.Max(1, mark.H));
                var height = width * mark.H / Math.Max(1, mark.W);
                r.Blit(mark, new Rect(box.CenterX - width / 2, box.Y + (box.H - height) / 2, width, height), fade);
                return;
            }
            DrawCentered(r, _game.Title, box.CenterX, box.Y, scale,
                Palette.Fade(Palette.Ink, fade));
        }
        /// <summary>
        /// The wordmark image when the game names one and the cache can provide it; null otherwise.
        /// </summary>
        UiImage Wordmark() => _game?.Ui is { Wordmark.Length: > 0 } ui ? _images?.Get(ui.Wordmark) : null;

        /// <summary>
        /// Dims the screen and fades the title and description in over SplashSeconds, with a
        /// Continue button that Update treats like any key.
        /// </summary>
        void DrawSplashLayer(Raster r, int w, int h)
        {
            r.Fill(0, 0, w, h, Palette.SplashDim);
            var fade = Math.Clamp(_splashAge / SplashSeconds, 0, 1);
            var title = SplashTitle(w, h);
            DrawTitle(r, title, 5, fade);
            if (_game.Cartridge.Description.Length > 0)
                DrawCenteredWrapped(r, _game.Cartridge.Description, w / 2, title.Bottom + 16,
                    w - 48, 2, Palette.Fade(Palette.Muted, fade));
            DrawButton(r, SplashButton(w, h), "Continue", true, true, id: "splash.continue", shortcut: "Enter");
        }

        /// <summary>
        /// The title box: 68 percent of the width but at least 32 pixels from each side, 34 percent
        /// of the height, starting 26 percent down.
        /// </summary>
        static Rect SplashTitle(int vw, int vh)
        {
            var width = Math.Min(vw - 64, vw * 68 / 100);
            var height = vh * 34 / 100;
            return new Rect((vw - width) / 2, vh * 26 / 100, width, height);
        }

        /// <summary>
        /// Public so hosts can hit-test the same button the splash draws.
        /// </summary>
        public static Rect SplashButton(int vw, int vh) => new((vw - 220) / 2,
            vh - Math.Max(56, vh / 5), 220, 40);

        /// <summary>
        /// Draws the menu, then any modal over it. The menu stays visible but only highlights and
        /// tracks its buttons while it is the active screen.
        /// </summary>
        void DrawMenuLayer(Raster r, int w, int h)
        {
            r.Fill(0, 0, w, h,
                Started
                    ? Palette.PauseDim
                    : _game.Menu.Length > 0
                        ? Palette.MenuDim
                        : Palette.Black);
            var items = MenuItems();
            var metrics = MenuLayout(w, h, items.Count, Wordmark() is not null);
            DrawTitle(r, new Rect(16, metrics.TitleY, w - 32, metrics.TitleH),
                metrics.TitleScale);
            // Clamped before drawing because the item list may have shrunk since the last Update.
            _menuIndex = Math.Clamp(_menuIndex, 0, items.Count - 1);
            for (var i = 0; i < items.Count; i++)
                DrawMenuButton(r, w, h, i, items.Count, items[i],
                    Screen == GameScreen.Menu && i == _menuIndex);
            if (Screen == GameScreen.Menu)
            {
                if (_status.Length > 0) DrawCentered(r, _status, w / 2, h - 84, 2, Palette.Good);
                return;
            }
            r.Fill(0, 0, w, h, Palette.ModalDim);
            if (Screen == GameScreen.Tokens) DrawTokensModal(r, w, h);
            else if (Screen == GameScreen.Load) DrawLoadModal(r, w, h);
            else if (Screen == GameScreen.Help) DrawHelpModal(r, w, h);
            else if (Screen == GameScreen.Settings) DrawSettingsModal(r, w, h);
            else if (Screen == GameScreen.Playthrough) DrawPlaythroughModal(r, w, h);
            else DrawAboutModal(r, w, h);
        }

        /// <summary>
        /// Draws the playthrough modal in its three states, switching to smaller text and spacing
        /// when the modal is shorter than 294 pixels.
        /// </summary>
        void DrawPlaythroughModal(Raster raster, int w, int h)
        {
            var modal = ModalBounds(w, h);
            DrawPanel(raster, modal);
            var compact = PlaythroughCompact(modal);
            var scale = compact ? 1 : 2;
            DrawCentered(raster, "Playthrough", modal.CenterX, modal.Y + (compact ? 16 : 26),
                compact ? 3 : 4, Palette.Ink);
            if (_playthroughMessage.Length > 0)
            {
                var message = _playthroughPending ? "Sharing" + ThinkingDots() : _playthroughMessage;
                DrawWrapped(raster, message, modal.X + 24, modal.Y + (compact ? 55 : 86),
                    modal.W - 48, scale, _playthroughPending ? Palette.Muted : _playthroughOk ? Palette.Good : Palette.Ink);
                // While pending only the animated message is drawn, with no buttons.
                if (_playthroughPending) return;
                var outcomes = _playthroughValue.Length > 0 ? 2 : 1;
                if (_playthroughValue.Length > 0)
                    DrawButton(raster, PlaythroughButton(modal, 0, outcomes), _playthroughCopyLabel,
                        true, scale: scale, id: "playthrough.copy");
                DrawButton(raster, PlaythroughButton(modal, outcomes - 1, outcomes), "Close", true,
                    scale: scale);
                return;
            }
            if (!compact)
                DrawWrapped(raster, "Name this run, then choose where it goes.", modal.X + 28, modal.Y + 76,
                    modal.W - 56, 2, Palette.Muted);
            var field = PlaythroughField(modal);
            var ink = DrawButtonChrome(raster, field, true, selected: true);
            Track(field, "Playthrough name", true, "textbox", "playthrough.name", value: _playthroughName.Text);
            var composition = _composition;
            // Composition text is shown at the caret; the caret mark is drawn after it and blinks
            // twice a second.
            var text = _playthroughName.Text.Insert(_playthroughName.Cursor, composition);
            var empty = text.Length == 0;
            var value = empty ? "Playthrough name (optional)" : text;
            if (!empty && (int)(_blink * SayScale) % 2 == 0)
                value = value.Insert(Math.Clamp(_playthroughName.Cursor + composition.Length, 0, value.Length), "_");
            raster.Text(Fit(value, field.W - 16, scale),
                field.X + 8, field.Y + (field.H - Raster.LineHeight(scale)) / 2, scale, empty ? Palette.Placeholder : ink);
            // Buttons match UpdatePlaythrough: Save, Share when offered, Cancel last.
            var count = Platform.Capabilities.Share ? 3 : 2;
            DrawButton(raster, PlaythroughButton(modal, 0, count), "Save a copy", true,
                selected: _playthroughIndex == 0, scale: scale);
            if (Platform.Capabilities.Share)
                DrawButton(raster, PlaythroughButton(modal, 1, count), Platform.ShareLabel, true,
                    selected: _playthroughIndex == 1, scale: scale, id: "playthrough.share");
            DrawButton(raster, PlaythroughButton(modal, count - 1, count), "Cancel", true,
                selected: _playthroughIndex == count - 1, scale: scale);
        }

        /// <summary>
        /// Draws the Load modal: up to MaxRows slots or a no-saves note, and Close.
        /// </summary>
        void DrawLoadModal(Raster raster, int w, int h)
        {
            var modal = ModalBounds(w, h);
            DrawPanel(raster, modal);
            DrawCentered(raster, "Load game", modal.CenterX, modal.Y + 28, 4, Palette.Ink);
            if (_slots.Count == 0)
                DrawCentered(raster, "No saves yet", modal.CenterX, modal.Y + 110, 2, Palette.Muted);
            else
                for (var i = 0; i < Math.Min(_slots.Count, MaxRows); i++)
                    DrawSlotRow(raster, modal, i, _slots[i]);
            DrawButton(raster, ModalButton(modal, 1), "Close", true);
        }

        /// <summary>
        /// Draws one save slot row: label and outcome on the left, time or error on the right. Only
        /// readable slots highlight on hover.
        /// </summary>
        void DrawSlotRow(Raster raster, Rect modal, int index, EpisodeSlot slot)
        {
            var r = SlotRow(modal, index);
            var hover = slot.Enabled && Hover(r);
            raster.Fill(r, hover ? Palette.ButtonHot : Palette.ButtonBg);
            raster.Fill(r.X, r.Y, r.W, 2, hover ? Palette.Accent : Palette.ButtonEdge);
            var title = slot.Meta.Label.Length > 0 ? slot.Meta.Label : "Save";
            if (slot.Meta.Outcome.Length > 0) title += " — " + slot.Meta.Outcome;
            raster.Text(Fit(title, r.W - 24, 3),
                r.X + ChromeMargin, r.Y + (r.H - Raster.LineHeight(3)) / 2, 3,
                slot.Enabled ? Palette.Ink : Palette.Broken);
            var detail = slot.Enabled ? ShortTime(slot.Meta.RecordedAt) : Fit("Broken: " + slot.Error, r.W / 2, 2);
            raster.Text(detail,
                r.Right - ChromeMargin - Raster.Measure(detail, 2),
                r.Y + (r.H - Raster.LineHeight(2)) / 2, 2, slot.Enabled ? Palette.Dim : Palette.Broken);
            Track(r, title, slot.Enabled, "button", "load." + index.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Parses the stored time as UTC and shows it in local time as month, day, hour and minute;
        /// text that does not parse is shown as it is.
        /// </summary>
        static string ShortTime(string iso) =>
            DateTime.TryParse(iso, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var t)
                ? t.ToLocalTime().ToString("MMM d  HH:mm", CultureInfo.InvariantCulture) : iso;

        /// <summary>
        /// Draws the Tokens modal: sponsored access or the balance, and three buttons matching
        /// Update's Tokens branch. The account button is disabled unless billing can open its
        /// portal.
        /// </summary>
        void DrawTokensModal(Raster raster, int w, int h)
        {
            var billing = Talky.Billing;
            var modal = ModalBounds(w, h);
            DrawPanel(raster, modal);
            var sponsored = billing.Snapshot?.Sponsored ?? false;
            DrawCentered(raster, sponsored ? "Sponsored AI access" : "AI credits", modal.CenterX, modal.Y + 28, 1, Palette.Ink);
            var balance = billing.Snapshot?.AvailableUsd ?? 0m;
            var first = sponsored ? "Pellelor covers this account"
                : "Balance " + balance.ToString("0.00", CultureInfo.InvariantCulture) + " USD";
            DrawCentered(raster, first, modal.CenterX, modal.Y + 82, 1, new Rgba(192, 210, 225, 255));
            DrawButton(raster, ModalButton(modal, 0, 3), "Account & billing", billing.CanOpenPortal, scale: 1, id: "tokens.billing");
            DrawButton(raster, ModalButton(modal, 1, 3), "Close", true, scale: 1);
            DrawButton(raster, ModalButton(modal, 2, 3), "Help", true, scale: 1);
        }

        /// <summary>
        /// Draws the Settings modal with buttons in the order Update expects; the voiceover button
        /// shows the enum name of the current mode.
        /// </summary>
        void DrawSettingsModal(Raster raster, int w, int h)
        {
            var modal = ModalBounds(w, h);
            DrawPanel(raster, modal);
            DrawCentered(raster, "Settings", modal.CenterX, modal.Y + 28, 4, Palette.Ink);
            var fullscreen = Platform.Capabilities.Fullscreen;
            var count = fullscreen ? 3 : 2;
            DrawButton(raster, ModalButton(modal, 0, count), "Voiceover: " + Voiceover, true,
                _settingsIndex == 0, id: "settings.voiceover");
            if (fullscreen)
                DrawButton(raster, ModalButton(modal, 1, count),
                    Platform.Fullscreen() ? "Exit fullscreen" : "Enter fullscreen",
                    true, _settingsIndex == 1, id: "settings.fullscreen");
            DrawButton(raster, ModalButton(modal, count - 1, count), "Close", true,
                _settingsIndex == count - 1);
        }

        /// Cycles to the next voiceover mode the host can run; Off is always available.
        VoiceoverMode NextVoiceover()
        {
            // Tries each of the next three modes in turn, wrapping through the first three enum
            // values, and returns the first available one. Starting from mode 1 with mode 2
            // unavailable, mode 0 is returned if available.
            var mode = Voiceover;
            for (var i = 0; i < 3; i++)
            {
                mode = (VoiceoverMode)(((int)mode + 1) % 3);
                if (ModeAvailable(mode)) return mode;
            }
            return VoiceoverMode.Off;
        }

        /// <summary>
        /// Off is always available; any other mode needs the host's check to return true.
        /// </summary>
        bool ModeAvailable(VoiceoverMode mode) => mode == VoiceoverMode.Off || VoiceoverAvailable?.Invoke(mode) == true;

        /// <summary>
        /// Draws the About text inside a clip rectangle at the current scroll, restores the
        /// previous clip, and adds a scrollbar only when the text overflows.
        /// </summary>
        void DrawAboutModal(Raster raster, int w, int h)
        {
            var modal = ModalBounds(w, h);
            var compact = AboutCompact(modal);
            DrawPanel(raster, modal);
            DrawCentered(raster, "About", modal.CenterX, modal.Y + (compact ? ChromeMargin : 24), compact ? 2 : 4, Palette.Ink);
            var view = AboutViewport(modal);
            var rows = AboutRows(view.W);
            var content = AboutContentHeight(rows);
            _aboutScroll = Math.Clamp(_aboutScroll, 0, Math.Max(0, content - view.H));
            var previous = raster.PushClip(view);
            var y = view.Y - _aboutScroll;
            foreach (var row in rows)
            {
                y += row.Before;
                raster.Text(row.Text, view.X, y, row.Scale, row.Ink, row.Bold);
                y += Raster.LineHeight(row.Scale) + row.After;
            }
            raster.PopClip(previous);
            if (content > view.H)
            {
                var track = AboutScrollTrack(view);
                raster.Fill(track, Palette.ButtonBg);
                raster.Fill(AboutScrollThumb(view, content, _aboutScroll), Palette.Accent);
            }
            DrawButton(raster, AboutCloseButton(modal), "Close", true, scale: compact ? 1 : 2);
        }

        /// <summary>
        /// Turns the cartridge's About sections into rows: each heading bold at scale 2 with 14
        /// pixels above it except the first; the very first line is a headline at scale 3; other
        /// lines are muted at scale 2. Each paragraph's last wrapped row gets 5 pixels after it.
        /// </summary>
        List<AboutRow> AboutRows(int width)
        {
            var rows = new List<AboutRow>();
            var sections = GameAbout.Sections(_game.Cartridge);
            for (var section = 0; section < sections.Count; section++)
            {
                var heading = sections[section];
                rows.Add(new AboutRow(heading.Title, 2, Palette.Good, true,
                    section == 0 ? 0 : 14, 6));
                for (var line = 0; line < heading.Lines.Count; line++)
                {
                    var headline = section == 0 && line == 0;
                    var scale = headline ? 3 : 2;
                    var ink = headline ? Palette.Ink : Palette.Muted;
                    // Wrapping uses at least 8 columns even in a very narrow view.
                    var lines = Unifont.Wrap(heading.Lines[line], Math.Max(8, width / Raster.CharWidth(scale)));
                    for (var i = 0; i < lines.Count; i++)
                        rows.Add(new AboutRow(lines[i], scale, ink, headline,
                            0, i == lines.Count - 1 ? 5 : 0));
                }
            }
            return rows;
        }

        /// <summary>
        /// Total pixel height of the rows, using the same spacing DrawAboutModal adds.
        /// </summary>
        static int AboutContentHeight(IReadOnlyList<AboutRow> rows)
        {
            var height = 0;
            foreach (var row in rows) height += row.Before + Raster.LineHeight(row.Scale) + row.After;
            return height;
        }

        /// <summary>
        /// Below 260 pixels of modal height the About layout uses smaller text and spacing.
        /// </summary>
        static bool AboutCompact(Rect modal) => modal.H < 260;
        /// <summary>
        /// Close sits centred at the bottom, at most 260 wide, 24 tall when compact and 40
        /// otherwise.
        /// </summary>
        static Rect AboutCloseButton(Rect modal)
        {
            var compact = AboutCompact(modal);
            var height = compact ? 24 : 40;
            var width = Math.Min(260, Math.Max(1, modal.W - 40));
            return new Rect(modal.CenterX - width / 2, modal.Bottom - (compact ? 10 : 18) - height,
                width, height);
        }
        /// <summary>
        /// The text area runs from below the title to just above Close; its width leaves room for
        /// the scrollbar at its right.
        /// </summary>
        static Rect AboutViewport(Rect modal)
        {
            var compact = AboutCompact(modal);
            var close = AboutCloseButton(modal);
            var top = modal.Y + (compact ? 38 : 70);
            return new Rect(modal.X + 24, top, Math.Max(1, modal.W - 60),
                Math.Max(1, close.Y - top - (compact ? 6 : ChromeMargin)));
        }

        /// <summary>
        /// A 4-pixel track 7 pixels right of the text area, as tall as it.
        /// </summary>
        static Rect AboutScrollTrack(Rect view) => new(view.Right + 7, view.Y, 4, view.H);
        /// <summary>
        /// Thumb height is proportional to the visible share, at least 18 pixels. A 200-pixel track
        /// over 800 pixels of content gives a 50-pixel thumb; scroll 300 of 600 places it 75 pixels
        /// down.
        /// </summary>
        static Rect AboutScrollThumb(Rect view, int content, int scroll)
        {
            var track = AboutScrollTrack(view);
            var height = Math.Max(18, track.H * view.H / Math.Max(1, content));
            height = Math.Min(track.H, height);
            var maximum = Math.Max(1, content - view.H);
            var y = track.Y + (int)Math.Round((track.H - height) * Math.Clamp(scroll / (double)maximum, 0, 1));
            return new Rect(track.X, y, track.W, height);
        }
        /// <summary>
        /// Inverse of the thumb position: maps a thumb top y to a scroll offset, clamped to the
        /// range. The thumb is measured at scroll 0 only for its height.
        /// </summary>
        static int AboutScrollAt(Rect view, int content, int y)
        {
            var track = AboutScrollTrack(view);
            var thumb = AboutScrollThumb(view, content, 0);
            var span = Math.Max(1, track.H - thumb.H);
            return (int)Math.Round(Math.Clamp((y - track.Y) / (double)span, 0, 1) * Math.Max(0, content - view.H));
        }

        /// <summary>
        /// Draws the Help modal with the key table and a Close button.
        /// </summary>
        void DrawHelpModal(Raster raster, int w, int h)
        {
            var modal = ModalBounds(w, h);
            DrawPanel(raster, modal);
            DrawCentered(raster, "Help", modal.CenterX, modal.Y + 28, 4, Palette.Ink);
            var gap = Raster.CharWidth(2) * 2;
            var y = modal.Y + 92;
            foreach (var (key, meaning) in Controls)
            {
                raster.Text(key, modal.X + 34, y, 2, Palette.Ink);
                raster.Text(meaning, modal.X + 34 + Raster.Measure(key, 2) + gap, y, 2, Palette.Muted);
                y += Raster.LineHeight(2) + 10;
            }
            DrawButton(raster, ModalButton(modal, 1), "Close", true);
        }
        /// <summary>
        /// Menu text for credits: Sponsored, the balance with two decimals, or dots while the
        /// balance is unknown.
        /// </summary>
        string TokenMenuValue()
        {
            var status = Talky?.Billing.Snapshot;
            if (status?.Sponsored == true) return "Sponsored";
            return status?.AvailableUsd is decimal balance
                ? "USD " + balance.ToString("0.00", CultureInfo.InvariantCulture) : "USD ......";
        }

        /// <summary>
        /// Draws one menu button. The Credits item at scale 2 is split around the centre, label in
        /// ink on the left and value in the success colour on the right; at scale 1 it is one
        /// string.
        /// </summary>
        void DrawMenuButton(Raster raster, int w, int h, int index, int count, MenuItem item, bool selected)
        {
            var rect = MenuButton(w, h, index, count, Wordmark() is not null);
            var buttonScale = MenuLayout(w, h, count, Wordmark() is not null).ButtonScale;
            var interactive = Screen == GameScreen.Menu;
            if (item != MenuItem.Tokens || buttonScale == 1)
            {
                DrawButton(raster, rect, item == MenuItem.Tokens ? "Credits " + TokenMenuValue()
                    : MenuLabel(item), true, selected, buttonScale, interactive,
                    "menu." + item.ToString().ToLowerInvariant());
                return;
            }
            var ink = DrawButtonChrome(raster, rect, true, selected, interactive);
            if (interactive) Track(rect, MenuLabel(item), true, "button", "menu." + item.ToString().ToLowerInvariant());
            var gap = buttonScale == 2 ? ChromeMargin : 18;
            var y = rect.Y + (rect.H - Raster.LineHeight(buttonScale)) / 2;
            var center = rect.CenterX;
            var label = "Credits";
            var value = TokenMenuValue();
            raster.Text(label, center - gap / 2 - Raster.Measure(label, buttonScale), y,
                buttonScale, ink);
            raster.Text(value, center + gap / 2, y, buttonScale, Palette.Good);
        }

        /// <summary>
        /// The HUD menu button: three 12-pixel bars, 4 pixels apart.
        /// </summary>
        void DrawMenuButton(Raster raster)
        {
            var rect = HudMenuButton();
            var ink = DrawButtonChrome(raster, rect, true);
            Track(rect, "Menu", true, "button", "menu.open", shortcut: "Escape");
            var x = rect.X + (rect.W - ChromeMargin) / 2;
            var y = rect.Y + (rect.H - 10) / 2;
            for (var i = 0; i < 3; i++) raster.Fill(x, y + i * 4, ChromeMargin, 2, ink);
        }

        /// <summary>
        /// Draws the fullscreen toggle when the platform offers one: four corner strokes, shifted 3
        /// pixels toward the centre while fullscreen is on, so the two states look different.
        /// </summary>
        void DrawFullscreenButton(Raster raster, int w)
        {
            if (!Platform.Capabilities.Fullscreen) return;
            var rect = FullscreenButton(w);
            var enabled = Platform.Fullscreen();
            var ink = DrawButtonChrome(raster, rect, true, enabled);
            Track(rect, enabled ? "Exit fullscreen" : "Enter fullscreen", true, "button",
                "fullscreen.toggle");
            var inset = enabled ? 3 : 0;
            var left = rect.X + 5;
            var top = rect.Y + 5;
            var right = rect.Right - 5;
            var bottom = rect.Bottom - 5;
            for (var corner = 0; corner < 4; corner++)
            {
                var east = corner % 2 == 1;
                var south = corner > 1;
                var x = east ? right - 5 : left;
                var y = south ? bottom - 5 : top;
                raster.Fill(x, south ? bottom - 2 - inset : top + inset, 5, 2, ink);
                raster.Fill(east ? right - 2 - inset : left + inset, y, 2, 5, ink);
            }
        }

        /// <summary>
        /// The skip button appears only while movement is captured and the loop is directing; two
        /// right-pointing triangles 8 pixels apart follow the label.
        /// </summary>
        void DrawCutsceneButton(Raster raster, int w, int h)
        {
            if (_world?.MovementCaptured != true || _loop?.Directing != true) return;
            var r = CutsceneButton(w, h);
            var ink = DrawButtonChrome(raster, r, true);
            Track(r, "Skip", true, "button", "cue.skip");
            raster.Text("SKIP", r.X + 10, r.Y + 7, 1, ink);
            var x = r.Right - 25;
            var top = r.Y + 8.0;
            for (var i = 0; i < 2; i++)
                raster.FillPoly([(x + i * 8.0, top), (x + i * 8.0, top + 10), (x + 6 + i * 8.0, top + 5)], ink);
        }

        /// <summary>
        /// Draws a button and, when hoverable, tracks it; the label is cut to fit with 12 pixels of
        /// padding on each side.
        /// </summary>
        void DrawButton(Raster raster, Rect r, string label, bool enabled, bool selected = false, int scale = 2,
            bool hoverable = true, string id = "", string shortcut = "")
        {
            var ink = DrawButtonChrome(raster, r, enabled, selected, hoverable);
            if (hoverable) Track(r, label, enabled, "button", id, shortcut);
            var text = Fit(label, Math.Max(0, r.W - 24), scale);
            DrawCentered(raster, text, r.CenterX, r.Y + (r.H - Raster.LineHeight(scale)) / 2, scale, ink);
        }

        /// Records a control for automated adapters; a later one with the same id replaces it.
        void Track(Rect r, string label, bool enabled, string role, string id = "", string shortcut = "", string value = "")
        {
            // Without an id, one is built from the screen name and a slug of the label.
            id = id.Length > 0 ? id : Screen.ToString().ToLowerInvariant() + "." + World.Ids.Slug(label, "control");
            var control = new PlayerControl(id, role, label, new PlayerBounds(r.X, r.Y, r.W, r.H), enabled, shortcut, value);
            // A later control with the same id replaces the earlier entry in place, keeping its
            // position in the list.
            var index = _playerControls.FindIndex(c => c.Id == id);
            if (index < 0) _playerControls.Add(control);
            else _playerControls[index] = control;
        }

        /// <summary>
        /// Fills a button, with the accent edge when selected or hovered and enabled, and returns
        /// the ink colour its label should use.
        /// </summary>
        Rgba DrawButtonChrome(Raster raster, Rect r, bool enabled, bool selected = false, bool hoverable = true)
        {
            var hot = selected || (hoverable && enabled && Hover(r));
            var fill = !enabled ? Palette.ButtonOff : hot ? Palette.ButtonHot : Palette.ButtonBg;
            var ink = enabled ? Palette.Ink : Palette.ButtonInk;
            raster.Fill(r, fill);
            raster.Fill(r.X, r.Y, r.W, 2, hot ? Palette.Accent : Palette.ButtonEdge);
            return ink;
        }

        static void DrawPanel(Raster raster, Rect r)
        {
            raster.Fill(r, Palette.PanelBg);
            raster.Fill(r.X, r.Y, r.W, 2, Palette.Accent);
        }

        static void DrawCentered(Raster raster, string text, int cx, int y, int scale, Rgba color) =>
            raster.Text(text, cx - Raster.Measure(text, scale) / 2, y, scale, color);

        /// <summary>
        /// Wraps to at least 8 columns and draws each line left-aligned.
        /// </summary>
        static void DrawWrapped(Raster raster, string text, int x, int y, int width, int scale, Rgba color)
        {
            var columns = Math.Max(8, width / Raster.CharWidth(scale));
            foreach (var line in Unifont.Wrap(text, columns))
            {
                raster.Text(line, x, y, scale, color);
                y += Raster.LineHeight(scale);
            }
        }

        /// <summary>
        /// IME text belongs to the say bar only when no control field has focus.
        /// </summary>
        string SpeechComposition() => _focusControl.Length != 0 ? "" : _composition;

        /// <summary>
        /// The HUD ends 8 pixels above the say bar when it is shown, else 16 pixels above the
        /// bottom.
        /// </summary>
        int HudTop(int w, int h) => !SayBarShown ? h - 16 : SayBar(w, h).Y - 8;

        /// <summary>
        /// One to three dots, cycling three times a second.
        /// </summary>
        string ThinkingDots() => new string('.', (int)(_blink * 3) % 3 + 1);

        /// <summary>
        /// Shows slash-command hints over the say bar only when the game enables both slash
        /// commands and hints and the line starts as a slash command.
        /// </summary>
        void DrawHints(Raster raster, int w, int inputY)
        {
            if (!_game.Ui.SlashCommands || !_game.Ui.Hints) return;
            if (!SlashCommands.IsSlash(Input)) return;
            var player = _world.Player;
            var hints = SlashCommands.Hints(Input, _world, player.Id, Affordances.For(_world, player));
            if (hints.Count == 0) return;
            var text = string.Join("   ", hints);
            var y = inputY - Raster.LineHeight(2) - 14;
            raster.Fill(0, y - 6, w, Raster.LineHeight(2) + 12, new Rgba(8, 10, 14, 210));
            raster.Text(text, 18, y, 2, Palette.Hint);
        }

        /// <summary>
        /// Reloads the actions offered near the player. A new set of targets resets the selection
        /// and hit rows; with the pointer moving over a row, that row becomes selected; otherwise
        /// the selection is kept if still offered, else the first action is chosen.
        /// </summary>
        void RefreshContextActions(bool pointerMoved = false)
        {
            if (_world?.Player is not { } player)
            {
                ClearContextActions();
                return;
            }
            var actions = Affordances.Contextual(_world, player).Item2;
            var targets = ActionTargets(actions);
            if (targets != _actionTargets)
            {
                _actionKey = "";
                _contextHits.Clear();
            }
            _actionTargets = targets;
            _contextActions = actions;
            if (actions.Count == 0)
            {
                _actionKey = "";
                return;
            }
            if (!_touch && pointerMoved && ActionAt() is { Length: > 0 } hovered)
            {
                _actionKey = hovered;
                return;
            }
            if (actions.Any(a => ActionKey(a) == _actionKey)) return;
            _actionKey = ActionKey(actions[0]);
        }

        /// <summary>
        /// Empties the action list, its selection and its hit rows together so none refers to a
        /// stale action.
        /// </summary>
        void ClearContextActions()
        {
            _actionTargets = "";
            _actionKey = "";
            _contextActions = [];
            _contextHits.Clear();
        }

        /// <summary>
        /// Takes this frame's movement from the keys and the pad: a pad key pressed with the
        /// pointer stays held until the button is released. Forward and back step while held,
        /// the turn keys turn once per press, as the arrow keys do.
        /// </summary>
        void Navigate(UiInput input, int w, int h)
        {
            // Keyboard values first; the pad can override them below.
            Turn = input.Turn;
            Step = input.Step;
            // A click picks the pad key under the pointer; releasing the button clears it.
            if (input.Click) _navPress = NavKeyAt(w, h);
            else if (!input.MouseDown) _navPress = -1;
            // A held forward or back key steps every frame; a turn key turns only on the frame it
            // was clicked.
            if (_navPress == 0) Step = 1;
            else if (_navPress == 1) Step = -1;
            else if (_navPress >= 2 && input.Click) Turn = _navPress == 2 ? 1 : -1;
            // Whatever moves lights its key, from the pad or the keyboard.
            if (Step != 0) _navLit[Step > 0 ? 0 : 1] = .15;
            // The glow lasts .15 seconds.
            if (Turn != 0) _navLit[Turn > 0 ? 2 : 3] = .15;
        }

        /// <summary>
        /// The pad key under the pointer, or -1 when the pad is hidden or the pointer misses every
        /// key.
        /// </summary>
        int NavKeyAt(int w, int h)
        {
            if (!NavPadShown) return -1;
            var pad = NavPad(w, h);
            for (var dir = 0; dir < NavPaths.Length; dir++)
                if (NavKey(pad, dir).Contains(_mx, _my)) return dir;
            return -1;
        }

        /// <summary>
        /// Clicks on the pad count as handled even between keys. Clicks on the say bar are handled
        /// too, but only the send part sends.
        /// </summary>
        bool PlayControlsClick(int w, int h)
        {
            if (NavPadShown && NavPad(w, h).Contains(_mx, _my)) return true;
            if (!SayBarShown || !SayBar(w, h).Contains(_mx, _my)) return false;
            var (_, send) = SayParts(SayBar(w, h));
            if (send.Contains(_mx, _my)) Send();
            return true;
        }

        /// <summary>
        /// Sends the zones only when their serialized form changed: first a clear, then each zone.
        /// Going from some zones to none also closes host text editing.
        /// </summary>
        void PublishKeyboardZones(IReadOnlyList<Rect> zones)
        {
            var value = string.Join("|", zones.Select(r => $"{r.X},{r.Y},{r.W},{r.H}"));
            if (value == _kbZones) return;
            var wasOpen = _kbZones.Length > 0;
            _kbZones = value;
            SetKeyboardZone?.Invoke(0, 0, 0, 0);
            foreach (var r in zones) SetKeyboardZone?.Invoke(r.X, r.Y, r.W, r.H);
            if (wasOpen && zones.Count == 0) EditText?.Invoke(false);
        }
        /// <summary>
        /// Moves the selection to the next action, wrapping; fewer than two actions leave nothing
        /// to cycle.
        /// </summary>
        void CycleContextAction()
        {
            if (_contextActions.Count < 2) return;
            _actionKey = ActionKey(_contextActions[(ContextActionIndex() + 1) % _contextActions.Count]);
        }

        /// <summary>
        /// Runs the selected action through the command layer, applies its result, then reloads the
        /// offered actions, since running one can change them.
        /// </summary>
        bool ActivateContextAction()
        {
            if (_game is null || _world is null || _loop is null || _session is null || _contextActions.Count == 0)
                return false;
            Apply(Commands.RunAffordance(_contextActions[ContextActionIndex()], _game, _world, _loop, _session));
            RefreshContextActions();
            return true;
        }

        /// <summary>
        /// Selects the action row under the pointer and runs it; false when no current row is hit.
        /// </summary>
        bool ActivateContextActionAt()
        {
            if (ActionAt() is not { Length: > 0 } key) return false;
            _actionKey = key;
            return ActivateContextAction();
        }

        /// Picks what's under the cursor in the live first-person view and offers its actions.
        bool ActivateWorldAt(int w, int h)
        {
            // Picks only entities that some offered action refers to, within 12 units, through the
            // camera the world would use at this aspect ratio. A hit replaces the action list with
            // that target's actions and selects the first.
            var player = _world?.Player;
            if (_game is null || _world is null || _loop is null || _session is null || player is null ||
                !Camera.FirstPerson(_world))
                return false;
            var offered = Affordances.For(_world, player);
            if (offered.Count == 0) return false;
            var ids = offered.Select(a => a.Context.Id).ToHashSet(StringComparer.Ordinal);
            var cam = Camera.Resolve(_world, player, _world.Turn, (double)w / Math.Max(1, h), null);
            var hit = WorldPicking.PickTree(_world, cam, w, h, _mx, _my, e => ids.Contains(e.Id), 12);
            if (hit is null) return false;
            _contextActions = Affordances.ForTarget(_world, player, hit);
            _actionTargets = ActionTargets(_contextActions);
            _actionKey = _contextActions.Count == 0 ? "" : ActionKey(_contextActions[0]);
            _contextHits.Clear();
            // A lone action runs at once; several stay listed for the player to choose.
            return _contextActions.Count != 1 || ActivateContextAction();
        }

        /// <summary>
        /// The key of the row under the pointer, only if that action is still offered; empty
        /// otherwise.
        /// </summary>
        string ActionAt()
        {
            foreach (var (key, bounds) in _contextHits)
                if (bounds.Contains(_mx, _my) && _contextActions.Any(a => ActionKey(a) == key))
                    return key;
            return "";
        }
        /// <summary>
        /// Index of the selected action, or 0 when the key is not in the list.
        /// </summary>
        int ContextActionIndex()
        {
            for (var i = 0; i < _contextActions.Count; i++)
                if (ActionKey(_contextActions[i]) == _actionKey) return i;
            return 0;
        }

        /// <summary>
        /// Verb and the ids of target, object and spec joined with the unit separator; a missing
        /// object or spec leaves its field empty.
        /// </summary>
        static string ActionKey(Affordance a) => $"{a.Verb}\u001f{a.Target.Id}\u001f{a.Object?.Id}\u001f{a.Spec?.Id}";
        /// <summary>
        /// Distinct context ids in order, joined with the record separator.
        /// </summary>
        static string ActionTargets(IReadOnlyList<Affordance> actions) => string.Join("\u001e", actions.Select(a => a.Context.Id).Distinct(StringComparer.Ordinal));
        /// <summary>
        /// The game's controls whose condition holds now, evaluated with the player, the control's
        /// target and object in scope.
        /// </summary>
        IReadOnlyList<UiControl> VisibleControls()
        {
            if (_game is null || _world is null || _game.Controls.Count == 0) return [];
            var shown = new List<UiControl>();
            foreach (var control in _game.Controls)
                if (World.Scripting.Cond(_world, control.Cond, ControlScope(control), new World.Site(control.Id, "control", "cond", -1, -1))) shown.Add(control);
            return shown;
        }

        /// <summary>
        /// The focused control when it is still visible and is not a button.
        /// </summary>
        UiControl ActiveTextControl(IReadOnlyList<UiControl> controls) => _focusControl.Length == 0 ? null
            : controls.FirstOrDefault(c => c.Id == _focusControl && c.Kind != UiControlKind.Button);

        /// <summary>
        /// Buttons run their action; text fields take focus, and a hit on their submit part also
        /// commits.
        /// </summary>
        bool ActivateControlAt(int w, int h)
        {
            var controls = VisibleControls();
            foreach (var slot in ControlLayout(w, h, controls))
                if (slot.Bounds.Contains(_mx, _my))
                {
                    if (slot.Control.Kind == UiControlKind.Button) ActivateControl(slot.Control);
                    else ActivateTextControl(slot.Control, slot.Bounds);
                    return true;
                }
            return false;
        }

        /// <summary>
        /// Focus is set before the commit check, so a draft exists even when the field is first
        /// clicked on its button.
        /// </summary>
        void ActivateTextControl(UiControl c, Rect r)
        {
            FocusTextControl(c);
            var (_, button) = TextControlParts(c, r);
            if (button.Contains(_mx, _my)) CommitTextControl(c);
        }

        /// <summary>
        /// The draft is seeded from the bound value only on first focus, so an earlier unsaved
        /// draft survives; the caret goes to its end and the text counts as selected.
        /// </summary>
        void FocusTextControl(UiControl c)
        {
            _focusControl = c.Id;
            _selectControl = c.Id;
            if (!_controlText.ContainsKey(c.Id)) _controlText[c.Id] = BoundValue(c);
            _controlCursor = _controlText[c.Id].Length;
        }

        /// <summary>
        /// While selected, typing or deleting replaces the whole draft and caret keys jump to an
        /// end. Enter adds a newline in a multiline field and commits a single-line one; Commit
        /// commits either.
        /// </summary>
        void EditTextControl(UiControl c, UiInput input)
        {
            var text = _controlText.TryGetValue(c.Id, out var draft) ? draft : BoundValue(c);
            var buffer = new TextBuffer(text, _controlCursor);
            if (_selectControl == c.Id && (input.Typed.Length > 0 || input.Backspace || input.WordBackspace || input.Delete || input.WordDelete
                || (c.Multiline && input.Submit))) buffer = TextBuffer.End("");
            else if (_selectControl == c.Id && (input.Left || input.WordLeft || input.Home)) buffer = buffer.MoveHome();
            else if (_selectControl == c.Id && (input.Right || input.WordRight || input.End)) buffer = buffer.MoveEnd();
            buffer = Edit(buffer, input, c.Multiline);
            if (Edited(input) || (c.Multiline && input.Submit)) _selectControl = "";
            _controlText[c.Id] = buffer.Text;
            _controlCursor = buffer.Cursor;
            // Commit commits any field; Enter commits a single-line one.
            if (input.Commit || (!c.Multiline && input.Submit)) CommitTextControl(c);
        }

        /// Keeps typed and pasted newlines inside a multiline field; Enter adds its own
        /// after the filtered paste. Other fields remain single-line.
        static TextBuffer Edit(TextBuffer text, UiInput input, bool multiline = false, int max = 16384)
        {
            // Typed text is cleaned first; Enter in a multiline field becomes one newline appended
            // after it.
            var typed = Clean(input.Typed, multiline);
            if (multiline && input.Submit) typed += "\n";
            // Insert comes before caret moves and deletes, and each pair prefers the word-wise key
            // over the single-character one.
            text = text.Insert(typed, max);
            if (input.Home) text = text.MoveHome();
            if (input.End) text = text.MoveEnd();
            if (input.WordLeft) text = text.MoveLeft(true);
            else if (input.Left) text = text.MoveLeft(false);
            if (input.WordRight) text = text.MoveRight(true);
            else if (input.Right) text = text.MoveRight(false);
            if (input.WordBackspace) text = text.Backspace(true);
            else if (input.Backspace) text = text.Backspace(false);
            if (input.WordDelete) text = text.Delete(true);
            else if (input.Delete) text = text.Delete(false);
            return text;
        }

        /// <summary>
        /// Whether the frame typed, deleted or moved the caret; used to end the selected state.
        /// </summary>
        static bool Edited(UiInput input) => input.Typed.Length > 0 || input.Backspace || input.WordBackspace || input.Delete
            || input.WordDelete || input.Left || input.Right || input.WordLeft || input.WordRight || input.Home || input.End;

        /// <summary>
        /// Normalizes input: a carriage return, alone or before a line feed, becomes one newline;
        /// tabs become spaces; newlines survive only in multiline text and become spaces otherwise;
        /// other control characters are dropped. Output stops at 16384 characters. "a\r\nb\tc" on
        /// one line gives "a b c".
        /// </summary>
        static string Clean(string value, bool multiline)
        {
            const int limit = 16384;
            var clean = new List<char>(Math.Min(value.Length, limit));
            for (var i = 0; i < value.Length && clean.Count < limit; i++)
            {
                var ch = value[i];
                if (ch == '\r')
                {
                    if (i + 1 < value.Length && value[i + 1] == '\n') i++;
                    ch = '\n';
                }
                if (ch is '\t' or '\n') clean.Add(multiline && ch == '\n' ? '\n' : ' ');
                else if (!char.IsControl(ch)) clean.Add(ch);
            }
            return new string(clean.ToArray());
        }

        void CommitTextControl(UiControl c)
        {
            // Writes the draft to its bound field as a Direct event applied to the world. Without
            // a world or session nothing happens.
            if (_world is null || _session is null) return;
            string text;
            if (_controlText.TryGetValue(c.Id, out var draft)) text = draft;
            else text = BoundValue(c);
            // A single-line field is trimmed; a multiline draft keeps its own breaks.
            var value = c.Multiline ? text : text.Trim();
            // When the binding does not resolve, the draft and focus are kept so the player can
            // still see the text.
            if (!TryDirectBinding(c, value, out var entityId, out var key))
            {
                Feedback("That field can't be changed.");
                return;
            }
            var e = _session.Events.Add(entityId, "Direct", EventRoles.None,
                World.Stage.EncodeDirect([new KeyValuePair<string, SceneValue>(key, SceneValue.String(value))]),
                Array.Empty<string>());
            World.Stage.Apply(_world, e);
            // The draft is removed, so the field shows the bound value again.
            _controlText.Remove(c.Id);
            _focusControl = _selectControl = "";
        }

        /// <summary>
        /// Runs a button control's action through the command layer, or reports that it can't be
        /// done now.
        /// </summary>
        void ActivateControl(UiControl c)
        {
            if (_game is null || _world is null || _loop is null || _session is null) return;
            var action = ControlAffordance(c);
            if (action is null) { Feedback("You can't do that right now."); return; }
            Apply(Commands.RunAffordance(action, _game, _world, _loop, _session));
        }

        /// <summary>
        /// Finds the first non-reaction action of the control's target with the control's verb
        /// whose condition holds for the player, target and object. Built-in verbs carry no spec; a
        /// built-in verb with no matching action still runs as built-in.
        /// </summary>
        Affordance ControlAffordance(UiControl c)
        {
            var actor = _world?.Player;
            var target = _world?.Get(ControlTarget(c));
            if (actor is null || target is null) return null;
            var other = c.Object is null ? null : _world.Get(c.Object);
            foreach (var action in World.PersonaSystem.Actions(_world, target))
                if (!action.IsReaction && action.Verb == c.Verb
                    && World.Scripting.Cond(_world, action.Cond,
                        new Dictionary<string, Cel.CelValue>
                        {
                            ["actor"] = World.Scripting.Id(actor.Id),
                            ["target"] = World.Scripting.Id(target.Id),
                            ["object"] = World.Scripting.Id(other?.Id ?? ""),
                        }, new World.Site(target.Id, action.Id, "cond", -1, -1)))
                    return new Affordance(action.Verb, target, other, WorldActions.IsBuiltin(action.Verb) ? null : action, null, "");
            return WorldActions.IsBuiltin(c.Verb) ? new Affordance(c.Verb, target, other, null, null, "") : null;
        }

        /// <summary>
        /// Scope for control conditions and bind templates: actor, target, object and the value
        /// being written.
        /// </summary>
        Dictionary<string, Cel.CelValue> ControlScope(UiControl c, string value = "") => new()
        {
            ["actor"] = World.Scripting.Id(_world?.Player?.Id ?? ""),
            ["target"] = World.Scripting.Id(ControlTarget(c)),
            ["object"] = World.Scripting.Id(c.Object ?? ""),
            ["value"] = Cel.CelValue.FromString(value),
        };
        /// <summary>
        /// An empty target or the words player, actor or self, in any case, mean the player.
        /// </summary>
        string ControlTarget(UiControl c)
        {
            var target = c.Target;
            return target.Length == 0 || target.Equals("player", StringComparison.OrdinalIgnoreCase)
                || target.Equals("actor", StringComparison.OrdinalIgnoreCase) || target.Equals("self", StringComparison.OrdinalIgnoreCase)
                ? _world?.Player?.Id ?? "" : target;
        }
        /// <summary>
        /// Path a control writes to: a rendered Bind template when given, else
        /// entities.&lt;target&gt;.&lt;field&gt;. Without a field, a single-line text field binds
        /// to name and a text area to state.&lt;its id&gt;, so a text area "notes" on the player
        /// gives entities.&lt;player&gt;.state.notes.
        /// </summary>
        string BindPath(UiControl c, string value = "")
        {
            if (_world is null) return "";
            if (c.Bind.Length > 0) return World.Scripting.Render(_world, c.Bind, ControlScope(c, value),
                new World.Site(c.Id, "control", "bind", -1, -1));
            var target = ControlTarget(c);
            var key = c.Field.Length > 0 ? c.Field
                : c.Kind == UiControlKind.Text ? "name"
                : c.Kind == UiControlKind.TextArea ? "state." + c.Id : "";
            return target.Length == 0 || key.Length == 0 ? "" : "entities." + target + "." + key;
        }
        /// <summary>
        /// Splits the path into an entity and a key. A path ending in "+" is refused; it must start
        /// with entities and have three or four non-blank parts, and the entity must exist.
        /// entities.guard.state.mood gives guard and state.mood.
        /// </summary>
        bool TryDirectBinding(UiControl c, string value, out string entityId, out string key)
        {
            entityId = ""; key = "";
            var path = BindPath(c, value);
            if (path.EndsWith("+", StringComparison.Ordinal)) return false;
            var parts = path.Split('.');
            if (parts.Length is < 3 or > 4 || parts[0] != "entities" || parts.Skip(1).Any(string.IsNullOrWhiteSpace)) return false;
            entityId = parts[1];
            key = string.Join(".", parts.Skip(2));
            return entityId.Length > 0 && key.Length > 0 && _world?.Get(entityId) is not null;
        }
        /// <summary>
        /// Current value of a bound field: name, pose, gesture, hidden as true or false, watch and
        /// seek targets, or a state entry as text; anything else reads empty.
        /// </summary>
        string BoundValue(UiControl c)
        {
            if (_world is null || !TryDirectBinding(c, "", out var entityId, out var path)
                || _world.Get(entityId) is not { } e) return "";
            switch (path)
            {
                case "name": return e.Name;
                case "pose": return e.Pose;
                case "gesture": return e.Gesture;
                case "hidden": return e.Hidden ? "true" : "false";
                case "watch": return e.Watch?.Target ?? "";
                case "seek": return e.Seek?.Target ?? "";
                default:
                    return path.StartsWith("state.", StringComparison.Ordinal) && e.State.TryGetValue(path[6..], out var v)
                        ? World.DataValues.Text(v) : "";
            }
        }

        /// <summary>
        /// Draws every visible control in the same layout used for clicks.
        /// </summary>
        void DrawControls(Raster raster, int w, int h)
        {
            var controls = VisibleControls();
            foreach (var slot in ControlLayout(w, h, controls))
            {
                var control = slot.Control;
                if (control.Kind == UiControlKind.Button) DrawButton(raster, slot.Bounds, control.Label,
                    true, id: "control." + control.Id);
                else DrawTextControl(raster, control, slot.Bounds);
            }
        }

        /// <summary>
        /// Draws the window of context actions grouped by target, each group as a column of labels
        /// beside a dot at the target. Groups are placed beside the anchor and moved so they do not
        /// overlap earlier groups, and every row is recorded for hits and tracking.
        /// </summary>
        void DrawContextActions(Raster raster, int w, int h, Camera.Rig rig)
        {
            _contextHits.Clear();
            if (_world is null || _contextActions.Count == 0) return;
            var (start, count) = ContextActionWindow();
            var selected = ContextActionIndex();
            var rowH = Raster.LineHeight(1) + 2;
            var groups = _contextActions.Select((action, index) => (action, index)).Skip(start).Take(count)
                .GroupBy(x => x.action.Context.Id);
            var occupied = new List<Rect>();
            foreach (var group in groups)
            {
                var target = group.First().action.Context;
                var actor = Actors.FirstOrDefault(a => a.Id == target.Id);
                // A posed actor is anchored at the chest, anything else above its centre by
                // ActionAnchor; groups whose anchor does not project are skipped.
                if (!Camera.Project(actor.Posed ? actor.Chest : _world.WorldPosition(target) + new Vec3(0, ActionAnchor(target), 0), rig, w, h, out var ax, out var ay))
                    continue;
                var rows = group.ToArray();
                var labels = rows.Select(x => Fit(x.action.ChoiceLabel, Math.Max(1, w - 28), 1)).ToArray();
                var width = labels.Max(label => Raster.Measure(label, 1));
                var onLeft = ax <= w / 2;
                var x = onLeft ? ax - width - 8 : ax + 8;
                // Labels go on the side away from the screen edge the anchor is near, and swap
                // sides when they would leave the screen.
                if (x < 6 || x + width > w - 6) x = onLeft ? ax + 8 : ax - width - 8;
                x = Math.Clamp(x, 6, Math.Max(6, w - width - 6));
                var height = rows.Length * rowH;
                var y = Math.Clamp(ay - height / 2, 6, Math.Max(6, h - height - 6));
                var block = new Rect(x - 5, y - 2, width + 10, height);
                // Earlier blocks are checked top-down, and each overlap pushes this block just
                // below it.
                foreach (var other in occupied.OrderBy(r => r.Y))
                    if (block.Intersects(other))
                    {
                        y = other.Bottom + 2;
                        block = block with { Y = y - 2 };
                    }
                // A block pushed off the bottom restarts at its anchor and is pushed above
                // overlapping blocks instead, checked bottom-up.
                if (block.Bottom > h - 6)
                {
                    y = Math.Clamp(ay - height / 2, 6, Math.Max(6, h - height - 6));
                    block = block with { Y = y - 2 };
                    foreach (var other in occupied.OrderByDescending(r => r.Y))
                        if (block.Intersects(other))
                        {
                            y = other.Y - height;
                            block = block with { Y = y - 2 };
                        }
                }
                occupied.Add(block);
                DrawDisc(raster, ax, ay, 4, Palette.Fade(Palette.Ink, .85));
                DrawDisc(raster, ax, ay, 2, Palette.Accent);
                for (var i = 0; i < rows.Length; i++)
                {
                    var (action, index) = rows[i];
                    var label = labels[i];
                    var rowY = y + i * rowH;
                    // The selected row gets an accent outline from four offset copies, others a
                    // dark drop shadow.
                    if (index == selected)
                    {
                        raster.Text(label, x - 1, rowY, 1, Palette.Accent);
                        raster.Text(label, x + 1, rowY, 1, Palette.Accent);
                        raster.Text(label, x, rowY - 1, 1, Palette.Accent);
                        raster.Text(label, x, rowY + 1, 1, Palette.Accent);
                        raster.Text(label, x, rowY, 1, Palette.Ink);
                    }
                    else
                    {
                        raster.Text(label, x + 1, rowY + 1, 1,
                            new Rgba(0, 0, 0, 190));
                        raster.Text(label, x, rowY, 1, Palette.Muted);
                    }
                    var row = new Rect(x - 5, rowY - 2, width + 10, rowH);
                    _contextHits.Add((ActionKey(action), row));
                    var actionId = "action." + TextProjection.ActionId(action) + "." + action.Target.Id;
                    if (action.Object is not null) actionId += "." + action.Object.Id;
                    Track(row, action.ChoiceLabel, true, "action", actionId, index == selected ? "Enter" : "");
                }
            }
        }

        /// <summary>
        /// Height above centre for the action dot: the entity's half extent, at least .12, or the
        /// actor's half height if larger, plus .08.
        /// </summary>
        double ActionAnchor(Entity target)
        {
            var anchor = Math.Max(.12, target.HalfExtents.Y);
            foreach (var actor in Actors)
                if (actor.Id == target.Id) anchor = Math.Max(anchor, actor.HalfH);
            return anchor + .08;
        }

        void DrawPlayControls(Raster raster, int w, int h)
        {
            if (NavPadShown) DrawNavPad(raster, NavPad(w, h));
            if (SayBarShown) DrawSayBar(raster, w, h);
        }

        /// <summary>
        /// Draws the four pad keys in NavPaths order, each with its id, label and arrow-key
        /// shortcut; a glowing key draws as selected.
        /// </summary>
        void DrawNavPad(Raster raster, Rect pad)
        {
            for (var dir = 0; dir < NavPaths.Length; dir++)
            {
                var key = NavKey(pad, dir);
                var lit = _navLit[dir] > 0;
                DrawButtonChrome(raster, key, true, selected: lit);
                var id = dir switch
                {
                    0 => "move.forward",
                    1 => "move.back",
                    2 => "move.left",
                    _ => "move.right",
                };
                var label = dir switch
                {
                    0 => "Move forward",
                    1 => "Move back",
                    2 => "Turn left",
                    _ => "Turn right",
                };
                var shortcut = dir switch
                {
                    0 => "ArrowUp",
                    1 => "ArrowDown",
                    2 => "ArrowLeft",
                    _ => "ArrowRight",
                };
                Track(key, label, true, "move", id, shortcut);
                DrawArrow(raster, key, NavPaths[dir], lit ? Palette.Ink : Palette.Muted);
            }
        }

        /// A thick polyline through the path with a filled triangle at its end.
        static void DrawArrow(Raster raster, Rect box, IReadOnlyList<(double x, double y)> path, Rgba color)
        {
            // The stroke is 14 percent of the key's smaller side.
            var size = Math.Min(box.W, box.H);
            var thickness = .14 * size;
            (double x, double y) At(int i) => (box.X + path[i].x * box.W, box.Y + path[i].y * box.H);

            // The last segment's direction places the head: its base sits .34 key-sizes back from
            // the tip and it is .22 key-sizes wide on each side.
            var tip = At(path.Count - 1);
            var back = At(path.Count - 2);
            var ux = tip.x - back.x;
            var uy = tip.y - back.y;
            var len = Math.Max(1e-9, Math.Sqrt(ux * ux + uy * uy));
            ux /= len;
            uy /= len;
            (double x, double y) head = (tip.x - ux * .34 * size, tip.y - uy * .34 * size);
            for (var i = 1; i < path.Count; i++)
            {
                var from = At(i - 1);
                var to = i == path.Count - 1 ? head : At(i);
                raster.Line(from.x, from.y, to.x, to.y, color, thickness);
                // A square at each inner corner fills the gap where two thick segments meet.
                if (i > 1)
                    raster.Fill((int)Math.Round(from.x - thickness / 2), (int)Math.Round(from.y - thickness / 2),
                        (int)Math.Round(thickness), (int)Math.Round(thickness), color);
            }
            raster.FillPoly([
                tip,
                (head.x - uy * .22 * size, head.y + ux * .22 * size),
                (head.x + uy * .22 * size, head.y - ux * .22 * size),
            ], color);
        }

        /// <summary>
        /// Draws the say bar: text with composition at the caret, a blinking caret, the send
        /// button, the addressee label above, and slash hints above that.
        /// </summary>
        void DrawSayBar(Raster raster, int w, int h)
        {
            var bar = SayBar(w, h);
            var (text, send) = SayParts(bar);
            var ink = DrawButtonChrome(raster, text, true, false, false);
            Track(text, SayPrompt, true, "textbox", "say.input", "", Input);
            var room = Math.Max(Raster.CharWidth(SayScale), text.W - ChromeMargin);
            var textY = text.Y + (text.H - Raster.LineHeight(SayScale)) / 2;
            // The view follows the caret, so a long line shows the part being typed.
            var compose = SpeechComposition();
            var value = Input.Insert(_input.Cursor, compose);
            var caret = _input.Cursor + compose.Length;
            // The first visible character moves right until the text up to the caret fits; the
            // tail is then cut to the room, so the caret always stays in view.
            var start = 0;
            while (start < caret && Raster.Measure(value[start..caret], SayScale) > room) start++;
            var shown = value[start..];
            while (shown.Length > 0 && Raster.Measure(shown, SayScale) > room) shown = shown[..^1];
            raster.Text(shown.Length > 0 ? shown : Fit(SayPrompt, room, SayScale), text.X + SayPad,
                textY, SayScale,
                shown.Length > 0 ? ink : Palette.Placeholder);
            if ((int)(_blink * SayScale) % 2 == 0)
                raster.Fill(text.X + SayPad + Raster.Measure(value[start..caret], SayScale), textY + 1,
                    1, Raster.LineHeight(SayScale) - 3, ink);
            // Send is enabled with a non-blank line, or with any context action, which an empty
            // send runs.
            var sendable = Input.Trim().Length > 0 || _contextActions.Count > 0;
            DrawButtonChrome(raster, send, sendable);
            Track(send, "Send", sendable, "button", "say.send", "Enter");
            DrawCentered(raster, SendGlyph, send.CenterX, send.Y + (send.H - Raster.LineHeight(SayScale)) / 2, SayScale,
                sendable ? Palette.Ink : Palette.ButtonInk);
            var hud = bar.Y;
            if (_addressed.Length > 0 && _world?.Get(_addressed) is { } target)
            {
                var label = "To " + (target.Name.Length > 0 ? target.Name : target.Id);
                hud -= Raster.LineHeight(1) + 3;
                raster.Text(label, text.X + 4, hud, 1,
                    CastColor(target.Id) ?? Palette.Legend);
            }
            DrawHints(raster, w, hud);
        }

        /// <summary>
        /// Draws a cartridge text field with its label, draft or bound value, placeholder when
        /// empty, and a submit button. A single-line field shows a blinking caret character; a
        /// multiline one wraps into rows and scrolls so the caret's row stays in view.
        /// </summary>
        void DrawTextControl(Raster raster, UiControl c, Rect r)
        {
            var (body, button) = TextControlParts(c, r);
            var focused = _focusControl == c.Id;
            var ink = DrawButtonChrome(raster, body, true, focused);
            var label = c.Label.Length > 0 ? c.Label : c.Field.Length > 0 ? c.Field : c.Id;
            raster.Text(Fit(label, body.W - 10, 1), body.X + 5, body.Y + 3, 1, Palette.Good);
            var value = _controlText.TryGetValue(c.Id, out var draft) ? draft : BoundValue(c);
            Track(body, label, true, "textbox", "control." + c.Id, value: value);
            // An unfocused field puts the caret at the end; a focused one includes the composition
            // at the caret.
            var caret = focused ? Math.Clamp(_controlCursor, 0, value.Length) : value.Length;
            if (focused)
            {
                value = value.Insert(caret, _composition);
                caret += _composition.Length;
            }
            var empty = value.Length == 0;
            var text = empty ? c.Placeholder.Length > 0 ? c.Placeholder : "Text" : value;
            var color = empty ? Palette.Placeholder : ink;
            if (!c.Multiline)
            {
                if (focused && !empty)
                    text = text.Insert(Math.Clamp(caret, 0, text.Length), (int)(_blink * SayScale) % 2 == 0 ? "_" : " ");
                raster.Text(Fit(text, body.W - 10, SayScale), body.X + 5, body.Y + 15, SayScale, color);
            }
            else
            {
                var rows = TextRows(text, Math.Max(1, (body.W - 10) / Raster.CharWidth(SayScale)));
                var row = empty ? 0 : TextRowAt(rows, caret);
                var shown = Math.Max(1, (body.H - TextAreaHeaderH) / Raster.LineHeight(SayScale));
                // The first visible row makes the caret's row the last shown, within the available
                // rows.
                var first = focused ? Math.Clamp(row - shown + 1, 0, Math.Max(0, rows.Count - shown)) : 0;
                var y = body.Y + 15;
                for (var i = first; i < rows.Count && i < first + shown; i++)
                {
                    var t = rows[i];
                    raster.Text(t.Text, body.X + 5, y, SayScale, color);
                    if (focused && !empty && i == row && (int)(_blink * SayScale) % 2 == 0)
                    {
                        var marked = Math.Clamp(caret, t.Start, t.End);
                        raster.Fill(body.X + 5 + Raster.Measure(value[t.Start..marked], SayScale), y + 1, 1,
                            Raster.LineHeight(SayScale) - 3, ink);
                    }
                    y += Raster.LineHeight(SayScale);
                }
                if (focused && empty && (int)(_blink * SayScale) % 2 == 0)
                    raster.Fill(body.X + 5, body.Y + 16, 1, Raster.LineHeight(SayScale) - 3, ink);
            }
            DrawButton(raster, button, Fit(c.Submit, button.W - 8, SayScale), true,
                id: "control." + c.Id + ".submit");
        }

        /// Greedy wrap for multiline text; empty lines survive so Enter never
        /// disappears from the rendered value.
        readonly record struct TextRow(string Text, int Start, int End);
        /// <summary>
        /// Ends a row at each newline and wherever the next character would pass maxCells, never
        /// leaving a row empty except at a newline. "ab\n\ncd" gives "ab" (0 to 2), "" (3 to 3) and
        /// "cd" (4 to 6); a trailing newline leaves a final empty row.
        /// </summary>
        static IReadOnlyList<TextRow> TextRows(string text, int maxCells)
        {
            var rows = new List<TextRow>();
            var start = 0;
            var cells = 0;
            for (var i = 0; i < text.Length; i++)
            {
                if (text[i] == '\n')
                {
                    rows.Add(new TextRow(text[start..i], start, i));
                    start = i + 1;
                    cells = 0;
                    continue;
                }
                if (cells + Unifont.Cells(text[i]) > maxCells && i > start)
                {
                    rows.Add(new TextRow(text[start..i], start, i));
                    start = i;
                    cells = 0;
                }
                cells += Unifont.Cells(text[i]);
            }
            rows.Add(new TextRow(text[start..], start, text.Length));
            return rows;
        }

        /// <summary>
        /// The last row starting at or before the cursor; a cursor at a row boundary belongs to the
        /// following row.
        /// </summary>
        static int TextRowAt(IReadOnlyList<TextRow> rows, int cursor)
        {
            var current = 0;
            for (var i = 0; i < rows.Count; i++)
            {
                if (rows[i].Start > cursor) break;
                current = i;
            }
            return current;
        }

        void DrawLog(Raster r, int vw, int vh)
        {
            // The conversation so far, then the UI's own feedback lines.
            if (!_log) return;
            // Session history first, then the UI's feedback lines, which are never loud.
            var lines = _session.History().Concat(_logLines.Select(s => ("> " + s, false))).ToList();
            // The panel takes the right quarter of the screen.
            var panelW = vw / 4;
            var panelX = vw - panelW;
            var line = Raster.LineHeight(2);
            var wrap = Math.Max(1, (panelW - 24) / Raster.CharWidth(2));
            var shown = new List<(string text, bool loud)>();
            foreach (var (text, loud) in lines)
                foreach (var l in Unifont.Wrap(text, wrap))
                    shown.Add((l, loud));
            // Bottom-anchored above the say bar, newest lines kept.
            var bottom = HudTop(vw, vh);
            r.Fill(panelX, 0, panelW, bottom, new Rgba(8, 10, 14, 180));
            // Only as many wrapped lines as fit are drawn, skipping the oldest, and the block ends
            // ChromeMargin pixels above the bottom.
            var rows = Math.Max(0, (bottom - 24) / line);
            var skip = Math.Max(0, shown.Count - rows);
            var y = bottom - ChromeMargin - (shown.Count - skip) * line;
            for (var i = skip; i < shown.Count; i++)
            {
                r.Text(shown[i].text, panelX + ChromeMargin, y, 2,
                    shown[i].loud ? Palette.Amber : Palette.Faint);
                y += line;
            }
        }

        /// <summary>
        /// The HUD menu button is fixed at the top left; the fullscreen toggle mirrors it near the
        /// top right.
        /// </summary>
        public static Rect HudMenuButton() => new Rect(ChromeMargin, 10, 26, 20);
        public static Rect FullscreenButton(int w) => new Rect(w - NavSize, 10, 26, 20);
        public static Rect CutsceneButton(int w, int h) => new Rect(w - 88, h - 36, 76, 24);
        /// <summary>
        /// The pad sits ChromeMargin pixels from the bottom right.
        /// </summary>
        public static Rect NavPad(int w, int h) => new Rect(w - ChromeMargin - 120, h - ChromeMargin - 79, 120, 79);
        /// <summary>
        /// Forward and back fill the middle column top and bottom; the turn keys sit at the left
        /// and right edges, centred vertically.
        /// </summary>
        public static Rect NavKey(Rect pad, int dir) => dir switch
        {
            0 => new Rect(pad.X + NavSize + NavGap, pad.Y, NavSize, NavSize),
            1 => new Rect(pad.X + NavSize + NavGap, pad.Bottom - NavSize, NavSize, NavSize),
            2 => new Rect(pad.X, pad.Y + (pad.H - NavSize) / 2, NavSize, NavSize),
            _ => new Rect(pad.Right - NavSize, pad.Y + (pad.H - NavSize) / 2, NavSize, NavSize),
        };

        /// <summary>
        /// Centred bar, up to half the width within 160 to 320 pixels, narrowed to stay left of the
        /// pad. At 800 by 600 the pad starts at 668, allowing 2 * (668 - 12 - 400) = 512, so the
        /// bar is 320 wide at x 240, y 562.
        /// </summary>
        public static Rect SayBar(int w, int h)
        {
            var available = 2 * (NavPad(w, h).X - ChromeMargin - w / 2);
            var width = Math.Min(Math.Clamp(w / 2, 160, 320), Math.Max(SayH * 2, available));
            return new Rect((w - width) / 2, h - ChromeMargin - SayH, width, SayH);
        }

        /// <summary>
        /// The send part is a square as tall as the bar on its right end.
        /// </summary>
        public static (Rect text, Rect send) SayParts(Rect bar) =>
            (bar with { W = bar.W - SayH }, new Rect(bar.Right - SayH, bar.Y, SayH, bar.H));

        (int start, int count) ContextActionWindow()
        {
            // Up to ContextMaxRows actions around the selection, clamped to the list. With 10
            // actions and the seventh (index 6) selected: count 4, start clamp(6 - 2, 0, 6) = 4.
            if (_contextActions.Count == 0)
                return (0, 0);
            var count = Math.Min(ContextMaxRows, _contextActions.Count);
            return (Math.Clamp(ContextActionIndex() - count / 2, 0, _contextActions.Count - count), count);
        }

        /// <summary>
        /// Controls per row: how many of width minW plus a gap fit in the width less 32, at least 1
        /// and at most count. At width 800 and minW 150: (768 + 8) / 158 = 4.
        /// </summary>
        static int ControlRowSize(int vw, int count, int minW) =>
            Math.Max(1, Math.Min(count, (Math.Max(minW, vw - ControlH) + ControlGap) / (minW + ControlGap)));

        /// <summary>
        /// Rows needed, rounded up.
        /// </summary>
        static int ControlRows(int vw, int count, int minW) => count == 0 ? 0 : (count + ControlRowSize(vw, count, minW) - 1) / ControlRowSize(vw, count, minW);

        /// <summary>
        /// Each row is centred; a shorter last row has its own column count and wider buttons, up
        /// to ControlMaxW.
        /// </summary>
        static Rect ControlButton(int vw, int index, int count, int minW)
        {
            var available = Math.Max(minW, vw - ControlH);
            var each = ControlRowSize(vw, count, minW);
            var row = index / each;
            var columns = Math.Min(each, count - row * each);
            var width = Math.Min(ControlMaxW, (available - (columns - 1) * ControlGap) / columns);
            var used = columns * width + (columns - 1) * ControlGap;
            return new Rect((vw - used) / 2 + (index - row * each) * (width + ControlGap), HudMenuButton().Bottom + ControlGap + row * (ControlH + ControlGap), width, ControlH);
        }

        readonly record struct ControlSlot(UiControl Control, Rect Bounds);
        /// <summary>
        /// Lays out single-line controls as a grid under the menu button, sized by the longest
        /// label; text areas stack below them down to the HUD, each at most 52 pixels plus its rows
        /// of text, and at least 64 pixels of its share of the space left.
        /// </summary>
        IReadOnlyList<ControlSlot> ControlLayout(int vw, int vh, IReadOnlyList<UiControl> controls)
        {
            var actions = controls.Where(c => !c.Multiline).ToList();
            var textAreas = controls.Where(c => c.Multiline).ToList();
            var slots = new List<ControlSlot>(controls.Count);
            var width = actions.Count == 0 ? ControlMinW
                : Math.Clamp(actions.Max(c => Raster.Measure(c.Label, 2) + ControlH), ControlMinW, ControlMaxW);
            for (var i = 0; i < actions.Count; i++)
                slots.Add(new ControlSlot(actions[i], ControlButton(vw, i, actions.Count, width)));
            var top = HudMenuButton().Bottom + ControlGap + ControlRows(vw, actions.Count, width) * (ControlH + ControlGap);
            var bottom = HudTop(vw, vh) - ControlGap;
            var areaWidth = Math.Clamp(vw - ControlH, ControlMinW, 480);
            for (var i = 0; i < textAreas.Count; i++)
            {
                var remaining = textAreas.Count - i;
                var each = Math.Max(64, (bottom - top - ControlGap * (remaining - 1)) / remaining);
                var height = Math.Min(52 + textAreas[i].Rows * Raster.LineHeight(2), each);
                slots.Add(new ControlSlot(textAreas[i], new Rect((vw - areaWidth) / 2, top, areaWidth, height)));
                top += height + ControlGap;
            }
            return slots;
        }

        /// <summary>
        /// Rectangles where text is typed: the say bar and every non-button control.
        /// </summary>
        IReadOnlyList<Rect> KeyboardZones(int w, int h)
        {
            var zones = new List<Rect>();
            if (SayBarShown)
                zones.Add(SayBar(w, h));
            foreach (var slot in ControlLayout(w, h, VisibleControls()))
                if (slot.Control.Kind != UiControlKind.Button) zones.Add(slot.Bounds);
            return zones;
        }

        /// <summary>
        /// A text area has its button at the bottom right under the body; a single-line field has
        /// its button to the right, between 56 and 72 pixels wide.
        /// </summary>
        static (Rect body, Rect button) TextControlParts(UiControl c, Rect r)
        {
            if (c.Multiline)
            {
                var button = Math.Clamp(r.W / 4, 64, 96);
                return (new Rect(r.X, r.Y, r.W, Math.Max(ControlH, r.H - TextAreaButtonH - TextAreaGap)),
                    new Rect(r.Right - button, r.Bottom - TextAreaButtonH, button, TextAreaButtonH));
            }
            var submit = Math.Clamp(r.W / 3, 56, 72);
            return (new Rect(r.X, r.Y, Math.Max(40, r.W - submit - TextAreaGap), r.H),
                new Rect(r.Right - submit, r.Y, submit, r.H));
        }

        /// <summary>
        /// One column stacks the buttons. Two columns make index 0 a wide button across both, and
        /// fill the rest in pairs: index 3 is in the left column on the third row.
        /// </summary>
        public static Rect MenuButton(int vw, int vh, int index, int count, bool wordmark = false)
        {
            var m = MenuLayout(vw, vh, count, wordmark);
            if (m.Columns == 1)
                return new Rect((vw - m.ButtonW) / 2,
                    m.ButtonTop + index * (m.ButtonH + m.ButtonGap), m.ButtonW, m.ButtonH);
            if (index == 0)
                return new Rect((vw - (2 * m.ButtonW + m.ButtonGap)) / 2,
                    m.ButtonTop, 2 * m.ButtonW + m.ButtonGap, m.ButtonH);
            var secondary = index - 1;
            return new Rect((vw - (2 * m.ButtonW + m.ButtonGap)) / 2 + secondary % 2 * (m.ButtonW + m.ButtonGap),
                m.ButtonTop + (1 + secondary / 2) * (m.ButtonH + m.ButtonGap), m.ButtonW, m.ButtonH);
        }

        /// Sizes buttons to the viewport without desktop-width columns on a landscape phone
        /// and without breaking short viewports into extra competing rows.
        readonly record struct MenuMetrics(
            int TitleY,
            int TitleH,
            int TitleScale,
            int ButtonTop,
            int ButtonW,
            int ButtonH,
            int ButtonGap,
            int Columns,
            int ButtonScale);

        /// <summary>
        /// Picks sizes from the viewport height: under 480 is treated as a landscape phone and
        /// under 280 as very short. Two columns are used only for more than four items that would
        /// not fit stacked; if the rows still do not fit, the gap and button height shrink to fill
        /// the space exactly.
        /// </summary>
        static MenuMetrics MenuLayout(int vw, int vh, int count, bool wordmark = false)
        {
            var landscapePhone = vh < 480;
            var veryShort = vh < 280;
            var bodyScale = veryShort ? 3 : landscapePhone ? 4 : 5;
            var titleY = veryShort ? ChromeMargin : landscapePhone ? ControlH : Math.Max(54, vh / 5);
            var titleH = Raster.LineHeight(bodyScale) * (wordmark ? 3 : 2) / 2;
            var titleBottom = titleY + titleH + (veryShort ? 8 : landscapePhone ? 18 : 28);
            var margin = veryShort ? ChromeMargin : landscapePhone ? 24 : 48;
            var gap = veryShort ? 4 : landscapePhone ? 8 : 14;
            var minimumH = veryShort ? 28 : landscapePhone ? 36 : 46;
            var available = Math.Max(1, vh - margin - titleBottom);
            var columns = count > 4 && count * minimumH + Math.Max(0, count - 1) * gap > available ? 2 : 1;
            // In two columns the first item is a full row and the rest pair up, so 8 items need 1
            // + 4 = 5 rows.
            var rows = columns == 1 ? count : 1 + count / 2;
            var height = rows * minimumH + Math.Max(0, rows - 1) * gap;
            if (height > available && rows > 0)
            {
                gap = Math.Min(gap, Math.Max(2, available / Math.Max(1, rows * 8)));
                minimumH = Math.Max(1, (available - Math.Max(0, rows - 1) * gap) / rows);
                height = rows * minimumH + Math.Max(0, rows - 1) * gap;
            }
            var top = titleBottom + Math.Max(0, (available - height) / 2);
            var contentW = Math.Min(612, Math.Max(1, vw - ControlH));
            var width = columns == 1 ? Math.Min(300, contentW) : Math.Max(1, (contentW - gap) / 2);
            // Two columns narrower than 220 pixels use scale-1 labels.
            var scale = columns > 1 && width < 220 ? 1 : 2;
            return new MenuMetrics(titleY, titleH, bodyScale, top, width, minimumH, gap, columns, scale);
        }

        /// <summary>
        /// A centred box up to 560 by 340, keeping 16 pixels free on each side.
        /// </summary>
        static Rect ModalBounds(int vw, int vh)
        {
            var width = Math.Min(560, Math.Max(1, vw - ControlH));
            var height = Math.Min(340, Math.Max(1, vh - ControlH));
            return new Rect((vw - width) / 2, (vh - height) / 2, width, height);
        }

        /// <summary>
        /// The window of rows keeps the highlighted cartridge near the middle: with 20 cartridges
        /// and index 15 it starts at clamp(12, 0, 13) = 12.
        /// </summary>
        int FirstCartridgeRow() => _cartridges.Count <= MaxCartridgeRows
            ? 0
            : Math.Clamp(_cartridgeIndex - MaxCartridgeRows / 2, 0, _cartridges.Count - MaxCartridgeRows);

        /// <summary>
        /// Rows are 64 pixels tall every 74, centred as a block but never above 120 pixels from the
        /// top.
        /// </summary>
        static Rect CartridgeRow(int vw, int vh, int index, int count)
        {
            var width = Math.Min(780, Math.Max(360, vw - 80));
            var totalH = count * 64 + Math.Max(0, count - 1) * 10;
            var top = Math.Max(120, (vh - totalH) / 2);
            return new Rect((vw - width) / 2, top + index * 74, width, 64);
        }
        static Rect CartridgeRefreshButton(int vw, int vh) => new((vw - 220) / 2, vh - 72, 220, 40);

        /// <summary>
        /// Save rows are 38 pixels tall every 46, starting 66 pixels into the modal.
        /// </summary>
        static Rect SlotRow(Rect modal, int index) => new Rect(modal.X + 28, modal.Y + 66 + index * 46, modal.W - 56, NavSize);
        static Rect PlaythroughField(Rect modal)
        {
            var compact = PlaythroughCompact(modal);
            return new Rect(modal.X + 24, modal.Y + (compact ? 54 : 126), modal.W - 48,
                compact ? 28 : 40);
        }

        /// <summary>
        /// Below 294 pixels of modal height the playthrough layout uses smaller text and spacing.
        /// </summary>
        static bool PlaythroughCompact(Rect modal) => modal.H < 294;

        /// <summary>
        /// Buttons stack upward from the modal's bottom margin under the name field, each 16 to 40
        /// pixels tall and at most 260 wide.
        /// </summary>
        static Rect PlaythroughButton(Rect modal, int index, int count)
        {
            var compact = PlaythroughCompact(modal);
            var gap = compact ? 4 : ChromeMargin;
            var margin = compact ? ChromeMargin : 24;
            var fieldBottom = PlaythroughField(modal).Bottom + (compact ? 6 : ChromeMargin);
            var available = Math.Max(1, modal.Bottom - margin - fieldBottom);
            var height = Math.Min(40, Math.Max(16, (available - Math.Max(0, count - 1) * gap) / Math.Max(1, count)));
            var total = count * height + Math.Max(0, count - 1) * gap;
            var top = Math.Max(fieldBottom, modal.Bottom - margin - total) + index * (height + gap);
            var width = Math.Min(260, Math.Max(1, modal.W - 40));
            return new Rect(modal.CenterX - width / 2, top, width, height);
        }

        /// <summary>
        /// Two-button layout, as used by Load, Help and the other single-button modals.
        /// </summary>
        static Rect ModalButton(Rect modal, int index) => ModalButton(modal, index, 2);
        /// <summary>
        /// Buttons are centred as a group in the space below the title, each 16 to 40 pixels tall
        /// and at most 260 wide, with tighter spacing in modals under 260 pixels tall.
        /// </summary>
        static Rect ModalButton(Rect modal, int index, int count)
        {
            var compact = modal.H < 260;
            var gap = compact ? 4 : ChromeMargin;
            var top = modal.Y + (compact ? 96 : 72);
            var available = Math.Max(1, modal.Bottom - (compact ? ChromeMargin : 24) - top);
            var height = Math.Min(40, Math.Max(16, (available - Math.Max(0, count - 1) * gap) / Math.Max(1, count)));
            var total = count * height + Math.Max(0, count - 1) * gap;
            var y = top + Math.Max(0, available - total) / 2 + index * (height + gap);
            var width = Math.Min(260, Math.Max(1, modal.W - 40));
            return new Rect(modal.CenterX - width / 2, y, width, height);
        }
    }
}
