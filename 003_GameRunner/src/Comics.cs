using System;
using System.Collections.Generic;
using System.Linq;
using Drama;
using SceneMaker;
using World;

namespace GameRunner;

public static class Comics
{
    public const string EnvPath = "TALKY_COMIC"; // a directory of panel PNGs will be written
    public const string EnvCols = "TALKY_COMIC_COLS"; // panels per row; default min(3, panels)
    public const string EnvLetter = "TALKY_COMIC_LETTER";
    public const string LetterFine = "fine";
    public const int SettleTicks = 30; // held frames closing a panel
    public const int MaxLines = 4; // most lines one panel holds
    public const int Margin = 16; // page inset around the panel grid
    public const int Gutter = 12; // space between panels
    public const int Border = 2; // solid ink frame per panel

    /// Speech records → panels. A Narrate, and every verb that breaks a panel, closes the panel before it; a
    /// Narrate's text, or a cinematic's text and subtitle, becomes the caption of the next panel. Consecutive
    /// Says of the same speaker share a panel, up to the cap.
    public static IReadOnlyList<ComicPanel> Plan(IReadOnlyList<World.EpisodeRecord> records, int maxLines = MaxLines)
    {
        var panels = new List<ComicPanel>();
        var lines = new List<int>();
        string caption = "";
        void Close(int boundary)
        {
            // Closing with no lines is a no-op, so consecutive breaks never emit empty panels and
            // the current caption is kept for the next line.
            if (lines.Count == 0) return;
            panels.Add(new ComicPanel(lines.ToArray(), caption, boundary));
            lines.Clear();
            caption = "";
        }
        string pendingCaption = "";
        for (int i = 0; i < records.Count; i++)
        {
            var ev = records[i].Event;
            if (ev.Verb == "Narrate") // a read-out caption — caption style, not a balloon
            {
                Close(i); // a caption closes the panel before it
                pendingCaption = ev.Value;
                continue;
            }
            if (SpeechFeed.BreaksPanel(ev.Verb, shots: true))
            {
                Close(i);
                if (ev.Verb == "Cinematic")
                {
                    // A cut's text (and subtitle) captions the next panel.
                    var cue = CinematicCue.Parse(ev.Value);
                    // Only a cue with non-empty text replaces the pending caption; a parse that
                    // returns null or empty text leaves any earlier caption pending.
                    if (cue?.Text is { Length: > 0 })
                        pendingCaption = cue.Subtitle.Length > 0 ? cue.Text + " — " + cue.Subtitle : cue.Text;
                }
                continue;
            }
            // Says with empty text and all other verbs are skipped without closing the panel.
            if (ev.Verb != "Say" || string.IsNullOrEmpty(ev.Value))
                continue;
            // A Say joins the open panel only while the panel is under the cap and its last line
            // has the same actor; otherwise the open panel closes at this record, which becomes
            // its boundary.
            bool joins = lines.Count < maxLines
                         && (lines.Count == 0 || records[lines[^1]].Event.Actor == ev.Actor);
            if (!joins)
                Close(i);
            // A pending caption attaches only to a panel's first line, so a caption seen mid-run
            // waits for the next panel rather than landing on the current one.
            if (lines.Count == 0 && pendingCaption.Length > 0)
            {
                caption = pendingCaption;
                pendingCaption = "";
            }
            lines.Add(i);
        }
        // The last panel closes with boundary -1, which CaptureTick reads as having no following
        // record.
        Close(-1);
        return panels;
    }

    /// When a panel may capture: its last line's reveal plus settle, but before the panel's boundary reveals —
    /// never before the last line itself.
    public static int CaptureTick(ComicPanel p, Func<int, int> reveal, int settle = SettleTicks)
    {
        // Capture waits settle ticks past the last line's reveal, but stops one tick before the
        // boundary record reveals so the next panel's event is not yet on screen. The outer Max
        // keeps it at or after the last line even when the boundary comes sooner. Example: held
        // 100, settle 30, boundary reveals at 115 gives 114; boundary at 100 gives 100.
        int held = reveal(p.Lines[^1]);
        int want = held + settle;
        // A boundary of -1 marks the final panel, which has nothing after it to avoid, so it takes
        // the full settle.
        return p.Boundary >= 0
            ? Math.Max(held, Math.Min(want, reveal(p.Boundary) - 1))
            : want;
    }

