namespace World;

/// <summary>
/// Where a formula is written: its owner, the id and field it belongs to, and for list-valued
/// fields the element index and the slot within it. Printed as a dotted path, e.g.
/// "npc.draw.at.2.1", the shape of the drama compiler's own site keys.
/// </summary>
public sealed record Site(string Owner, string Id, string Field, int Index = -1, int Slot = -1)
{
    /// <summary>The site one key deeper in the field.</summary>
    public Site Leaf(string key) => this with { Field = Field.Length == 0 ? key : Field + "." + key };

    /// <summary>The site one key deeper, at a slot of a flattened value.</summary>
    public Site Leaf(string key, int slot) => Leaf(key) with { Slot = slot };

    public override string ToString()
    {
        var parts = new List<string>(5);
        if (Owner.Length > 0) parts.Add(Owner);
        if (Id.Length > 0) parts.Add(Id);
        if (Field.Length > 0) parts.Add(Field);
        if (Index >= 0) parts.Add(Index.ToString(System.Globalization.CultureInfo.InvariantCulture));
        if (Slot >= 0) parts.Add(Slot.ToString(System.Globalization.CultureInfo.InvariantCulture));
        return string.Join(".", parts);
    }
}
