using System;

namespace InstrumentStudio.Core.Panel
{
    /// <summary>Who may recreate the shared capture pool.
    ///
    /// Resizing is a frame-path operation: it is refused until the frame callback has
    /// opened the pool, and refused on any thread but the one that opened it. A refused
    /// resize keeps the last picture; a later frame on the owning thread resizes.</summary>
    public sealed class CaptureFrameGate
    {
        /// <summary>The thread that opened the pool and the only one allowed to grow it.</summary>
        public int OwnerThread { get; private set; }
        /// <summary>The pool's real size; growth is judged against this.</summary>
        public int PoolWidth { get; private set; }
        public int PoolHeight { get; private set; }
        /// <summary>Resizes refused because a non-owner asked.</summary>
        public int RejectedOffThread { get; private set; }
        /// <summary>False until the frame callback has opened a pool. Until then there is
        /// no pool to recreate.</summary>
        public bool Opened { get; private set; }

        /// <summary>Called by the frame path once it owns a usable pool: records who owns
        /// it and how big it is.</summary>
        public void Open(int ownerThread, int width, int height)
        {
            OwnerThread = ownerThread;
            PoolWidth = width;
            PoolHeight = height;
            Opened = true;
        }

        /// <summary>The pool was freed. The next resize must wait for the callback that
        /// reopens one.</summary>
        public void Close() => Opened = false;

        /// <summary>Decide a resize. <paramref name="recreate"/> runs only on the owner
        /// and only when there is something to do.</summary>
        public CaptureResize TryRecreate(int callerThread, int contentWidth, int contentHeight,
                                         Func<bool> recreate)
        {
            if (!Opened) return CaptureResize.NotNeeded;
            if (!CapturePoolSize.NeedsRecreate(PoolWidth, PoolHeight, contentWidth, contentHeight))
                return CaptureResize.NotNeeded;
            if (callerThread != OwnerThread) { RejectedOffThread++; return CaptureResize.OffThread; }
            if (!recreate()) return CaptureResize.Failed;
            PoolWidth = contentWidth;
            PoolHeight = contentHeight;
            return CaptureResize.Resized;
        }
    }
}