    /// All balloons of one panel, specced against the panel's rig, with the stage's zones and the caption.
    public static ComicLettering Letters(World.World world, IReadOnlyList<UiActor> actors,
        IReadOnlyList<(int Tick, WorldEvent Event)> lines, string caption, Camera.Rig rig, int w, int h)
    {
        var specs = new List<BubbleSpec>(lines.Count);
        foreach (var (tick, ev) in lines)
            specs.Add(GameUi.StageSpec(world, actors,
                new StageLine(tick, ev.Actor, ev.Value, -1, null, -1, 0, ev.Object),
                rig, w, h, null, 0.3));
        return new ComicLettering(specs, GameUi.StageZones(world, actors, rig, w, h), caption, w, h);
    }

    /// Places the panel's balloons around its caption box (if any).
    private static (IReadOnlyList<BubblePlan> Plans, IReadOnlyList<Rect> Captions) Seat(ComicLettering p)
    {
        // CaptionBox must use the same column formula as DrawCaption so the space reserved for
        // balloons matches the drawn caption.
        Rect[] captions = p.Caption.Length > 0 ? new[] { CaptionBox(p.Caption, p.W) } : Array.Empty<Rect>();
        // Bubbles.Layout is called with false, and tails are also set to not draw solid.
        var layout = Bubbles.Layout(p.W, p.H, false) with { SolidTails = false };
        return (Bubbles.Plan(p.Specs, p.W, p.H, 6, captions, layout, p.Zones).Item1, captions);
    }

    /// True when every balloon found a place and none of them crowds the caption.
    public static bool Seats(ComicLettering p)
    {
        var (plans, captions) = Seat(p);
        // Fewer plans than specs means at least one balloon found no place.
        if (plans.Count != p.Specs.Count) return false;
        foreach (var plan in plans)
            foreach (var box in captions)
                if (Bubbles.Grown(plan.Rect).Intersects(box))
                    return false;
        return true;
    }

    /// A slice of a panel's balloons; only the first slice keeps the caption.
    public static ComicLettering Take(ComicLettering p, int from, int count)
    {
        // ComicLettering is copied by value here, and Specs is replaced with a new list, so the
        // source panel's balloons stay unchanged.
        return p with { Specs = p.Specs.Skip(from).Take(count).ToList(), Caption = from == 0 ? p.Caption : "" };
    }

    /// Draws the caption and the balloons, each balloon inked with its speaker's (and addressee's) cast colour.
    public static void Draw(Raster r, ComicLettering p, GameManifest game, IReadOnlyDictionary<string, Rgba> cast)
    {
        Rgba? Ink(string id) => cast.TryGetValue(id, out var ink) ? ink : null;
        var (plans, captions) = Seat(p);
        foreach (var box in captions)
            DrawCaption(r, p.Caption, box, game);
        foreach (var plan in plans)
        {
            Rgba? toInk = plan.Spec.ToId.Length > 0 ? Ink(plan.Spec.ToId) : null;
            Bubbles.Draw(r, plan.Spec, plan.Rect, 1.0, game.Ui.BubbleText, plan.WrapCols, null,
                Ink(plan.Spec.Id), toInk, 1.0, game.Ui.BubbleBackground, game.Ui.BubbleBorder);
        }
    }

    /// A caption's box, sized the way the caption draws (same 44-column wrap).
    private static Rect CaptionBox(string text, int w)
    {
        // The wrap width follows the panel width less 24 px and two columns, held between 10 and
        // 44 columns.
        int cols = Math.Clamp((w - 24) / Raster.CharWidth(1) - 2, 10, 44);
        var wrapped = Unifont.Wrap(text, cols);
        int widest = 0;
        foreach (string l in wrapped) widest = Math.Max(widest, Raster.Measure(l, 1));
        // The box sits at (6,6), with 5 px of padding beside the text and 4 px above and below,
        // matching DrawCaption's text offsets.
        return new Rect(6, 6, widest + 10, wrapped.Count * Raster.LineHeight(1) + 8);
    }

    private static void DrawCaption(Raster r, string text, Rect box, GameManifest game)
    {
        int cols = Math.Clamp((r.W - 24) / Raster.CharWidth(1) - 2, 10, 44);
        Rgba border = game.Ui.BubbleBorder;
        r.Fill(box, game.Ui.BubbleBackground);
        r.Fill(box.X, box.Y, box.W, 1, border);
        r.Fill(box.X, box.Bottom - 1, box.W, 1, border);
        r.Fill(box.X, box.Y, 1, box.H, border);
        r.Fill(box.Right - 1, box.Y, 1, box.H, border);
        int y = box.Y + 4;
        foreach (string line in Unifont.Wrap(text, cols))
        {
            r.Text(line, box.X + 5, y, 1, game.Ui.BubbleText, false);
            y += Raster.LineHeight(1);
        }
    }

