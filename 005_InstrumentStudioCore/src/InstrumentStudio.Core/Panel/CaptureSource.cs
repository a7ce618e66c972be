using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace InstrumentStudio.Core.Panel
{
    /// <summary>How a window-picture layer keeps bonding to the window it mirrors once that
    /// window starts and stops being there.
    ///
    /// The source remembers the window's process, class, size, monitor and place, uses them
    /// to bind, and otherwise stays empty: a vanished window shows the panel footprint empty
    /// rather than the last frame forever.</summary>
    public static class CaptureSource
    {
        /// <summary>How much better a rebind candidate must score before rebinding away from a
        /// window that still exists.</summary>
        public const int SwitchMargin = 30;

        /// <summary>What a capture whose source is gone draws instead of a frame.</summary>
        public static string WaitingText(string? name)
            => "Waiting for " + (string.IsNullOrWhiteSpace(name) ? "the window" : name!.Trim()) + "…";

        /// <summary>The one-line description of a capture: the waiting text, the status
        /// detail for ambiguous, minimized or unavailable sources, or the layer's name.</summary>
        public static string Label(WindowCaptureLayer layer, string status, string detail)
        {
            if (status == "waiting") return WaitingText(layer.Name);
            if ((status == "ambiguous" || status == "minimized" || status == "unavailable")
                && !string.IsNullOrWhiteSpace(detail))
                return detail;
            return string.IsNullOrWhiteSpace(layer.Name) ? "Screen capture" : layer.Name;
        }

        /// <summary>Record the window a layer just attached to, and make it own its pick.</summary>
        public static void Remember(WindowCaptureLayer layer, WindowSight sight, IReadOnlyList<WindowSight> windows)
        {
            layer.Title = sight.Title ?? "";
            layer.ProcessName = sight.ProcessName ?? "";
            layer.ClassName = sight.ClassName ?? "";
            layer.SourceWidth = sight.Width;
            layer.SourceHeight = sight.Height;
            layer.SourceMonitor = sight.Monitor ?? "";
            layer.SourceX = sight.ScreenX;
            layer.SourceY = sight.ScreenY;
            var pool = Candidates(windows, layer).ToList();
            layer.SourceOrdinal = Ordinal(sight, pool);
            layer.LiveHandle = sight.Handle;
            layer.ChoiceAsked = true;
            layer.SeenOthers.Clear();
        }

        /// <summary>Find the window a layer should keep or has begun to bond to. Missing never
        /// binds elsewhere; ambiguous and minimized are reported rather than treated as a
        /// missing window. A live handle is kept unless a clearly stronger match exists.</summary>
        public static WindowBindKind Resolve(IReadOnlyList<WindowSight> windows, WindowCaptureLayer layer,
                                             out WindowSight? sight)
            => Resolve(windows, layer, out sight, out _);

        /// <summary>Same decision, and the winning score alongside it; for an ambiguous
        /// result the score is the top score among the candidates.</summary>
        public static WindowBindKind Resolve(IReadOnlyList<WindowSight> windows, WindowCaptureLayer layer,
                                             out WindowSight? sight, out int score)
        {
            sight = null; score = 0;
            WindowSight? live = layer.LiveHandle != 0
                ? windows.FirstOrDefault(w => w.Handle == layer.LiveHandle) : null;
            if (live == null) layer.LiveHandle = 0;
            bool waiting = live == null;
            // While waiting, windows already seen belonging to others are left out.
            var pool = Candidates(windows, layer)
                .Where(w => !waiting || !layer.SeenOthers.Contains(w.Handle)).ToList();
            if (pool.Count == 0)
            {
                return WindowBindKind.Missing;
            }
            var scored = pool.Select(w => (Sight: w, Score: StableScore(layer, w)))
                             .OrderByDescending(x => x.Score)
                             .ThenBy(x => x.Sight.Handle)
                             .ToList();
            int top = scored[0].Score;
            var top_set = scored.Where(x => x.Score == top).ToList();
            if (live != null)
            {
                // Switching off a window that still exists demands a clear margin.
                int liveScore = StableScore(layer, live);
                var best = top_set[0];
                if (best.Sight.Handle != live.Handle && top_set.Count == 1
                    && best.Score - liveScore >= SwitchMargin && Strong(best.Score))
                {
                    sight = best.Sight; score = best.Score;
                    return WindowBindKind.Unique;
                }
                // A tie among other windows that excludes the bound one is ambiguous;
                // otherwise the bound window keeps the capture.
                if (top_set.Count > 1 && top_set.All(w => w.Sight.Handle != live.Handle))
                {
                    score = top;
                    return WindowBindKind.Ambiguous;
                }
                sight = live; score = liveScore;
                return live.Minimized ? WindowBindKind.Minimized : WindowBindKind.Unique;
            }
            if (top_set.Count != 1) { score = top; return WindowBindKind.Ambiguous; }
            // Among several candidates, only a strong match may bind.
            if (pool.Count > 1 && !Strong(top)) { score = top; return WindowBindKind.Ambiguous; }
            sight = top_set[0].Sight; score = top;
            return sight.Minimized ? WindowBindKind.Minimized : WindowBindKind.Unique;
        }

        /// <summary>How recognisably the same window a candidate is. Title is deliberately
        /// absent; aspect, size, the saved monitor and the saved place each add to the score
        /// of a window that already matches process and class.</summary>
        public static int StableScore(WindowCaptureLayer layer, WindowSight window)
        {
            int stable = 100; // the remembered process and class
            if (layer.SourceWidth > 0 && layer.SourceHeight > 0 && window.Width > 0 && window.Height > 0)
            {
                double savedAspect = (double)layer.SourceWidth / layer.SourceHeight;
                double windowAspect = (double)window.Width / window.Height;
                double aspectScale = Math.Max(savedAspect, windowAspect);
                if (aspectScale > 0 && Math.Abs(savedAspect - windowAspect) / aspectScale <= 0.08) stable += 20;
                if (Near(layer.SourceWidth, window.Width)
                    && Near(layer.SourceHeight, window.Height)) stable += 40;
            }
            // The saved monitor by name.
            if (!string.IsNullOrWhiteSpace(layer.SourceMonitor) && Same(layer.SourceMonitor, window.Monitor)) stable += SwitchMargin;
            if (layer.SourceWidth > 0 || layer.SourceX != 0 || layer.SourceY != 0)
            {
                if (System.Math.Abs(layer.SourceX - window.ScreenX) <= 80 &&
                    System.Math.Abs(layer.SourceY - window.ScreenY) <= 80) stable += 40;
            }
            return stable;
        }

        /// <summary>Every candidate's handle and score on one line, blocked ones marked,
        /// cut to 240 characters.</summary>
        public static string ScoreLine(WindowCaptureLayer layer, IReadOnlyList<WindowSight> windows)
        {
            var line = string.Join(" ", Candidates(windows, layer)
                .Select(w => w.Handle + "=" + StableScore(layer, w) + (layer.SeenOthers.Contains(w.Handle) ? " blocked" : "")));
            return line.Length > 240 ? line[..240] : line;
        }

        /// <summary>Every matching window other than the layer's current handle is recorded as
        /// belonging to someone else.</summary>
        public static void NoteOthers(WindowCaptureLayer layer, IReadOnlyList<WindowSight> windows)
        {
            if (layer.LiveHandle == 0) return;
            foreach (var w in Candidates(windows, layer))
                if (w.Handle != 0 && w.Handle != layer.LiveHandle) layer.SeenOthers.Add(w.Handle);
        }

        /// <summary>The window's position in the ordered pool, or -1 when it is not in it.</summary>
        public static int Ordinal(WindowSight sight, IReadOnlyList<WindowSight> pool)
        {
            var ordered = Order(pool);
            for (int i = 0; i < ordered.Count; i++)
            {
                if (sight.Handle != 0 && ordered[i].Handle == sight.Handle) return i;
            }

            return -1;
        }

        public static List<WindowSight> Order(IEnumerable<WindowSight> windows)
            => windows.OrderBy(w => w.Monitor ?? "", StringComparer.OrdinalIgnoreCase)
                      .ThenBy(w => w.ScreenY).ThenBy(w => w.ScreenX)
                      .ThenBy(w => w.Handle).ToList();

        /// <summary>The picture's aspect: the cropped source size when known, otherwise the
        /// layer's own rectangle, otherwise 1.</summary>
        public static double PictureAspect(WindowCaptureLayer layer)
        {
            int sourceWidth = layer.SourceWidth - layer.CropLeft - layer.CropRight;
            int sourceHeight = layer.SourceHeight - layer.CropTop - layer.CropBottom;
            if (sourceWidth > 0 && sourceHeight > 0) return (double)sourceWidth / sourceHeight;
            if (!(layer.Height > 0)) return 1;
            return layer.Width / layer.Height;
        }

        /// <summary>The edit-time aspect lock: keep the picture's ratio by deriving the OTHER
        /// dimension. Result is at least 40 on each axis.</summary>
        public static (double width, double height) LockAspect(double width, double height, double aspect, bool editedWidth)
        {
            width = Math.Max(40, width); height = Math.Max(40, height);
            if (aspect <= 0) return (width, height);
            if (editedWidth) height = Math.Max(40, Math.Round(width / aspect));
            else width = Math.Max(40, Math.Round(height * aspect));
            return (width, height);
        }

        static bool Strong(int stable) => stable >= 140;

        /// <summary>What the class key may consider equal — never what is displayed or saved.
        /// Drops the per-process token of WinForms class names, and reduces the MFC (Afx:),
        /// ATL (ATL:) and HwndWrapper families, whose tails change per run, to their prefix.</summary>
        public static string NormalizeClass(string? name)
        {
            if (string.IsNullOrWhiteSpace(name)) return "";
            var trimmed = name.Trim();
            var a = System.Text.RegularExpressions.Regex.Replace(trimmed,
                @"WindowsForms10\.(\w+)\.(\d+)\.app\.[0-9a-fA-F.]+(?:_r\d+_ad\d+)?",
                @"WindowsForms10.$1.$2.app", RegexOptions.IgnoreCase);
            if (!string.Equals(a, trimmed, StringComparison.Ordinal)) return a;
            foreach (var (prefix, keep, comparison) in new[]
                     {
                         ("Afx:", "Afx:", StringComparison.OrdinalIgnoreCase),
                         ("ATL:", "ATL:", StringComparison.OrdinalIgnoreCase),
                         ("HwndWrapper[", "HwndWrapper", StringComparison.Ordinal)
                     })
            {
                if (trimmed.StartsWith(prefix, comparison)) return keep;
            }

            return trimmed;
        }

        static bool ClassMatches(string? saved, string? now)
        {
            // An empty remembered class means the only trustable identity was the process
            // name, which the caller has already required to match.
            if (string.IsNullOrWhiteSpace(saved)) return true;

            return Same(NormalizeClass(saved), NormalizeClass(now));
        }

        /// <summary>Whether a window stands within 80 pixels of the layer's saved place.</summary>
        public static bool AtSavedPlace(WindowCaptureLayer layer, WindowSight window)
            => (layer.SourceWidth > 0 || layer.SourceX != 0 || layer.SourceY != 0)
               && Math.Abs(layer.SourceX - window.ScreenX) <= 80
               && Math.Abs(layer.SourceY - window.ScreenY) <= 80;

        /// <summary>First-poll answer for windows that predate the panel: every matching window
        /// not at the saved place is recorded as belonging to someone else.</summary>
        public static void SeedStartup(WindowCaptureLayer layer, IReadOnlyList<WindowSight> windows)
        {
            if (layer.StartupSeeded || layer.LiveHandle != 0) return;
            layer.StartupSeeded = true;
            foreach (var w in Candidates(windows, layer))
            {
                if (w.Handle != 0 && !AtSavedPlace(layer, w)) layer.SeenOthers.Add(w.Handle);
            }
        }

        static IEnumerable<WindowSight> Candidates(IReadOnlyList<WindowSight> windows, WindowCaptureLayer layer)
        {
            // Nothing remembered means no window to bind.
            if (string.IsNullOrWhiteSpace(layer.ProcessName) && string.IsNullOrWhiteSpace(layer.ClassName)) yield break;
            foreach (var w in windows)
            {
                if (!string.IsNullOrWhiteSpace(layer.ProcessName) && !Same(layer.ProcessName, w.ProcessName)) continue;
                if (ClassMatches(layer.ClassName, w.ClassName)) yield return w;
            }
        }

        static bool Near(int saved, int now)
        {
            var tolerance = Math.Max(48, (int)Math.Round(Math.Max(saved, now) * 0.12));

            return Math.Abs(saved - now) <= tolerance;
        }

        static bool Same(string? a, string? b) =>
            string.Equals(a ?? "", b ?? "", StringComparison.OrdinalIgnoreCase);
    }
}
