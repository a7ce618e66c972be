using Avalonia.Controls;

namespace InstrumentStudio.Desktop.Views
{
    /// <summary>
    /// The tooltip of the node under the pointer on an instrument's picture: shown at once while the
    /// pointer is over a node that has one, and taken away when it leaves.
    /// </summary>
    public static class NodeTooltip
    {
        public static void Apply(Control target, string? text)
        {
            if (string.IsNullOrEmpty(text))
            {
                if (ToolTip.GetTip(target) == null) return;
                ToolTip.SetIsOpen(target, false);
                ToolTip.SetTip(target, null);
                return;
            }
            if (ToolTip.GetTip(target) as string == text) return;
            ToolTip.SetTip(target, text);
            ToolTip.SetIsOpen(target, true);
        }
    }
}
