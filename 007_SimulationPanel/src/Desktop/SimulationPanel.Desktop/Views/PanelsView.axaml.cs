using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using InstrumentStudio.Core.Library;
using InstrumentStudio.Core.Panel;
using InstrumentStudio.Core.Samples;

namespace SimulationPanel.Desktop.Views;

public partial class PanelsView : UserControl
{
    private sealed record Step(string Layout, string? Doc = null, string? Path = null, string? Saved = null);

    private sealed class RestoreWindows(List<(Window Win, WindowState State, bool RunPaused)> prior) : IDisposable
    {
        public void Dispose()
        {
            // Put every window back the way it was, in the order recorded.
            foreach (var (win, state, runPaused) in prior)
                BringBack(win, state, runPaused);
        }
    }

    private static class PathCmp
    {
        public static bool SamePathOrFalse(string a, string b)
        {
            try
            {
                return SampleInstaller.SamePath(a, b);
            }
            catch
            {
                return false;
            }
        }
    }

    // A dropped panel file opens in place of the current one, once the user agrees to
    // discard unsaved changes.
    private async void OnWindowDrop(object? s, DragEventArgs e)
    {
        var dropped = e.Handled ? null : DroppedPanel(e);
        if (dropped != null)
        {
            e.Handled = true;
            if (await ConfirmDiscardAsync()) OpenPanelFile(dropped);
            DesignCanvas.Focus();
        }
    }

    private async void OnDragDrop(object? _, DragEventArgs e)
    {
        // A port, from the Captures pane.
        if (e.Data.Get(CaptureDragFormat) is string capDrag)
        {
            e.Handled = true;
            _ = PlaceCapture(capDrag, e.GetPosition(DesignCanvas));
            return;
        }
        // A nested panel drag carries the panel's path, not a library id: fold its instruments in.
        if (e.Data.Get(PanelDragFormat) is string pdrag && File.Exists(pdrag))
        {
            e.Handled = true;
            ImportPanelInstruments(pdrag);
            DesignCanvas.Focus();
            return;
        }
        // A panel file dropped from a file manager is folded in the same way.
        if (DroppedPanel(e) is { } panelDrop)
        {
            e.Handled = true;
            ImportPanelInstruments(panelDrop);
            DesignCanvas.Focus();
            return;
        }
        var id = e.Data.Get(LibraryFormat) as string;
        if (id == null) return;
        if (_vm.Library.Items.FirstOrDefault(i => i.Id == id) is not CatalogItem item) return;
        PlaceFromLibrary(item, e.GetPosition(DesignCanvas));
    }
}
