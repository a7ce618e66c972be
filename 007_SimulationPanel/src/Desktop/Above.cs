using Avalonia.Controls;
using SimulationPanel.Desktop.Views;

namespace SimulationPanel.Desktop;

public static class AbovePanels
{
    public static void Prepare(Window window)
    {
        window.Topmost = true;
        window.Opened += (_, _) => { window.Activate(); window.Topmost = false; window.Topmost = true; };
    }

    // While a dialog is up, the panels Yield picks step down from topmost; disposing the
    // result puts them back on top.
    public static IDisposable Hold()
    {
        var panels = PanelRunWindow.Panels.All.ToList();
        var raised = InstrumentStudio.Core.Panel.PairWindowLayer.Yield(panels.Select(p => p.Topmost).ToList());
        for (var i = 0; i < panels.Count; i++)
            if (raised[i]) try { panels[i].Topmost = false; } catch { }
        return new Restorer(panels, raised);
    }

    private sealed class Restorer(List<PanelRunWindow> panels, bool[] saved) : IDisposable
    {
        private bool _done;

        public void Dispose()
        {
            if (_done) return;
            _done = true;
            for (var i = 0; i < panels.Count && i < saved.Length; i++)
                try { panels[i].Topmost = saved[i]; } catch { }
        }
    }

    // The window a modal answer should come forward for — never a panel that is not there to
    // answer in.
    public static Window? OwnerFor(Window fallback)
    {
        var panel = PanelRunWindow.Running;
        return panel is { IsVisible: true } ? panel : fallback;
    }
}
