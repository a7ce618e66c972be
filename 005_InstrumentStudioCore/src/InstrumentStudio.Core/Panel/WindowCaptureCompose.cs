using SkiaSharp;

namespace InstrumentStudio.Core.Panel;

/// <summary>
/// Puts a window capture on a panel canvas: the last frame its slot received, cropped as the
/// layer says, stretched over the layer's rectangle in panel pixels.
/// </summary>
public static class WindowCaptureCompose
{
    /// <summary>Draw one capture; nothing when it is parked or no frame has arrived yet.</summary>
    public static void DrawOne(SKCanvas canvas, WindowCaptureLayer layer)
    {
        if (layer.Parked || string.IsNullOrEmpty(layer.Id)) return;
        var dest = SKRect.Create((float)layer.X, (float)layer.Y, (float)layer.Width, (float)layer.Height);
        PopoutCaptureHub.Slot(layer.Id).Draw(canvas, dest, layer.CropLeft, layer.CropTop, layer.CropRight, layer.CropBottom);
    }
}
