using System;
using System.IO;
using System.Text.Json.Serialization;

namespace InstrumentStudio.Core.Library
{
    /// <summary>
    /// What a catalog document is, which decides where it can run.
    /// </summary>
    public enum CatalogKind
    {
        /// <summary>A Lua panel.</summary>
        Panel,

        /// <summary>A data product.</summary>
        AircraftData,

        /// <summary>An instrument package.</summary>
        Instrument,
    }

    /// <summary>
    /// One document as the storefront catalog describes it, plus where, if anywhere,
    /// this machine has it on disk.
    /// </summary>
    /// <remarks>
    /// The catalog drops fields its own older builds do not know about, so these are read
    /// tolerantly: anything missing means "the catalog does not say", never "false".
    /// </remarks>
    public sealed class CatalogItem : System.ComponentModel.INotifyPropertyChanged
    {
        private bool _customDatarefs;
        private string? _previewPath;

        public CatalogKind Kind { get; set; }

        // Catalog fields, named exactly as the manifest spells them.

        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Type { get; set; } = "";
        public string Author { get; set; } = "";
        public string Aircraft { get; set; } = "";
        public string Description { get; set; } = "";
        public bool Premium { get; set; }
        public decimal Price { get; set; }
        public string Currency { get; set; } = "USD";
        public int PrefWidth { get; set; } = 400;
        public int PrefHeight { get; set; } = 400;

        /// <summary>The package universal id, for data and avionics packages.</summary>
        public string Uuid { get; set; } = "";
        public bool ComingSoon { get; set; }
        public string SupersededBy { get; set; } = "";
        public string SupersededNote { get; set; } = "";
        public string DataUuid { get; set; } = "";
        public string DataProduct { get; set; } = "";
        public string? StoreId { get; set; }

        // Fields the catalog adds later, tolerated as missing (see the class doc).

        [JsonIgnore]
        public bool HasCustomDatarefs
        {
            get { return _customDatarefs; }
            set
            {
                if (_customDatarefs == value)
                {
                    return;
                }

                _customDatarefs = value;
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(HasCustomDatarefs)));
            }
        }

        // Set by the dialog when it fetches the picture, null until then.
        public string? PreviewPath
        {
            get { return _previewPath; }
            set
            {
                if (_previewPath == value)
                {
                    return;
                }

                _previewPath = value;
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(PreviewPath)));
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        public string? StoreUrl { get; set; }

        /// <summary>The aircraft-data capability flags, if the catalog says.</summary>
        public bool? DataNav { get; set; }

        public bool? DataCycle { get; set; }
        public bool? DataMap { get; set; }
        public bool? DataObstacles { get; set; }
        public bool? DataTerrain { get; set; }

        // Superseding, derived once per installed set (Library.Superseded), so every
        // surface shows one consistent answer instead of re-deriving its own.

        [JsonIgnore]
        public bool IsSuperseded => !string.IsNullOrEmpty(SupersededBy);

        /// <summary>The installed row this one is replaced by, to point the user at it.</summary>
        [JsonIgnore]
        public CatalogItem? SupersededTarget { get; private set; }

        /// <summary>The hover explanation, naming the replacement when there is one.</summary>
        [JsonIgnore]
        public string? SupersededTip { get; private set; }

        /// <summary>Full opacity when live, dimmed when superseded. Row style binds this,
        /// so the library shows the distinction instead of only counting it.</summary>
        [JsonIgnore]
        public double RowOpacity => IsSuperseded ? 0.45 : 1.0;

        /// <summary>Always present, so the library tree never shows the platform's
        /// "(No tooltip)" fallback on a row without a catalog explanation.</summary>
        [JsonIgnore]
        public string RowTip => SupersededTip is { } tip ? $"{Name}\n{tip}" : Name;

        internal void SetSuperseded(CatalogItem? target, string? tip)
        {
            if (ReferenceEquals(SupersededTarget, target) && SupersededTip == tip)
            {
                return;
            }
            SupersededTarget = target;
            SupersededTip = tip;
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(RowTip)));
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(RowOpacity)));
        }

        // Local state. Null path means "in the catalog, not on this machine". The path may
        // be a folder, because a folder install is supported. Never substitute a package
        // path for a folder path.

        public string? LocalPath { get; set; }

        /// <summary>
        /// What kind of thing the row points at: the store, a folder, a package or a
        /// sealed package.
        /// </summary>
        public CatalogSource Source => SourceOf(LocalPath);

        /// <summary>
        /// Classifies a path by its extension. A folder carries no extension, so anything
        /// that is not a known package is a folder.
        /// </summary>
        public static CatalogSource SourceOf(string? path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return CatalogSource.Store;
            }

            string extension = System.IO.Path.GetExtension(path.TrimEnd('\\', '/'));
            if (extension.Equals(".sisx", StringComparison.OrdinalIgnoreCase))
            {
                return CatalogSource.Sealed;
            }
            if (extension.Equals(".siff", StringComparison.OrdinalIgnoreCase)
                || extension.Equals(".zip", StringComparison.OrdinalIgnoreCase))
            {
                return CatalogSource.Packed;
            }
            return CatalogSource.Folder;
        }

        /// <summary>The browse line: where this row stands, as far as this machine knows.</summary>
        public string StatusLabel
        {
            get
            {
                if (ComingSoon)
                {
                    return "Coming soon";
                }
                if (LocalPath is null)
                {
                    return Premium ? "In the store, not purchased" : "In the store, not downloaded";
                }
                return "Installed";
            }
        }

        /// <summary>
        /// The short price slot the browse list shows, the way the storefront speaks it:
        /// "Free" / "Premium" / a dollar amount, or "Coming soon".
        /// </summary>
        public string ShortPrice
        {
            get
            {
                if (ComingSoon)
                {
                    return "Coming soon";
                }
                return Premium ? (Price > 0 ? $"${Price:0.00}" : "Premium") : "Free";
            }
        }

        public string PriceLabel
        {
            get
            {
                if (ComingSoon)
                {
                    return "Coming soon";
                }
                return Premium ? (Price > 0 ? $"{Price:0.00} {Currency}" : "Premium") : "Free";
            }
        }
    }
}
