using System;
using System.Collections.Generic;
using System.Linq;

namespace InstrumentStudio.Core.Aviation;

/// <summary>
/// A PRODUCT is one data set as it appears to the pilot — "charts", "GNS430", "Sandell" —
/// built from one or more panels. Panel is the PACKAGING unit (one sealed .sislic each);
/// product is what the customer TALKS about: one purchase, one unlock, one name.
///   panel    = one data package with its own seal
///   product  = one customer-facing data set — the list of panels that make it up
///   kind     = the stable identifier of a product (never a display name)
/// A seal binds on the product's HOME panel (SealInstrument).
/// </summary>
public static class DataProducts
{
    /// <summary>One customer-facing data set and the panels that make it up.</summary>
    public sealed record Product(string Kind, string SealInstrument, IReadOnlyList<string> Panels);

    /// <summary>
    /// The products Instrument Studio knows, in display order (home panel first).
    /// </summary>
    public static readonly IReadOnlyList<Product> All = new[]
    {
        new Product("sandell", "99465b16-3b3c-4a0e-9826-924494a418d9", new[] { "99465b16-3b3c-4a0e-9826-924494a418d9", "171d800a-e811-40b9-ac8c-770bffefa7f2", "ef62aa25-8166-441e-ba81-82f72cdbfd30" }),
        new Product("charts", "fa42cea3-b9c1-41ee-8be7-69bc76a339e2", new[] { "fa42cea3-b9c1-41ee-8be7-69bc76a339e2", "d7dda7ff-ebb2-454e-84da-1568df731397" }),
        new Product("gns430", "76e7801a-5f2d-4a13-9e65-f552229b05ac", new[] { "76e7801a-5f2d-4a13-9e65-f552229b05ac" }),
    };

    /// <summary>The canonical (lower-cased) kind, or "" when unknown. Case and padding never matter.</summary>
    public static string Clean(string raw)
    {
        var k = (raw ?? "").Trim().ToLowerInvariant();
        return ByKind(k) is not null ? k : "";
    }

    public static Product? ByKind(string kind)
    {
        var k = (kind ?? "").Trim();
        if (k.Length == 0) return null;
        foreach (var p in All)
            if (string.Equals(p.Kind, k, StringComparison.OrdinalIgnoreCase)) return p;
        return null;
    }

    /// <summary>The product whose panel set includes this panel id (the first of All that lists it).</summary>
    public static Product? For(string? id)
    {
        if (string.IsNullOrWhiteSpace(id)) return null;
        string want = id.Trim();   // never key on untrimmed registry text (see Canonical)
        foreach (var p in All)
            if (p.Panels.Any(x => string.Equals(x, want, StringComparison.OrdinalIgnoreCase))) return p;
        return null;
    }

    /// <summary>
    /// The product's known panel casing for an id — null when the id is not one of its panels.
    /// The match compares OrdinalIgnoreCase; the result is the spelling stored in Panels.
    /// </summary>
    public static string? Canonical(string? id)
    {
        var p = For(id);
        if (p is null || string.IsNullOrWhiteSpace(id)) return null;
        string want = id.Trim();
        foreach (string w in p.Panels)
            if (string.Equals(w, want, StringComparison.OrdinalIgnoreCase)) return w;  // the exact spelling inside Panels
        return null;
    }

    /// <summary>
    /// Do these two panels belong to the same customer product?
    /// False for unknown ids.
    /// </summary>
    public static bool SameProduct(string? a, string? b)
    {
        var pa = For(a);
        var pb = For(b);
        return pa is not null && pb is not null && string.Equals(pa.Kind, pb.Kind, StringComparison.Ordinal);
    }

    /// <summary>
    /// The identifiers an entitlement must cover for this panel to open: the published id, the
    /// home panel its seal binds to (of the published id's product, else of the panel's), and the
    /// panel itself. Blank ids are skipped and each identifier appears once (compared
    /// OrdinalIgnoreCase), trimmed but otherwise in the spelling first given.
    /// </summary>
    public static IReadOnlyList<string> EntitlementInstruments(string? published, string panel)
    {
        var seen = new List<string>();
        void add(string? s)
        {
            if (string.IsNullOrWhiteSpace(s)) return;
            string raw = s.Trim();
            if (seen.Any(x => string.Equals(x, raw, StringComparison.OrdinalIgnoreCase))) return;
            seen.Add(raw);   // the identifier exactly as given — never the product's "first" casing
        }
        add(published);
        var pr = For(published) ?? For(panel);
        if (pr is not null) add(pr.SealInstrument);
        add(panel);
        return seen;
    }
}
