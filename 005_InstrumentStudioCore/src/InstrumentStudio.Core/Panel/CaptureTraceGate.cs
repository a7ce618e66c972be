/*
 * Decides, per window, which capture stages reach the trace file and whether each is forced to
 * disk. CaptureTrace.Mark calls Accept for every stage it receives and passes the current UTC
 * ticks. Accept updates the counters and the last stage and detail, then chooses one path in a
 * fixed order: faults, then resize notes, then lifecycle stages, then frames in the detailed head,
 * then the once-a-second aggregate. A "try-start" clears the counters, and it or "capture-started"
 * reopens the detailed head, so each session starts with a fresh head.
 */
using System;
using System.Globalization;

namespace InstrumentStudio.Core.Panel
{
    /// <summary>
    /// Keeps the capture trace small enough to read and cheap enough to leave on,
    /// without hiding what a failing session did.
    /// </summary>
    /// <remarks>
    /// Every visible moment is counted and kept as the current in-memory state, but a run
    /// that always works adds only its detailed head, the rare lifecycle lines and a
    /// once-a-second aggregate. Faults and resize notes are written too, at most once a
    /// second each.
    /// </remarks>
    public sealed class CaptureTraceGate
    {
        /// <summary>
        /// Only "try-start" clears these counters. A "capture-started" reopens the detailed head
        /// but keeps counting.
        /// </summary>
        public long Arrived { get; private set; }
        public long Published { get; private set; }
        public long Empty { get; private set; }
        public long CopyFailed { get; private set; }
        public string LastStage { get; private set; } = "idle";
        public string LastDetail { get; private set; } = "";

        /// <summary>
        /// Tick stamps of the last written fault, resize note and aggregate. Each throttle compares
        /// the new event's ticks only against its own stamp.
        /// </summary>
        private long _lastAggregate = long.MinValue;
        private long _lastFault = long.MinValue;
        private long _lastResize = long.MinValue;
        /// <summary>
        /// Arrivals written in detail since the head was last reopened. While _emitFrame stays
        /// true, the copy-begin, published and try-get-empty stages after a detailed arrival are
        /// written too.
        /// </summary>
        private int _detailed;
        private bool _emitFrame;
        private int _resizeNotes;

