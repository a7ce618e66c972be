using System.Diagnostics;
using System.Text.Json;

namespace InstrumentStudio.Core;

/// <summary>
/// The store - ONE source of truth for the storefront address. Every store reach in the
/// app reads it: product pages, one-item checkout links, and opening them.
/// </summary>
public static class StoreLinks
{
    /// <summary>The storefront.</summary>
    public const string Home = "https://store.cydemex.com/";

    /// <summary>Product ids of the data subscriptions.</summary>
    public const string DataYearId = "data-year";
    public const string DataCycleId = "data-cycle";

    /// <summary>A product's store page (?add=); the storefront itself for a blank id.</summary>
    public static string Pack(string packageId) =>
        string.IsNullOrWhiteSpace(packageId) ? Home
        : Home + "?add=" + Uri.EscapeDataString(packageId.Trim());

    public static string DataYear => Home + "?add=" + DataYearId;

    /// <summary>/buy/{id} one-item checkout.</summary>
    public static string Checkout(string productId) =>
        Home + "buy/" + Uri.EscapeDataString((productId ?? "").Trim());

    public static string DataYearCheckout => Checkout(DataYearId);
    public static string DataCycleCheckout => Checkout(DataCycleId);

    /// <summary>The given URL when it is a store checkout link; otherwise the fallback.</summary>
    public static string CheckoutOr(string url, string fallback) =>
        IsCheckout(url) ? url : fallback;

    public static bool IsCheckout(string url) =>
        !string.IsNullOrWhiteSpace(url)
        && url.StartsWith(Home, StringComparison.OrdinalIgnoreCase)
        && url.Contains("/buy/", StringComparison.OrdinalIgnoreCase);

    /// <summary>The opening seam: UI launch paths go through Open(); tests inject a
    /// recorder here (nothing launches from tests).</summary>
    public static Action<string>? Opener { get; set; }

    /// <summary>Opens a URL in the OS default handler through Opener - or, with none
    /// injected, Process.Start - and reports whether it worked. No UI: callers show
    /// their own fallback text when this returns false.</summary>
    public static bool Open(string url)
    {
        try
        {
            var opener = Opener;
            if (opener is not null) { opener(url); return true; }
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            return true;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception
            or InvalidOperationException or PlatformNotSupportedException) { return false; }
    }
}

/// <summary>
/// The small product catalog the store faces read: id/name/price/comingSoon/grant cycle/
/// instrument/packages/files.
/// </summary>
public static class StoreProducts
{
    /// <summary>One catalog entry. Instrument is the instrument id a panel matches;
    /// Instruments, when set, names the instrument each package rides in (a bundle).</summary>
    public sealed record Product(
        string Id,
        string Name,
        decimal Price,
        bool ComingSoon,
        bool GrantCycle,
        string Instrument,
        IReadOnlyList<string> Packages,
        IReadOnlyList<string> Files,
        // null = every package rides `instrument`.
        IReadOnlyDictionary<string, string>? Instruments = null)
    {
        /// <summary>Whether the product may be sold: not coming soon, a price on it, and an
        /// instrument for it - for a bundle, one for every package.</summary>
        public bool ForSale => !ComingSoon
            && Price > 0
            && (GrantCycle
                ? !string.IsNullOrEmpty(Instrument)
                : Packages.Count > 0
                    && (Instruments is null
                        ? !string.IsNullOrEmpty(Instrument)
                        : Packages.All(id => Instruments.TryGetValue(id, out var v) && !string.IsNullOrEmpty(v))));
    }