    public static readonly ViewportSize Panel = new(960, 540); // a panel is 16:9

    private static readonly Rgba Page = new Rgba(240, 238, 232, 255); // behind the panels
    private static readonly Rgba Frame = new Rgba(16, 16, 18, 255); // the panels' borders

    /// Close-up framings, one per hand, wrapping around.
    private static readonly (double Width, double Angle, double Height)[] Punches =
    {
        (1.2, 18.0, 0.75),
        (0.95, 40, 0.8),
        (0.7, 18, 0.68),
        (0.45, 26, 0.62),
        (0.27, 12, 0.58)
    };

    private static readonly double[] Dollies = { 1.7, 2.1, 2.6, 3.3, 4.2 };

    /// Whether the rig shows at least one speaker's face: in front of the lens, large enough, not turned away
    /// from the camera, and not blocked.
    public static bool Covers(World.World world, IReadOnlyList<UiActor> actors, IReadOnlyList<string> speakers,
        Camera.Rig rig, int w, int h)
    {
        foreach (string speaker in speakers)
        {
            var f = GameUi.StageSpec(world, actors,
                new StageLine(1, speaker, "", -1, null, -1, 0, null), rig, w, h, null, 0.3);
            // Faces behind the lens, or under 1/28 of the frame height (about 19 px at 540), don't
            // count.
            if (f.BehindLens || f.Face.H < h / 28) continue;
            var e = world.Get(speaker);
            if (e == null) continue;
            double fx = e.Forward.X, fz = e.Forward.Z, rx = rig.Fwd.X, rz = rig.Fwd.Z;
            double fl = Math.Sqrt(fx * fx + fz * fz), rl = Math.Sqrt(rx * rx + rz * rz);
            // A speaker whose forward direction is within about 72° of the camera's (cosine ≥ 0.3)
            // faces away from the lens and is skipped. Zero-length directions skip this test.
            if (fl > 1e-6 && rl > 1e-6 && (fx * rx + fz * rz) / (fl * rl) >= 0.3) continue;
            var head = world.WorldPosition(e) + new Vec3(0, 0.55, 0);
            if (!Cinematographer.Blocked(world, speaker, rig.Eye, head)) return true;
        }
        return false;
    }

    /// Deal a panel's close-up rig on its speaker: the hand picks the framing, each dolly is tried in turn until
    /// the view is clear. Narrow framings nudge the look point toward the side the speaker faces. Returns the rig
    /// and the side it was dealt from, or null when the speaker is no subject or no dolly is clear.
    public static (Camera.Rig Rig, int Side)? Punch(World.World world, IReadOnlyList<UiActor> actors, string speaker, int hand, int side, double aspect, Camera.Rig rec)
    {
        var e = world.Get(speaker);
        if (e == null || !Cinematographer.Subject(e)) return null;
        // Hands beyond the table wrap, so hand 5 reuses the first framing.
        var (width, angle, height) = Punches[hand % Punches.Length];
        var ua = default(UiActor);
        foreach (var u in actors)
            if (u.Id == speaker)
            {
                ua = u;
                break;
            }
        // A posed actor aims between head and mouth; otherwise the aim sits above the actor's
        // position, at 0.82 of its half height when known, else 0.55.
        var patch = ua.Posed ? (ua.Head + ua.Mouth) * 0.5 : world.WorldPosition(e) + new Vec3(0, ua.HalfH > 0 ? 0.82 * ua.HalfH : 0.55, 0);
        foreach (double dolly in Dollies) // a step farther back each time the view is blocked
        {
            // Field of view chosen so the framing width spans the frame at this dolly distance.
            // Example: width 1.2 at dolly 1.7 gives 2·atan(0.353) ≈ 39°.
            double punchFov = 2 * Math.Atan(width / (2 * dolly)) * 180 / Math.PI;
            var deal = new Cinematographer.Deal(dolly, angle, height, punchFov, punchFov, 0, 0, false);
            var relative = Cinematographer.Single(world, e, deal, side);
            if (relative is not { } rel) continue;
            // The eye keeps the placement's ground position but is lifted to just above the face
            // patch, so the close-up is near eye level whatever height the placement used.
            var eye = new Vec3(rel.Eye.X, patch.Y + 0.04, rel.Eye.Z);
            var look = patch;
            // For narrow framings the look point shifts sideways toward the side the speaker
            // faces, leaving room in front of the face. A speaker facing along the view line gives
            // sign 0 and no shift.
            if (width <= 0.5)
            {
                var away = (look - eye).Normalized;
                var axis = new Vec3(-away.Z, 0, away.X);
                int facing = Math.Sign(e.Forward.X * axis.X + e.Forward.Z * axis.Z);
                if (facing != 0) look += axis * (0.22 * width * aspect * facing);
            }
            if (!Cinematographer.Clear(world, speaker, eye, look)) continue;
            var rig = rec with { Eye = eye, Fwd = (look - eye).Normalized, FovDeg = punchFov };
            // Report the side the placement committed to, falling back to the requested one.
            return (rig, rel.Side != 0 ? rel.Side : side);
        }
        return null;
    }

