using System;
using System.Collections.Generic;
using System.Linq;
using SkiaSharp;

namespace InstrumentStudio.Core.Panel
{
    /// <summary>Which window pictures changed since the last tick. A capture whose slot
    /// took a new frame or changed status since it was last seen gives its rectangle as
    /// dirty, so the panel redraws it.</summary>
    public sealed class CaptureFrameWatch
    {
        readonly Dictionary<string, (long Frames, string Status)> _seen = new(StringComparer.Ordinal);

        /// <summary>Forget captures no longer on the panel, so one that returns is drawn
        /// afresh.</summary>
        public void NoteAdopted(IReadOnlyList<WindowCaptureLayer> captures)
        {
            var ids = captures.Select(c => c.Id).ToHashSet(StringComparer.Ordinal);
            foreach (var id in _seen.Keys.Where(id => !ids.Contains(id)).ToList()) _seen.Remove(id);
        }

        /// <summary>Add the panel rectangle of every placed capture whose picture changed.</summary>
        public void Collect(IReadOnlyList<WindowCaptureLayer> captures, List<SKRectI> dirty)
        {
            foreach (var layer in captures)
            {
                if (layer.Parked || string.IsNullOrEmpty(layer.Id)) continue;
                var info = PopoutCaptureHub.Slot(layer.Id).Read();
                var now = (info.Frames, info.Status);
                if (_seen.TryGetValue(layer.Id, out var before) && before == now) continue;
                _seen[layer.Id] = now;
                var rect = new SKRectI((int)Math.Floor(layer.X), (int)Math.Floor(layer.Y),
                    (int)Math.Ceiling(layer.X + layer.Width), (int)Math.Ceiling(layer.Y + layer.Height));
                if (!rect.IsEmpty) dirty.Add(rect);
            }
        }
    }
}
