using System;
using System.Collections.Generic;
using Drama;

namespace GameRunner;

/// <summary>The cartridge selector's list, and the lookup of a cartridge by its id.</summary>
public static class CartridgeCatalog
{
    /// <summary>
    /// One row per bundle, in the order given. A bundle is enabled when its sources compile and its
    /// document loads as the runner will load it; otherwise the row carries the first problem, and
    /// still its header when the document has one, so the selector can name it.
    /// </summary>
    public static IReadOnlyList<CartridgeRef> Catalog(IEnumerable<Bundle> bundles)
    {
        var rows = new List<CartridgeRef>();
        foreach (var bundle in bundles)
        {
            CartridgeHeader? header = null;
            try
            {
                // A document compiled from sources with problems may still load, so the sources
                // are checked themselves, first, so that their problem is the one shown.
                if (bundle.Sources.Count > 0 && DramaCompiler.CompileCartridge(bundle.Sources, bundle.Name) is { Succeeded: false } failed)
                {
                    rows.Add(new CartridgeRef(bundle, header, false, failed.Problems[0].ToString()));
                    continue;
                }
                header = CartridgeJson.ReadHeader(bundle.Doc, bundle.Name);
                CartridgeJson.Load(bundle.Doc, bundle.Name, bundle.Assets);
                rows.Add(new CartridgeRef(bundle, header, true, null));
            }
            catch (Exception ex)
            {
                rows.Add(new CartridgeRef(bundle, header, false, ex.Message));
            }
        }
        return rows;
    }

    /// <summary>
    /// The first bundle whose cartridge id is <paramref name="cartridgeId"/>, or null. Bundles whose
    /// document has no readable header are passed over.
    /// </summary>
    public static Bundle? Find(IEnumerable<Bundle> bundles, string cartridgeId)
    {
        foreach (var bundle in bundles)
        {
            CartridgeHeader header;
            try { header = CartridgeJson.ReadHeader(bundle.Doc, bundle.Name); }
            catch (Exception) { continue; }
            if (header.Cartridge.Id == cartridgeId) return bundle;
        }
        return null;
    }
}