    /// The establishing rig: the Cinematographer's wide placement for the watched subject, looking at its look
    /// point (or the subject's head, or straight ahead), at the wide field of view for the aspect.
    public static Camera.Rig? Establish(World.World world, string watch, int side, double aspect, Camera.Rig rec)
    {
        if (Cinematographer.Wide(world, watch, side) is not { } w) return null;
        var look = w.LookAt ?? (world.Get(w.Watch) is { } wa ? world.WorldPosition(wa) + new Vec3(0, 0.55, 0) : w.Eye + new Vec3(0, 0, 1));
        return rec with { Eye = w.Eye, Fwd = (look - w.Eye).Normalized, FovDeg = Cinematographer.WideFovFor(aspect) };
    }


    /// Composite the UI raster over a frame's pixels, scaled up by an integer factor.
    /// Alpha-zero UI pixels leave the picture untouched.
    public static void Overlay(byte[] frame, int fw, int fh, Raster ui, int scale)
    {
        for (int y = 0; y < fh; y++)
        {
            // Nearest-neighbour scaling; the Min clamps keep frame pixels past scale·ui size on
            // the UI's last row and column.
            int row = Math.Min(ui.H - 1, y / scale) * ui.W;
            for (int x = 0; x < fw; x++)
            {
                int i = (row + Math.Min(ui.W - 1, x / scale)) * 4;
                int a = ui.Pixels[i + 3];
                if (a == 0) continue;
                int o = (y * fw + x) * 4;
                // Straight-alpha blend per channel using integer arithmetic; the result is always
                // made opaque.
                frame[o] = (byte)((ui.Pixels[i] * a + frame[o] * (255 - a)) / 255);
                frame[o + 1] = (byte)((ui.Pixels[i + 1] * a + frame[o + 1] * (255 - a)) / 255);
                frame[o + 2] = (byte)((ui.Pixels[i + 2] * a + frame[o + 2] * (255 - a)) / 255);
                frame[o + 3] = 255;
            }
        }
    }

    /// The whole strip: panels grid-packed in order, each framed with ink, on a page — one image.
    /// Cols 0 = up to 3 per row.
    public static (byte[] Rgba, int W, int H) Compose(IReadOnlyList<byte[]> panels, int pw, int ph, int cols = 0)
    {
        int count = panels.Count;
        // Columns never exceed the panel count, so a short strip is not padded with empty slots.
        // An empty panel list leaves cols at 0 and gives zero rows, so the page is bare.
        cols = cols > 0 ? Math.Min(cols, count) : Math.Min(count, 3);
        int rows = cols > 0 ? (count + cols - 1) / cols : 0;
        int cw = pw + Border * 2, ch = ph + Border * 2;
        // Example: 3 panels of 960×540 with cols 0 give cols 3, rows 1, so the page is 2·16 +
        // 3·964 + 2·12 = 2948 by 2·16 + 544 = 576.
        int w = Margin * 2 + cols * cw + (cols - 1) * Gutter, h = Margin * 2 + rows * ch + (rows - 1) * Gutter;
        var dest = new byte[w * h * 4];
        FillRect(dest, w, 0, 0, w, h, Page);
        for (int p = 0; p < count; p++)
        {
            int x = Margin + p % cols * (cw + Gutter), y = Margin + p / cols * (ch + Gutter);
            // The whole cell is inked first, then the panel is copied inside it, leaving a
            // Border-wide frame.
            FillRect(dest, w, x, y, cw, ch, Frame);
            for (int row = 0; row < ph; row++)
                Array.Copy(panels[p], row * pw * 4, dest, ((y + Border + row) * w + x + Border) * 4, pw * 4);
        }
        return (dest, w, h);
    }

    private static void FillRect(byte[] pixels, int stride, int x, int y, int w, int h, Rgba c)
    {
        for (int r = y; r < y + h; r++)
        {
            int i = (r * stride + x) * 4;
            for (int k = x; k < x + w; k++, i += 4)
            {
                pixels[i] = c.R;
                pixels[i + 1] = c.G;
                pixels[i + 2] = c.B;
                pixels[i + 3] = 255;
            }
        }
    }
}
