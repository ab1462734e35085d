namespace World;

/// <summary>Names duets.</summary>
public static class Duets
{
    /// <summary>The id a duet is known by: its authored name as an id, so "Shake Hands" and
    /// "shake_hands" name the same duet.</summary>
    public static string Key(string raw) => Ids.Slug(raw, "duet");
}
