using InstrumentStudio.Core.App;

namespace InstrumentStudio.Core.Panel;

/// <summary>The small pure parts of the screen-capture dialog, kept off the windows so they can be run in
/// any environment. Choosing part of the window is a preset: the whole window, the window without its title
/// strip, or a dragged band.</summary>
public static class CaptureCrop
{
    /// <summary>The default title strip height, for source windows captured before its height was remembered
    /// with the layer.</summary>
    public static int TitleBarPixels { get; set; } = 32;

    /// <summary>Where the title strip ends inside the captured frame, scaled from the window's height to the
    /// frame's and kept inside the frame.</summary>
    public static int TitleInFrame(int topInset, int windowHeight, int frameHeight)
    {
        if (topInset <= 0 || frameHeight < 1) return 0;
        if (windowHeight < 1) return Math.Clamp(topInset, 0, frameHeight - 1);
        return Math.Clamp((int)Math.Round(topInset * (double)frameHeight / windowHeight), 0, frameHeight - 1);
    }

    public const string Whole = "whole";
    public const string TitleBar = "title";
    public const string Band = "band";

    /// <summary>Whether the crop button means anything. A band is only real once the two corners are a
    /// rectangle; whole and title are always actionable.</summary>
    public static bool NextEnabled(string mode, int bandLeft, int bandTop, int bandRight, int bandBottom)
        => mode != Band || (bandRight > bandLeft && bandBottom > bandTop);

    /// <summary>Set the crop for the chosen preset: whole clears the crop, title strips the top the given
    /// number of pixels, and band becomes the rectangle that was dragged, clamped to the captured window.</summary>
    public static void Apply(WindowCaptureLayer layer, string mode,
        int sourceWidth, int sourceHeight, int titlePixels, int bandLeft, int bandTop, int bandRight, int bandBottom)
    {
        layer.CropLeft = 0; layer.CropTop = 0; layer.CropRight = 0; layer.CropBottom = 0;
        if (mode == TitleBar)
        {
            layer.CropTop = Math.Clamp(titlePixels, 0, Math.Max(0, sourceHeight - 1));
            return;
        }
        if (mode == Band && sourceWidth > 0 && sourceHeight > 0)
        {
            int left = Math.Clamp(Math.Min(bandLeft, bandRight), 0, sourceWidth - 1);
            int top = Math.Clamp(Math.Min(bandTop, bandBottom), 0, sourceHeight - 1);
            int right = Math.Clamp(Math.Max(bandLeft, bandRight), left + 1, sourceWidth);
            int bottom = Math.Clamp(Math.Max(bandTop, bandBottom), top + 1, sourceHeight);
            layer.CropLeft = left; layer.CropTop = top; layer.CropRight = sourceWidth - right; layer.CropBottom = sourceHeight - bottom;
        }
    }

    /// <summary>The size a capture is placed at, for the size hint. One definition, in the one place that
    /// computes the crop's effect, so the dialog cannot call it one size while the layer is another.</summary>
    public static (int width, int height) PlacedSize(int sourceWidth, int sourceHeight,
        int cropLeft, int cropTop, int cropRight, int cropBottom)
    {
        SkiaSharp.SKRectI rectangle = WindowCaptureCrop.Rect(Math.Max(0, sourceWidth),
            Math.Max(0, sourceHeight), cropLeft, cropTop, cropRight, cropBottom);
        int width = rectangle.Width, height = rectangle.Height;
        if (width < 1 || height < 1) return (480, 320);
        // Fit inside 480 by 320, but never scale up past the cropped source.
        double factor = Math.Min(480.0 / width, 320.0 / height);
        if (factor > 1) factor = 1;
        return (Math.Max(40, (int)Math.Round(width * factor)), Math.Max(40, (int)Math.Round(height * factor)));
    }
}

/// <summary>What a tier may do with a captured window. Saving one needs a paid tier; placing, capturing and
/// playing are open to every tier.</summary>
public static class CaptureEntitlement
{
    public static bool CanSave(StudioTier tier) => tier >= StudioTier.Builder;
    public static bool CanPlace(StudioTier tier) => true;
    public static bool CanCapture(StudioTier tier) => true;
    public static bool CanPlay(StudioTier tier) => true;
}

/// <summary>The capture-dialog actions, kept free of windows so a test can run every branch. Forgetting a
/// capture and taking it off the panel are different acts, and each has its own prompt.</summary>
public static class CaptureActions
{
    /// <summary>Keep a window in the capture list if it is not there yet. When not allowed, nothing happens
    /// and false is returned.</summary>
    public static bool KeepNamed(ICollection<WindowCaptureLayer> captures, WindowCaptureLayer layer, bool allowed)
    {
        if (!allowed) return false;
        if (!captures.Contains(layer)) captures.Add(layer);
        return true;
    }

    public static string RemoveSourcePrompt(string name)
        => "Remove \"" + (string.IsNullOrWhiteSpace(name) ? "this capture" : name.Trim())
           + "\" from Screen captures? A copy on the panel is removed too.";

    public static string UnplacePrompt(string name)
        => "Take \"" + (string.IsNullOrWhiteSpace(name) ? "this capture" : name.Trim())
           + "\" off the panel? It stays in Screen captures.";

    public static string SelectionHeading(string name)
        => (string.IsNullOrWhiteSpace(name) ? "Screen capture" : name.Trim()) + ": size and position";

    /// <summary>Remove a kept window from the capture list.</summary>
    public static bool Forget(ICollection<WindowCaptureLayer> captures, WindowCaptureLayer layer)
        => captures.Remove(layer);

    public static void Unplace(WindowCaptureLayer layer) => layer.Parked = true;

    /// <summary>Put a captured window on the panel at the given position and stacking number. When not
    /// allowed, nothing changes and false is returned.</summary>
    public static bool Place(WindowCaptureLayer layer, double x, double y, bool allowed, int z = 0)
    {
        if (!allowed) return false;
        layer.Parked = false;
        // Placing always brings the window in front of the instruments.
        layer.BehindInstruments = false;
        layer.X = x;
        layer.Y = y;
        layer.Z = z;
        return true;
    }
}
