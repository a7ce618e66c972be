using System;
using System.Collections.Generic;
using System.Linq;
using InstrumentStudio.Core.Library;

namespace InstrumentStudio.Core.Library
{
    /// <summary>Free, premium, or either.</summary>
    public enum PriceBand
    {
        Any,
        Free,
        Premium,
    }

    /// <summary>
    /// A catalog query: name fragment, author, price band, kind and source. Pure, so the
    /// screens and the tests use the same engine instead of each filtering their own way.
    /// </summary>
    public sealed class CatalogFilter
    {
        public string NameFragment { get; set; } = "";
        public string Author { get; set; } = "";
        public PriceBand Band { get; set; }
        public CatalogKind? Kind { get; set; }
        public CatalogSource? Source { get; set; }
        public bool ShowSuperseded { get; set; }
    }

    /// <summary>
    /// The user's own removed-from-library set: rows only HIDDEN, never deleted. Keys are
    /// the install's identity (universal id when present, else path) stored as one
    /// readable settings line; reset returns every row.
    /// </summary>
    public static class LibraryHide
    {
        public const string Key = "hiddenLibrary";

        public static void RaiseChanged() => Changed?.Invoke();

        /// <summary>The toggle backing the hidden rows; set it, then raise Changed.</summary>
        public static bool ShowHidden { get; set; }

        /// <summary>The set changed, whether from this or another screen; refresh then.</summary>
        public static event Action? Changed;

        public static string IdOf(CatalogItem item) =>
            !string.IsNullOrWhiteSpace(item.Uuid) ? "uuid:" + item.Uuid.Trim()
            : !string.IsNullOrWhiteSpace(item.LocalPath) ? "path:" + item.LocalPath.Trim()
            : "";

        public static bool IsHidden(CatalogItem item)
        {
            string id = IdOf(item);
            return id.Length > 0 && Load().Contains(id);
        }

        public static void Hide(CatalogItem item) => Change(item, true);

        public static void Show(CatalogItem item) => Change(item, false);

        private static void Change(CatalogItem item, bool hide)
        {
            string id = IdOf(item);
            if (id.Length == 0)
            {
                return;
            }

            var set = Load();
            if (hide) set.Add(id); else set.Remove(id);
            VeltevikSettings.SetString(Key, set.Count == 0 ? null : string.Join('\n', set.OrderBy(s => s, StringComparer.Ordinal)));
            Changed?.Invoke();
        }

        private static HashSet<string> Load()
        {
            string? text = VeltevikSettings.GetString(Key);
            var set = new HashSet<string>(StringComparer.Ordinal);
            if (string.IsNullOrWhiteSpace(text))
            {
                return set;
            }

            foreach (string line in text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                set.Add(line);
            }

            return set;
        }
    }

    public static class CatalogQuery
    {
        /// <summary>The distinct, non-empty authors in a listing, alphabetised.</summary>
        public static IReadOnlyList<string> Authors(IEnumerable<CatalogItem> items) =>
            items.Select(i => i.Author?.Trim() ?? "")
                 .Where(a => a.Length > 0)
                 .Distinct(StringComparer.OrdinalIgnoreCase)
                 .OrderBy(a => a, StringComparer.OrdinalIgnoreCase)
                 .ToList();

        public static IEnumerable<CatalogItem> Apply(IEnumerable<CatalogItem> items, CatalogFilter filter)
        {
            // Superseded rows leave the default view; the explicit toggle shows them, dimmed
            // with what replaces them. Hidden rows (the user's own cleanup) leave the same
            // way, behind the same kind of toggle.
            var annotated = items as IReadOnlyCollection<CatalogItem> ?? items.ToList();
            Library.Superseded.Annotate(annotated);
            IEnumerable<CatalogItem> query = annotated;
            if (!filter.ShowSuperseded)
            {
                query = query.Where(i => !i.IsSuperseded);
            }

            if (!LibraryHide.ShowHidden)
            {
                query = query.Where(i => !LibraryHide.IsHidden(i));
            }

            if (!string.IsNullOrWhiteSpace(filter.NameFragment))
            {
                string f = filter.NameFragment.Trim();
                query = query.Where(i => Contains(i.Name, f) || Contains(i.Type, f)
                    || Contains(i.Aircraft, f) || Contains(i.Description, f));
            }

            if (!string.IsNullOrWhiteSpace(filter.Author))
            {
                query = query.Where(i => Contains(i.Author, filter.Author.Trim()));
            }

            query = filter.Band switch
            {
                PriceBand.Free => query.Where(i => !i.Premium && !i.ComingSoon),
                PriceBand.Premium => query.Where(i => i.Premium && !i.ComingSoon),
                _ => query,
            };

            if (filter.Kind is { } kind)
            {
                query = query.Where(i => i.Kind == kind);
            }

            if (filter.Source is { } source)
            {
                query = query.Where(i => i.Source == source);
            }

            // Panels before data products, then by name: the order the manager lists them in.
            return query.OrderBy(i => i.Kind).ThenBy(i => i.Name, StringComparer.OrdinalIgnoreCase);
        }

        private static bool Contains(string hay, string needle) =>
            hay.Contains(needle, StringComparison.OrdinalIgnoreCase);
    }
}