        /// <returns>True when this event should reach the file.</returns>
        public bool Accept(
            string stage,
            string detail,
            long utcTicks,
            out bool forceDisk,
            out string? line)
        {
            bool firstFrame = stage is "try-start" or "capture-started";
            if (firstFrame)
            {
                _detailed = 0;
            }
            if (string.Equals(stage, "try-start", StringComparison.Ordinal))
            {
                Arrived = 0;
                Published = 0;
                Empty = 0;
                CopyFailed = 0;
            }

            // An empty detail keeps the previous one, so a bare stage still reports the latest
            // detail. Line breaks are flattened so that each record stays on one line.
            if (detail.Length > 0)
            {
                LastDetail = detail.Replace('\r', ' ').Replace('\n', ' ');
            }
            LastStage = stage;

            switch (stage)
            {
                case "arrived":
                    Arrived++;
                    // With DetailFrames at 8, arrivals one to eight each open the detailed path.
                    // The ninth clears _emitFrame and stamps _lastAggregate.
                    if (_detailed < CaptureTrace.DetailFrames)
                    {
                        _detailed++;
                        _emitFrame = true;
                    }
                    else
                    {
                        if (_emitFrame)
                        {
                            // The first frame past the detailed head opens the once-a-second
                            // window instead of bypassing it, so the head reads "detailed
                            // frames, then aggregates".
                            _lastAggregate = utcTicks;
                        }
                        _emitFrame = false;
                    }
                    break;
                case "published":
                    Published++;
                    break;
                case "try-get-empty":
                    Empty++;
                    break;
            }

            // Both stages share the CopyFailed count. The first is always written. A later one is
            // written only if a full AggregateEvery (10,000,000 ticks) has passed since the last
            // written one. A fault at 0.3 s after that is dropped from the file but still counted
            // in the aggregate.
            if (stage is "fault" or "copy-failed")
            {
                CopyFailed++;
                if (CopyFailed > 1 && utcTicks - _lastFault < CaptureTrace.AggregateEvery.Ticks)
                {
                    forceDisk = false;
                    line = null;
                    return false;
                }
                _lastFault = utcTicks;
                forceDisk = true;
                line = FormatOne(stage, LastDetail);
                return true;
            }

            // Resize notes use the same one-per-second rule with their own counter and stamp,
            // which no stage resets.
            if (stage is "recreate-failed" or "recreate-off-thread")
            {
                _resizeNotes++;
                if (_resizeNotes > 1 && utcTicks - _lastResize < CaptureTrace.AggregateEvery.Ticks)
                {
                    forceDisk = false;
                    line = null;
                    return false;
                }
                _lastResize = utcTicks;
                forceDisk = true;
                line = FormatOne(stage, LastDetail);
                return true;
            }

            // Lifecycle stages skip every throttle and are flushed durably.
            if (IsLowRateLifecycle(stage))
            {
                forceDisk = true;
                line = FormatOne(stage, LastDetail);
                return true;
            }

            bool detailedFrame =
                _emitFrame
                && (stage == "arrived"
                    || stage == "copy-begin"
                    || stage == "published"
                    || stage == "try-get-empty");
            // Detailed frames are written without a durable flush, so the head stays cheap.
            if (detailedFrame)
            {
                forceDisk = false;
                line = FormatOne(stage, LastDetail);
                return true;
            }

            // Any other stage lands here. It is written only as an aggregate line, at most once
            // per AggregateEvery, and the stage itself is folded into the counts.
            if (utcTicks - _lastAggregate < CaptureTrace.AggregateEvery.Ticks)
            {
                forceDisk = false;
                line = null;
                return false;
            }
            _lastAggregate = utcTicks;
            forceDisk = false;
            line =
                "aggregate arrived=" + Arrived
                + " published=" + Published
                + " empty=" + Empty
                + " copyFailed=" + CopyFailed
                + " stage=" + LastStage + (LastDetail.Length > 0 ? " " + LastDetail : "");
            return true;
        }

        /// <summary>Rare events that must stay attributable on a healthy run, so each is
        /// written and durably flushed as it happens rather than folded into the
        /// once-a-second aggregate.</summary>
        private static bool IsLowRateLifecycle(string stage)
        {
            return stage switch
            {
                "start-failed" or "capture-started"
                    or "try-start" or "copy-clipped" or "ambiguous"
                    or "release-off-thread" or "multithread-failed" or "multithread-on"
                    or "multithread-off" or "owner-thread" or "arrived-ignored"
                    or "winrt-device" or "device-create"
                    or "border-unavailable" or "border-hide" or "border-hidden" or "border-hide-failed"
                    or "wizard-thread" or "factory-get" or "factory-ok" or "pool-create"
                    or "reattached" or "item-resolve-before" or "item-resolve-after"
                    or "create-for-window" or "device-abi-before" or "item-closed-before"
                    or "item-closed-after" or "from-abi" or "recreate" or "device-abi-after"
                    or "item-size-before" or "device-release-before" or "device-release-after"
                    or "item-size-after"
                    or "session-created" or "session-adopted" or "matched" or "waiting"
                    or "item-closed" or "session-closed"
                    => true,
                _ => false,
            };
        }

        /// <summary>
        /// The stamp uses DateTime.UtcNow, not the ticks given to Accept. An injected clock
        /// therefore changes the throttling but not the printed times.
        /// </summary>
        private string FormatOne(string stage, string detail)
        {
            string stamp = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
            return stamp
                + "Z stage=" + stage
                + " arrived=" + Arrived
                + " frames=" + Published
                + (detail.Length > 0 ? " " + detail : "");
        }
    }
}
