namespace GameRunner;

/// <summary>
/// One row of the cartridge selector: the bundle, its header when the document has one, and
/// whether it can be played; a cartridge that cannot says why in <see cref="Error"/>.
/// </summary>
public sealed record CartridgeRef(Bundle Bundle, CartridgeHeader? Header, bool Enabled, string? Error)
{
    /// <summary>Where the bundle came from, shown when the cartridge names no author.</summary>
    public string Source => Bundle.Source;
}
