using System.Linq;

namespace InstrumentStudio.Core.Panel;

/// <summary>
/// Fits a panel's instruments and window captures into an area: one uniform
/// scale for the whole layout, centred, on whole pixels. Instruments keep at
/// least 40 px per side, captures at least 1.
/// </summary>
public static class LayoutScale
{
    /// <summary>False when there is nothing to fit or the area or layout has no size.</summary>
    public static bool Fit(IList<PanelInstrument> instruments, IList<WindowCaptureLayer> captures, double areaW, double areaH)
    {
        var boxes = new List<(double Left, double Top, double Right, double Bottom)>();
        foreach (var instrument in instruments)
            boxes.Add((instrument.X, instrument.Y, instrument.X + instrument.Width, instrument.Y + instrument.Height));
        foreach (var capture in captures)
            boxes.Add((capture.X, capture.Y, capture.X + capture.Width, capture.Y + capture.Height));
        if (boxes.Count == 0 || areaW <= 0 || areaH <= 0) return false;

        var left = boxes.Min(b => b.Left);
        var top = boxes.Min(b => b.Top);
        var width = boxes.Max(b => b.Right) - left;
        var height = boxes.Max(b => b.Bottom) - top;
        if (width <= 0 || height <= 0) return false;

        var scale = Math.Min(areaW / width, areaH / height);
        var offsetX = (areaW - width * scale) / 2;
        var offsetY = (areaH - height * scale) / 2;

        foreach (var instrument in instruments)
        {
            instrument.X = Math.Floor(offsetX + (instrument.X - left) * scale);
            instrument.Y = Math.Floor(offsetY + (instrument.Y - top) * scale);
            instrument.Width = Math.Max(40, Math.Floor(instrument.Width * scale));
            instrument.Height = Math.Max(40, Math.Floor(instrument.Height * scale));
        }
        foreach (var capture in captures)
        {
            capture.X = Math.Floor(offsetX + (capture.X - left) * scale);
            capture.Y = Math.Floor(offsetY + (capture.Y - top) * scale);
            capture.Width = Math.Max(1, Math.Floor(capture.Width * scale));
            capture.Height = Math.Max(1, Math.Floor(capture.Height * scale));
        }
        return true;
    }
}
