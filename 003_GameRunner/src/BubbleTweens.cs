namespace GameRunner;

/// <summary>
/// Carries speech bubbles from frame to frame. A bubble fades in and grows its tail over
/// <see cref="FadeSeconds"/>, glides from where it was toward where the planner puts it now, and
/// when its line is gone fades out where it last stood.
/// </summary>
public sealed class BubbleTweens
{
    /// <summary>One bubble on screen: the plan it follows, where it is drawn, and its clock.</summary>
    sealed class Tween
    {
        public BubblePlan Plan;
        public double X, Y;
        /// <summary>Seconds since it appeared.</summary>
        public double Age;
        /// <summary>Seconds since its line went away.</summary>
        public double Gone;
    }

    readonly Dictionary<int, Tween> _live = new();
    readonly List<Tween> _leaving = new();
    int? _panel;
    int _w, _h;
    bool _snap;

    /// <summary>Seconds a bubble takes to fade in or out.</summary>
    public double FadeSeconds { get; set; } = 0.25;

    /// <summary>Film mode: each bubble sits exactly where it is planned and a finished one is gone
    /// at once, so a frame shows its own lines and no others.</summary>
    public bool Strict { get; set; }

    /// <summary>Something is still fading or moving.</summary>
    public bool Animating { get; private set; }

    public void Clear()
    {
        _live.Clear();
        _leaving.Clear();
        Animating = false;
    }

    /// <summary>A new panel is a cut: nothing carries over from the last one.</summary>
    public void Cut(int panel)
    {
        if (_panel == panel) return;
        _panel = panel;
        Clear();
    }

    /// <summary>After a resize the bubbles jump to their new places rather than glide.</summary>
    public void Viewport(int w, int h)
    {
        if (w == _w && h == _h) return;
        _w = w;
        _h = h;
        _snap = true;
    }

    /// <summary>What the planner should keep to: the rect each live bubble was last planned at, by
    /// stamp, and where each speaker's fading bubble stands, by speaker id, so the next line from
    /// them takes its place.</summary>
    public (IReadOnlyDictionary<int, Rect> rises, IReadOnlyDictionary<string, Rect> vanishes) Targets()
    {
        var rises = new Dictionary<int, Rect>();
        foreach (var (stamp, tween) in _live) rises[stamp] = tween.Plan.Rect;
        var vanishes = new Dictionary<string, Rect>(StringComparer.Ordinal);
        foreach (var tween in _leaving) vanishes[tween.Plan.Spec.Id] = Place(tween);
        return (rises, vanishes);
    }

    /// <summary>Moves every bubble on by <paramref name="dt"/> seconds toward these plans. Returns
    /// the leaving bubbles first, so the live ones draw over them, then one frame per plan in
    /// plan order.</summary>
    public IReadOnlyList<BubbleFrame> Step(IReadOnlyList<BubblePlan> plans, double dt)
    {
        dt = Math.Max(0, dt);
        var fade = Math.Max(1e-3, FadeSeconds);
        // Each fade's worth of time closes all but e^-4 (2%) of the distance to the target.
        var keep = Math.Exp(-4 * dt / fade);
        var planned = new HashSet<int>();
        foreach (var plan in plans) planned.Add(plan.Spec.Stamp);
        foreach (var (stamp, tween) in _live.Where(x => !planned.Contains(x.Key)).ToList())
        {
            _live.Remove(stamp);
            if (!Strict) _leaving.Add(tween);
        }
        if (Strict || _snap) _leaving.Clear();

        var frames = new List<BubbleFrame>(_leaving.Count + plans.Count);
        var animating = false;
        _leaving.RemoveAll(t => (t.Gone += dt) >= fade);
        foreach (var tween in _leaving)
        {
            var left = 1 - tween.Gone / fade;
            frames.Add(new BubbleFrame(tween.Plan, Place(tween), tween.Plan.Fade * left, left, true));
            animating = true;
        }
        foreach (var plan in plans)
        {
            if (!_live.TryGetValue(plan.Spec.Stamp, out var tween))
                _live[plan.Spec.Stamp] = tween = new Tween { X = plan.Rect.X, Y = plan.Rect.Y };
            else
            {
                tween.Age += dt;
                tween.X = plan.Rect.X + (tween.X - plan.Rect.X) * keep;
                tween.Y = plan.Rect.Y + (tween.Y - plan.Rect.Y) * keep;
            }
            tween.Plan = plan;
            // Within half a pixel it has arrived.
            if (Strict || _snap || Math.Abs(tween.X - plan.Rect.X) < .5 && Math.Abs(tween.Y - plan.Rect.Y) < .5)
            {
                tween.X = plan.Rect.X;
                tween.Y = plan.Rect.Y;
            }
            else animating = true;
            var shown = Math.Min(1, tween.Age / fade);
            if (shown < 1) animating = true;
            frames.Add(new BubbleFrame(plan, Place(tween), plan.Fade * shown, shown, false));
        }
        _snap = false;
        Animating = animating;
        return frames;
    }

    /// <summary>Where a bubble is drawn: its planned size at its current position.</summary>
    static Rect Place(Tween tween) =>
        tween.Plan.Rect with { X = (int)Math.Round(tween.X), Y = (int)Math.Round(tween.Y) };
}
