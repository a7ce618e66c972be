using System.Text.Json;
using InstrumentStudio.Core.Library;
using InstrumentStudio.Ui;

namespace SimulationPanel.Desktop.ViewModels;

/// <summary>The instrument library: the packages found on disk, plus what the cached store catalog lists.</summary>
public sealed class LibraryService
{
    public List<CatalogItem> Items { get; } = new();

    /// <summary>Add every instrument package under <paramref name="root"/>.</summary>
    public void ScanInstruments(string? root)
    {
        if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root)) return;
        LibraryFolders.Scan([root], Items);
    }

    /// <summary>Fold in the store catalog's items this machine does not already have.</summary>
    public void MergeStoreCatalog(string storeCatalog)
    {
        if (!File.Exists(storeCatalog)) return;
        var listed = JsonSerializer.Deserialize<List<CatalogItem>>(File.ReadAllText(storeCatalog),
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new();
        foreach (var item in listed)
        {
            bool have = Items.Any(i => (item.Uuid.Length > 0 && i.Uuid == item.Uuid)
                                       || (item.StoreId != null && i.StoreId == item.StoreId)
                                       || (item.Id.Length > 0 && i.Id == item.Id));
            if (!have) Items.Add(item);
        }
    }
}
