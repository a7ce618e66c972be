/*
 * Holds the latest captured frame, its status and its counters for one capture, with every access
 * under one lock. Publish stores its own copy of each incoming bitmap, so the caller keeps its
 * bitmap. Draw and CopyPreview read that stored copy. Frames counts frames published, Arrived
 * counts "arrived" marks, and Dropped counts frames replaced before they were ever drawn.
 */
using System;
using SkiaSharp;

namespace InstrumentStudio.Core.Panel;


public sealed class PopoutSlot : IDisposable
{
    readonly object _gate = new();

    private SKBitmap? _bitmap;
    /// <summary>
    /// Whether the current bitmap has been drawn at least once; Publish uses it to count Dropped.
    /// </summary>
    private bool _drawn;
    public int Dropped { get; private set; }
    public long Frames { get; private set; }
    public long Arrived { get; private set; }
    public double LastCopyMs { get; private set; }
    public long LastUtcTicks { get; private set; }
    public bool StopRequested { get; private set; }

    public string Status { get; private set; } = "empty";
    public string Detail { get; private set; } = "";
    public string Stage { get; private set; } = "idle";

    internal CaptureTraceGate Trace { get; } = new();

    public void Mark(string stage, string detail = "")
    {
        lock (_gate)
        {
            // Each "try-start" resets the counters so statistics describe only the current
            // attempt.
            if (stage == "try-start")
            {
                Frames = 0;
                Arrived = 0;
                Dropped = 0;
                LastCopyMs = 0;
                LastUtcTicks = 0;
            }

            Stage = stage;
            if (stage == "arrived") Arrived++;
            // An empty detail keeps the previous Detail.
            if (detail.Length > 0) Detail = detail;
        }
    }

    public void RequestStop()
    {
        lock (_gate) StopRequested = true;
    }

    public void ClearStop()
    {
        lock (_gate) StopRequested = false;
    }

    public bool HasFrame { get { lock (_gate) return _bitmap != null; } }

    public void ClearPicture()
    {
        lock (_gate)
        {
            _bitmap?.Dispose();
            _bitmap = null;
        }
    }

    public void SetStatus(string status, string detail)
    {
        lock (_gate)
        {
            Status = status;
            Detail = detail;
        }
    }

    public void Publish(SKBitmap bitmap, double copyMs)
    {
        SKBitmap copy;
        // If the copy throws or returns null, the frame is ignored and no state changes.
        try { copy = bitmap.Copy(); }
        catch { return; }
        if (copy == null) return;

        lock (_gate)
        {
            // For example, publish, publish, then draw gives Dropped 1, because the first frame
            // was never drawn.
            if (_bitmap != null && !_drawn) Dropped++;
            _bitmap?.Dispose();
            _bitmap = copy;
            _drawn = false;
            Frames++;
            LastCopyMs = copyMs;
            LastUtcTicks = DateTime.UtcNow.Ticks;
            Status = "live";
            Detail = "";
        }
    }

    public SKBitmap? CopyPreview()
    {
        lock (_gate)
        {
            if (_bitmap == null) return null;
            // The caller owns and must dispose the returned copy.
            return _bitmap.Copy();
        }
    }

    public void Draw(SKCanvas canvas, SKRect dest, int cropLeft, int cropTop, int cropRight, int cropBottom)
    {
        lock (_gate)
        {
            // Returns without drawing when there is no frame, the target is under 1 pixel, or the
            // crop leaves an empty source; only an actual draw sets _drawn.
            if (_bitmap == null || dest.Width < 1 || dest.Height < 1) return;
            var src = WindowCaptureCrop.Rect(_bitmap.Width, _bitmap.Height, cropLeft, cropTop, cropRight, cropBottom);
            if (src.IsEmpty) return;
            _drawn = true;
            canvas.DrawBitmap(_bitmap, src, dest);
        }
    }

    public void NoteStale(TimeSpan after)
    {
        lock (_gate)
        {
            // Only a live slot with a timestamp can turn stale. For example, with a 500 ms
            // threshold and the last frame 600 ms old, the status becomes stale; the next Publish
            // sets it back to live.
            if (Status != "live" || LastUtcTicks == 0) return;
            if (DateTime.UtcNow.Ticks - LastUtcTicks > after.Ticks) Status = "stale";
        }
    }

    public (string Status, string Detail, long Frames, int Dropped, double LastCopyMs, string Stage, long Arrived) Read()
    {
        // Returns all fields from a single locked read so they agree with each other.
        lock (_gate) return (Status, Detail, Frames, Dropped, LastCopyMs, Stage, Arrived);
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _bitmap?.Dispose();
            _bitmap = null;
        }
    }
}
