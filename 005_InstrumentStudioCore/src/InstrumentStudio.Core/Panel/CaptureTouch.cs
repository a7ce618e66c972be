using System;
using System.Collections.Generic;
using System.Linq;

namespace InstrumentStudio.Core.Panel
{
    /// <summary>Hit testing on a panel's stack of instruments and window pictures, and
    /// mapping a panel point on a window picture to the captured window's coordinates.</summary>
    public static class CaptureTouch
    {
        /// <summary>The topmost piece under a panel point: whether it is a capture, its id,
        /// and for a capture the window coordinate under the point.</summary>
        public readonly record struct Hit(bool Capture, string Id, double WindowX, double WindowY);

        /// <summary>The top layer whose rect holds a panel coordinate, with the window-space
        /// coordinate of that point when the answer is a window-picture layer.</summary>
        public static bool TryTop(IReadOnlyList<PanelInstrument> instruments, IReadOnlyList<WindowCaptureLayer> captures,
            double panelX, double panelY, out Hit hit)
        {
            hit = default;
            var stack = PanelStack.Order(instruments, captures);
            for (int i = stack.Count - 1; i >= 0; i--)
            {
                var piece = stack[i];
                if (piece.Capture)
                {
                    var layer = captures.FirstOrDefault(c => c.Id == piece.Id);
                    if (layer != null && Inside(layer.X, layer.Y, layer.Width, layer.Height, panelX, panelY))
                    {
                        if (!TryMap(layer, panelX, panelY, layer.SourceWidth, layer.SourceHeight,
                                out var windowX, out var windowY))
                            windowX = windowY = 0;
                        hit = new Hit(true, layer.Id, windowX, windowY);
                        return true;
                    }
                }
                else
                {
                    var instrument = instruments.FirstOrDefault(n => n.InstanceId == piece.Id);
                    if (instrument != null && Inside(instrument.X, instrument.Y, instrument.Width, instrument.Height, panelX, panelY))
                    {
                        hit = new Hit(false, instrument.InstanceId, 0, 0);
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>The window coordinate a panel point on a capture layer lands on, through
        /// the layer's crop of the source.</summary>
        public static bool TryMap(WindowCaptureLayer layer, double panelX, double panelY,
            int sourceWidth, int sourceHeight, out double windowX, out double windowY)
        {
            windowX = windowY = 0;
            if (layer.Width <= 0 || layer.Height <= 0 || sourceWidth < 1 || sourceHeight < 1) return false;
            if (!Inside(layer.X, layer.Y, layer.Width, layer.Height, panelX, panelY))
                return false;
            var crop = WindowCaptureCrop.Rect(sourceWidth, sourceHeight,
                layer.CropLeft, layer.CropTop,
                layer.CropRight, layer.CropBottom);
            if (crop.IsEmpty) return false;
            double u = (panelX - layer.X) / layer.Width;
            double v = (panelY - layer.Y) / layer.Height;
            windowX = crop.Left + u * crop.Width;
            windowY = crop.Top + v * crop.Height;
            return true;
        }

        /// <summary>A window coordinate as a client coordinate: rounded, shifted up by the
        /// top inset, never above the client's top edge.</summary>
        public static (int x, int y) Client(double windowX, double windowY, int topInset)
        {
            int y = (int)Math.Round(windowY) - Math.Max(0, topInset);
            return ((int)Math.Round(windowX), Math.Max(0, y));
        }

        static bool Inside(double x, double y, double w, double h, double px, double py)
            => w > 0 && h > 0 && px >= x && py >= y && px < x + w && py < y + h;
    }
}
