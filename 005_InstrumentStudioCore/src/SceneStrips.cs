/*
 * Holds the mutable state of one scene element: geometry, text styling, bitmaps, scripted
 * callbacks and animation targets, with SceneAnim carrying per-property animation settings. All
 * fields are public and unvalidated, so the code that writes them is responsible for keeping them
 * consistent.
 */
using SkiaSharp;
using InstrumentStudio.Core.Scripting;

namespace InstrumentStudio.Core;

public sealed class SceneNode
{
    /// <summary>
    /// Kind is required, so every object initializer must set it.
    /// </summary>
    public required string Kind { get; init; }
    public bool Visible = true;
    public float X, Y, W, H, Rotation;
    public string Text = "";
    public string Fill = "#ffffff";
    public string Background = "";
    public int FontSize = 14;
    public string Align = "left";
    public string VAlign = "top";
    public string FontFamily = "";
    public string NiceKey = "";
    public string NiceScope = "";
    /// <summary>
    /// Frames has no setter, so callers fill or clear this one list in place rather than replacing
    /// it.
    /// </summary>
    public List<SKBitmap> Frames { get; } = new();
    public int Z;
    public bool Bold;
    public float Opacity = 1f;
    public float LetterSpacing;
    public SKBitmap? Image;
    public SKBitmap? PressedImage;
    public SKBitmap? RestImage;
    public bool NiceAssigned;

    // Scene-graph state. Anchors and targets are NaN until set; the editable properties above may
    // lag behind a target while an effect is animating.
    public float AnchorX = float.NaN;
    public float AnchorY = float.NaN;
    public float TargetX = float.NaN;
    public float TargetY = float.NaN;
    public float TargetW = float.NaN;
    public float TargetH = float.NaN;
    public float TargetRotation = float.NaN;
    public float TargetOpacity = float.NaN;
    public float RotationEnd;
    /// <summary>
    /// Until assigned, each animation is the struct default: Log false and Speed 0.
    /// </summary>
    public SceneAnim MoveAnim;
    public SceneAnim RotateAnim;
    public SceneAnim OpacityAnim;
    public double Carot;
    public SKRect? Viewport;
    public SKPath? Shape;
    public bool StripHorizontal;

    /// <summary>Items to show at once. One is the plain strip behaviour.</summary>
    public int VisibleItems = 1;
    public float ItemW, ItemH;
    public double Acceleration = 1.0;
    public long NiceTick;
    public double ClickRotate;
    public bool Removed;
    public string? Tooltip;
    public DynValue? ValueCallback;
    public DynValue? Pressed;
    public DynValue? Released;
    public DynValue? Turn;
    public int SwitchPosition;

    /// <summary>
    /// With no anchor set, the pivot is the node's centre; for example X=10 and W=20 give PivotX
    /// 20.
    /// </summary>
    public float PivotX => float.IsNaN(AnchorX) ? X + W / 2f : AnchorX;
    public float PivotY => float.IsNaN(AnchorY) ? Y + H / 2f : AnchorY;

    public SKBitmap? CanvasBitmap;
    public int CanvasVersion;
    public object? Tag;
}

/// <summary>Resolved animation for one property.</summary>
public readonly record struct SceneAnim(bool Log, double Speed);