    /// <summary>The products and their package assignments.</summary>
    public static readonly IReadOnlyList<Product> Instruments = new Product[]
    {
        new("ex5000c", "Avidyne EX5000C", 50, false, GrantCycle: true,
            "fa42cea3-b9c1-41ee-8be7-69bc76a339e2",
            new[] { "a476d026fd434d809f381a1043be6de7", "e44ebb4a886046a48cebd697e1d72ff7", "e149bf295c94455eba8aa21ab08b223a" },
            new[] { "EX5000C.sisx" }),
        new("sn3308", "Sandel SN3308", 49, false, GrantCycle: false,
            "99465b16-3b3c-4a0e-9826-924494a418d9",
            new[] { "e984c54c1ed54741a9e7462cfc57740b", "e8c4a77c58904ec19dd9af5d56971243", "68c471578a51407e8bd539932854bcfc" },
            new[] { "SN3308.sisx" }),
        new("gns430", "Garmin GNS 430", 49, false, GrantCycle: true,
            "76e7801a-5f2d-4a13-9e65-f552229b05ac",
            new[] { "e5452be2ecfa4b4ab29479fcb4fce718" },
            new[] { "GNS430.sisx" }),
        new("stec55x", "S-TEC 55X autopilot", 35, false, GrantCycle: false,
            "dc375c6f-d5e2-4cad-829d-fbebba2539ec",
            new[] { "ace7e70dfe8746e980d591c853a9e652" },
            new[] { "STEC55X.sisx" }),
        new("st360", "S-TEC ST-360 altitude preselect", 10, true, GrantCycle: false,
            "357fea43-0ed4-4c21-8eaf-6bcf87c92976",
            new[] { "a6294163ef05475482674265fca38e00" },
            new[] { "ST360.sisx" }),
        // The bundle: the 55X and the ST-360 together, each package riding its own instrument.
        new("stec55x-st360", "S-TEC 55X and ST-360", 49, false, GrantCycle: false,
            null,
            new[] { "ace7e70dfe8746e980d591c853a9e652",
                    "a6294163ef05475482674265fca38e00" },
            new[] { "STEC55X.sisx", "ST360.sisx" },
            new Dictionary<string, string> { ["ace7e70dfe8746e980d591c853a9e652"] = "dc375c6f-d5e2-4cad-829d-fbebba2539ec",
                                             ["a6294163ef05475482674265fca38e00"] = "357fea43-0ed4-4c21-8eaf-6bcf87c92976" }),
        new("gma340", "Garmin GMA 340 audio panel", 25, false, GrantCycle: false,
            "ea982642-52de-45cd-82fc-fa17c5f82b35",
            new[] { "ae5a73d7fd7740f8b16f0c66608ea669" },
            new[] { "GMA340.sisx" }),
    };

    /// <summary>Finds a catalog product by its id (case-insensitive).</summary>
    public static Product? Find(string id) =>
        Instruments.FirstOrDefault(p => string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>Matches a panel to its product - by instrument id, then by file name,
    /// then by name. Null when no match: the panel reads as free.</summary>
    public static Product? Match(string name, string? uuid, string? path)
    {
        if (!string.IsNullOrWhiteSpace(uuid))
        {
            var trimmed = uuid.Trim();
            Product? byUuid = Instruments.FirstOrDefault(p => string.Equals(p.Instrument,
                trimmed, StringComparison.OrdinalIgnoreCase));
            if (byUuid is not null) return byUuid;
        }
        if (!string.IsNullOrWhiteSpace(path))
        {
            var file = Path.GetFileName(path);
            Product? byFile = Instruments.FirstOrDefault(p =>
                p.Files.Any(f => string.Equals(f, file, StringComparison.OrdinalIgnoreCase)));
            if (byFile is not null) return byFile;
        }
        return string.IsNullOrWhiteSpace(name) ? null
            : Instruments.FirstOrDefault(p => NameHits(name, p.Name));
    }

    /// <summary>Write a panel's catalog fields from the match (no-op when unmatched).
    /// A product not for sale reads as coming soon, with its price cleared.</summary>
    public static void Apply(Library.CatalogItem item)
    {
        Product? product = Match(item.Name, item.Uuid, item.LocalPath) ?? Match(item.Type, null, null);
        if (product is null) return;
        item.ComingSoon = !product.ForSale;
        if (item.ComingSoon)
            item.Price = 0;
    }

    /// <summary>The matching rule: case-insensitive; both sides at least 6 characters;
    /// equal, one the other's leading phrase, or the item name inside the product name
    /// as a whole phrase at word breaks.</summary>
    public static bool NameHits(string item, string product)
    {
        var literal = (item ?? "").Trim();
        var name    = (product ?? "").Trim();
        if (literal.Length < 6 || name.Length < 6) return false;
        if (string.Equals(literal, name, StringComparison.OrdinalIgnoreCase)) return true;
        if (name.StartsWith(literal + " ", StringComparison.OrdinalIgnoreCase)
            || literal.StartsWith(name + " ", StringComparison.OrdinalIgnoreCase)) return true;
        // The whole-phrase rule: the name contains the literal at a word break.
        return (" " + name + " ").Contains(" " + literal + " ", StringComparison.OrdinalIgnoreCase);
    }

}
