using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using InstrumentStudio.Core.Library;
using InstrumentStudio.Core.Panel;

namespace SimulationPanel.Desktop.ViewModels;

/// <summary>The panel being edited, together with the instrument library and its filter.</summary>
public sealed class PanelViewModel
{
    public LibraryService Library { get; } = new();
    public CatalogFilter Filter { get; } = new();
    public PanelDocument Document { get; set; } = new() { Name = "New panel", Author = "Simulation Instruments" };
    public List<CatalogItem> Visible { get; private set; } = new();
    public string Status { get; set; } = "Filter the library, then add an instrument to the panel.";
    public PanelInstrument? Selected { get; set; }

    /// <summary>Scan the bundled / installed instruments and fold in the cached store catalog.</summary>
    public void LoadLibrary(string? instrumentsRoot, string storeCatalog)
    {
        Library.Items.Clear();
        Library.ScanInstruments(instrumentsRoot);
        Library.MergeStoreCatalog(storeCatalog);
        ApplyFilter();
    }

    /// <summary>Recompute the visible list from the current filter.</summary>
    public void ApplyFilter() => Visible = CatalogQuery.Apply(Library.Items, Filter).ToList();

    /// <summary>Add an instrument to the panel. An installed panel opens as the new panel.</summary>
    public void AddToPanel(CatalogItem item)
    {
        // An installed panel whose file exists on disk opens as the new panel. A panel that is
        // not installed has no file, so there is nothing to open and we say so.
        if (item.Kind == CatalogKind.Panel && item.LocalPath is { } pdef && PanelDocumentIO.IsPanelFile(pdef))
        {
            Document = PanelDocumentIO.Load(pdef);
            Status = "Opened panel " + Document.Name;
            return;
        }
        if (item.Kind == CatalogKind.Panel && item.LocalPath == null)
        {
            Status = $"Premium {item.Kind.ToString().ToLowerInvariant()} “{item.Name}” — store checkout is not live yet.";
            return;
        }
        var inst = new PanelInstrument
        {
            Uuid = item.Uuid, PackagePath = item.LocalPath, StoreId = item.StoreId,
            X = 20 + Document.Instruments.Count * 24, Y = 20 + Document.Instruments.Count * 24,
            Width = item.PrefWidth <= 0 ? 400 : item.PrefWidth, Height = item.PrefHeight <= 0 ? 400 : item.PrefHeight,
            NativeWidth = item.PrefWidth, NativeHeight = item.PrefHeight,
            Z = Document.Instruments.Count,
        };
        Document.Instruments.Add(inst);
        Selected = inst;
        Status = "Placed " + item.Name;
    }

    public void RemoveSelected()
    {
        if (Selected == null) return;
        Document.Instruments.Remove(Selected);
        Selected = Document.Instruments.LastOrDefault();
    }
}
