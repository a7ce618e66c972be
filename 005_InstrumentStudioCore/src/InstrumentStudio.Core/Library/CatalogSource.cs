namespace InstrumentStudio.Core.Library
{
    /// <summary>
    /// What a catalog row points at, as <see cref="CatalogItem.SourceOf"/> reads it from the
    /// local path.
    /// </summary>
    public enum CatalogSource
    {
        /// <summary>In the catalog only, not on this machine.</summary>
        Store,

        /// <summary>An instrument folder.</summary>
        Folder,

        /// <summary>A packed instrument (.siff / .zip).</summary>
        Packed,

        /// <summary>A packaged and protected package (.sisx).</summary>
        Sealed,
    }
}
