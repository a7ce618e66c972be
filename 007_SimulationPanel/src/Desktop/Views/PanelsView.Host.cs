using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;

namespace SimulationPanel.Desktop.Views
{
    // What a host window (Studio's Panels tab) calls on the view it embeds.
    public partial class PanelsView
    {
        private bool _hostCloseApproved;

        /// <summary>Scan the repo samples and the library folders again.</summary>
        public void ReloadLibraries() => LoadAllLibraries();

        /// <summary>Takes the view's own menu out, so the host shows its items in its menu bar.</summary>
        public List<MenuItem> DetachMenu()
        {
            var items = PanelMenu.Items.OfType<MenuItem>().ToList();
            PanelMenu.Items.Clear();
            RootDock.Children.Remove(PanelMenu);
            return items;
        }

        /// <summary>The host shows the simulator link itself.</summary>
        public void HideHostedSimLink() => SimLink.IsVisible = false;

        /// <summary>Closing the host asks about unsaved panel changes first; Cancel keeps it open.</summary>
        public void AttachUnsavedPrompt(Window host)
        {
            host.Closing += async (_, e) =>
            {
                if (_hostCloseApproved || !IsDirty) return;
                e.Cancel = true;
                if (!await ConfirmDiscardAsync()) return;
                _hostCloseApproved = true;
                host.Close();
            };
        }

        /// <summary>A key the host window received while this view is on screen.</summary>
        public void HandleHostKey(KeyEventArgs e) => OnWindowKey(this, e);
    }
}
