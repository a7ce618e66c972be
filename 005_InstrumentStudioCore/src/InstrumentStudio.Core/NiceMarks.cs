/*
 * Outlines dial, switch and button nodes on the canvas, mapping scene coordinates onto the
 * destination rectangle with separate horizontal and vertical scales. Draw skips removed, hidden
 * or sub-pixel nodes and other kinds, clears NiceAssigned when NiceHub reports the node
 * superseded, and then asks Marked whether to stroke it.
 */
using System;
using SkiaSharp;

namespace InstrumentStudio.Core;

/// <summary>NICE authoring marks, painted on the editor canvas over the panel's own drawing:
/// a yellow ring around dials, a rounded rectangle around switches and buttons.</summary>
public static class NiceMarks
{
    /// <summary>Whether a node wears a NICE mark.</summary>
    public static bool Marked(SceneNode node, bool showAvailable)
        => NiceHub.Draws(node) || (showAvailable && NiceHub.MatchesShape(node));

    public static void Draw(SKCanvas canvas, SceneGraph scene, SKRect dest, bool showAvailable)
    {
        if (scene.Width < 1 || scene.Height < 1 || dest.Width < 1 || dest.Height < 1) return;
        // Scene 200 wide drawn into a 400-wide dest gives sx = 2.
        float sx = dest.Width / scene.Width, sy = dest.Height / scene.Height;
        foreach (SceneNode node in scene.Nodes)
        {
            if (node.Removed || !node.Visible || node.W < 1 || node.H < 1) continue;
            if (node.Kind is not ("dial" or "switch" or "button")) continue;
            if (NiceHub.Superseded(node)) node.NiceAssigned = false;
            if (!Marked(node, showAvailable)) continue;
            float cx = dest.Left + (node.X + node.W / 2f) * sx;
            float cy = dest.Top + (node.Y + node.H / 2f) * sy;
            // Half the larger scaled side: a 20×10 node at scale 2 gives r = 20.
            float r = MathF.Max(node.W * sx, node.H * sy) / 2f;
            // Stroke is at least 4; at scale 2 it becomes 6.
            float s = MathF.Max(4f, 3f * MathF.Max(sx, sy));
            using SKPaint paint = new()
            {
                Color = new SKColor(0xFF, 0xD6, 0x00, 0xE6),   // NICE's own yellow
                IsAntialias = true,
                Style = SKPaintStyle.Stroke,
                StrokeWidth = s,
            };
            // Shrinking by half the stroke keeps the ring inside r, never below 2.
            if (node.Kind == "dial")
                canvas.DrawCircle(cx, cy, MathF.Max(2f, r - s / 2f), paint);
            else
            {
                float l = dest.Left + node.X * sx, t = dest.Top + node.Y * sy;
                canvas.DrawRoundRect(new SKRect(l + 2, t + 2, l + node.W * sx - 2, t + node.H * sy - 2),
                    6, 6, paint);
            }
        }
    }
}
