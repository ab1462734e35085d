using Cel;

namespace World;

/// <summary>One formula of the cartridge: where it is written, its source, the scope it may read,
/// the type it must give, whether it is a template, and whose senses it may ask.</summary>
public sealed record Formula(Site Site, string Source, ScopeProfile Scope, CelType Expect, bool Template, string SenseOwner);
