namespace GameRunner;

/// <summary>Interface and cast colors.</summary>
public static class Palette
{
    public static readonly Rgba Ink = new(255, 255, 255, 255);
    public static readonly Rgba Muted = new(174, 185, 198, 255);
    public static readonly Rgba Dim = new(150, 160, 172, 255);
    public static readonly Rgba Faint = new(120, 128, 140, 255);
    /// <summary>Lets the eye find the current speaker.</summary>
    public static readonly Rgba Accent = new(116, 183, 255, 255);
    public static readonly Rgba Legend = new(120, 150, 200, 255);
    public static readonly Rgba Hint = new(150, 170, 200, 255);

    /// <summary>Verdict by correctness.</summary>
    public static readonly Rgba Good = new(155, 205, 170, 255);
    public static readonly Rgba Bad = new(220, 150, 150, 255);
    public static readonly Rgba Broken = new(160, 92, 92, 255);
    public static readonly Rgba Amber = new(225, 215, 170, 255);

    public static readonly Rgba Placeholder = new(128, 128, 128, 255);
    public static readonly Rgba Black = new(0, 0, 0, 255);
    public static readonly Rgba Shade = new(8, 10, 14, 190);
    public static readonly Rgba BubbleBg = new(12, 14, 20, 220);
    public static readonly Rgba BubbleEdge = new(120, 150, 200, 255);
    /// <summary>The panel behind the wheel's word.</summary>
    public static readonly Rgba PanelBg = new(14, 18, 24, 245);
    /// <summary>Six Okabe-Ito colors reused by figure index, safe for color-blind readers. No white -- that is the
    /// narrator's.</summary>
    private static readonly Rgba[] CastPool =
    {
        new( 230, 159,   0, 255), // orange
        new(  86, 180, 233, 255), // sky blue
        new(   0, 158, 115, 255), // bluish green
        new( 240, 228,  66, 255), // yellow
        new( 213,  94,   0, 255), // vermillion
        new( 204, 121, 167, 255), // reddish purple
    };

    /// <summary>The dimming a paused world gets when the menu is up.</summary>
    public static readonly Rgba PauseDim = new(5, 7, 11, 210);

    /// <summary>
    /// A lighter dimming than <see cref="PauseDim"/>, so the world behind still reads as where you are.
    /// </summary>
    public static readonly Rgba MenuDim = new(5, 7, 11, 150);

    public static readonly Rgba SplashDim = new(5, 7, 11, 100);
    public static readonly Rgba ModalDim = new(0, 0, 0, 110);
    public static readonly Rgba ButtonBg = new(31, 38, 47, 230);
    public static readonly Rgba ButtonHot = new(64, 82, 102, 235);
    /// <summary>A button nobody answers: present, but darker than a live one.</summary>
    public static readonly Rgba ButtonOff = new(38, 44, 52, 210);
    public static readonly Rgba ButtonEdge = new(68, 78, 90, 255);
    public static readonly Rgba ButtonInk = new(112, 122, 132, 255);

    /// <summary>
    /// The dark ring under every mark, so it reads against a busy ground.
    /// </summary>
    public static readonly Rgba Outline = new(8, 10, 14, 255);

    /// <summary>
    /// A stable colour for one id out of the cast pool; the bubble edge when there is no id.
    /// </summary>
    public static Rgba Cast(string? id) =>
        string.IsNullOrEmpty(id) ? BubbleEdge : CastPool[(int)((uint)Figures.StableSeed(id) % (uint)CastPool.Length)];

    /// <summary>
    /// A whole roster's colours, assigned in ordinal order of the ids so no colour repeats while the pool has a colour
    /// left. Hash-only assignment is stable but not guaranteed distinct.
    /// </summary>
    public static Dictionary<string, Rgba> CastColors(IEnumerable<string> ids)
    {
        var distinct = new List<string>();
        foreach (var id in ids)
            if (id.Length > 0 && !distinct.Contains(id)) distinct.Add(id);
        // Sorting first makes the result the same for any input order, but adding an id can shift
        // the colours of the ids after it.
        distinct.Sort(StringComparer.Ordinal);

        var colors = new Dictionary<string, Rgba>(distinct.Count);
        var taken = new HashSet<int>();
        foreach (var id in distinct)
        {
            var home = (int)((uint)Figures.StableSeed(id) % (uint)CastPool.Length);
            var slot = home;
            // Once all six slots are taken, probing stops and ids fall back to their home colour,
            // so repeats start only from the seventh id.
            if (taken.Count < CastPool.Length)
                for (var probe = 1; taken.Contains(slot); probe++) slot = (home + probe) % CastPool.Length;
            taken.Add(slot);
            colors[id] = CastPool[slot];
        }
        return colors;
    }

    /// <summary>Fades a color's alpha.</summary>
    public static Rgba Fade(Rgba c, double f)
    {
        var a = c;
        // f outside [0, 1] is clamped: 2.0 on an alpha of 190 gives 255, not an overflow.
        a.A = (byte)Math.Clamp(c.A * f, 0, 255);
        return a;
    }

}
