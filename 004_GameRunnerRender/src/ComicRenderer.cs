using SceneMaker;
using StbImageWriteSharp;
using TalkyLlm;
using World;

namespace GameRunner.Render;

/// <summary>
/// "render-comic": the banked episode replays through the ReplayDirector, and each planned
/// stretch of dialogue becomes a panel — a still captured at the stretch's capture tick, its
/// lines lettered over it (Comics.Letters). The lettering is laid out at every candidate UI
/// scale; TALKY_COMIC_LETTER pins one scale, or "fine" picks the largest scale at which every
/// panel's lettering seats. Lines are never clipped: what doesn't seat splits into further
/// panels over the same still. The panels compose into one PNG strip.
/// </summary>
internal static class ComicRenderer {
  public static int Render(Episode data, Bundle bundle, string path, ViewportSize panel, int cols) {
    var plan = Comics.Plan(data.Records, 4);
    // Returns exit code 1 before any replay or GPU work.
    if (plan.Count == 0) {
      Console.Error.WriteLine("episode has no dialogue to letter into panels");
      return 1;
    }
    var game = PassRunner.GameFor(bundle, data);
    var world = data.Restore();
    // The restored world takes these from the bundle's game.
    world.Prefabs = game.Prefabs;
    world.Programs = game.Programs;
    world.Personas = game.Personas;
    world.Duets = game.Duets;
    Lighting.Configure(game.Environment);
    using var svc = TalkyGameServices.Offline(GameTalky.Options(game, ShellConfig.Default.Id));
    // bound before the session binds the world
    Look.Bind(world);
    var session = PlaySession.Build(game, svc);
    var ui = new GameUi();
    ui.Bind(game, world, session.Loop, session.Dialogue);
    ui.ShowPlaying();                            // comic frame = the real game look
    var direction = new ReplayDirector(data.Records);
    var shotAt = new int[plan.Count];
    var prev = 0;
    for (var k = 0; k < plan.Count; k++) {
      // the replay tick each panel's still is captured at, always after the previous panel's
      shotAt[k] = Math.Max(prev + 1, Comics.CaptureTick(plan[k], direction.Player.RevealTick, 30));
      prev = shotAt[k];
    }
    var traced = Environment.GetEnvironmentVariable("TALKY_COMIC_LETTER");
    var scales = new List<int>();
    // Only a positive integer pins a scale. "fine", an unset variable, zero or a negative value
    // use the candidates.
    if (int.TryParse(traced, out var pinned) && pinned > 0) scales.Add(pinned);
    else {
      // Halves with integer division down to 1. Example: 6 gives [6, 3, 1] and 5 gives [5, 2, 1];
      // 1 or less gives just [1].
      for (var s = game.Render.UiScale(panel.H, 1); s > 1; s /= 2) scales.Add(s);
      scales.Add(1);
    }
    var sceneScale = game.Render.SceneScale(panel.H, 1);
    using var gpu = new Gpu(panel.W, panel.H, sceneScale, msaa: 1);
    gpu.Style = game.Render.Style;               // the project's style/skybox
    using var view = new StageTreeView(gpu, session.Stage, game.Stage,
      game.Imported.Open, StbDecode.Image, ui, null);
    view.Bind(world);
    var atmosphere = Atmosphere.Resolve(game.Environment, null);
    var aspect = (double)gpu.W / gpu.H;
    var sheets = new List<byte[]>(plan.Count);
    var lettered = new List<ComicLettering[]>(plan.Count);
    var replayTick = 0;
    var next = 0;
    var entry = 0;
    var i = 0;
    while (i < plan.Count) {
      // Each iteration is one replay tick, counted by replayTick, with the view advanced 1/60 s.
      direction.Advance(world, 1.0);
      view.Tick(1f / 60);
      if (replayTick >= shotAt[i]) {
        // the director's camera at this tick, reframed below where the panel's speakers need it
        var rigHere = direction.Rig(world, world.Player, aspect);
        // Sequence is the record's 1-based position.
        var lines = plan[i].Lines.Select(l => (Sequence: l + 1, Event: data.Records[l].Event)).ToList();
        var cast = lines.Select(l => l.Event.Actor).Distinct().ToList();
        // a continuation panel with a single speaker punches in on that speaker; otherwise a
        // shot that doesn't cover the speakers establishes the first one
        var punch = i > 0 && cast.Count == 1
          ? Comics.Punch(world, ui.Actors, cast[0], next++, entry, aspect, rigHere)
          : null;
        if (punch is { } p) { rigHere = p.Item1; entry = p.Item2; }
        else if (!Comics.Covers(world, ui.Actors, cast, rigHere, gpu.W, gpu.H))
          if (Comics.Establish(world, cast[0], entry, aspect, rigHere) is { } shot) rigHere = shot;
        view.RenderSurfaces(rigHere, gpu.SceneW, gpu.SceneH);
        gpu.BeginFrame(in atmosphere);
        view.Draw(rigHere, gpu.W, gpu.H, direction.Seconds, direction.Tick, hidePlayer: false);
        gpu.EndScene();
        sheets.Add((byte[])gpu.ReadFrame().Clone());
        // One lettering per scale, in the same order as scales, laid out at the panel size divided
        // by the scale with at least 1 pixel. Example: 1280×720 at 3 gives 426×240.
        lettered.Add([..scales.Select(s =>
          Comics.Letters(world, ui.Actors, lines, plan[i].Caption, rigHere,
            Math.Max(1, panel.W / s), Math.Max(1, panel.H / s)))]);
        i++;
      }
      replayTick++;
    }
    // Without "fine", pick 0 is the largest candidate or the pinned scale. Lettering that doesn't
    // seat splits into more panels below.
    var pick = 0;
    // When none seats, the walk ends on the last scale, which is 1.
    if (traced == "fine")                        // the largest scale where EVERY panel's
      while (pick < scales.Count - 1 &&          // lettering seats
        !lettered.All(caps => Comics.Seats(caps[pick]))) pick++;
    var castColors = Palette.CastColors(ui.Actors.Select(a => a.Id).Append(world.Player?.Id ?? "")
      .Where(id => id.Length > 0).ToList());
    var raster = new Raster();
    var panels = new List<byte[]>();
    for (var p = 0; p < sheets.Count; p++) {
      var chosen = lettered[p][pick];
      // a caption that doesn't seat beside its bubbles letters as its own panel over the same
      // still, the bubbles following without it
      if (chosen.Caption.Length > 0 && chosen.Specs.Count > 0 && !Comics.Seats(chosen)) {
        Emit(chosen with { Specs = [] }, p);
        chosen = chosen with { Caption = "" };
      }
      for (var s = 0; s < chosen.Specs.Count;) {
        // take never drops below 1, so a bubble that doesn't seat on its own still emits and the
        // loop always advances.
        var take = chosen.Specs.Count - s;       // the largest run of bubbles that seats
        while (take > 1 && !Comics.Seats(Comics.Take(chosen, s, take))) take--;
        Emit(Comics.Take(chosen, s, take), p);
        s += take;
      }
      void Emit(ComicLettering part, int sheet) {
        // Every panel drawn over the same still gets its own copy.
        var still = (byte[])sheets[sheet].Clone();
        raster.Begin(part.W, part.H);
        Comics.Draw(raster, part, game, castColors);
        // The lettering raster, laid out at the reduced size, is scaled up by the chosen scale
        // onto the full frame.
        Comics.Overlay(still, gpu.W, gpu.H, raster, scales[pick]);
        panels.Add(still);
      }
    }
    var (strip, width, height) = Comics.Compose(panels, gpu.W, gpu.H, cols);
    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
    using var stream = File.Create(path);
    new ImageWriter().WritePng(strip, width, height, ColorComponents.RedGreenBlueAlpha, stream);
    Console.WriteLine($"comic -> {path} ({panels.Count} panels)");
    return 0;
  }
}
