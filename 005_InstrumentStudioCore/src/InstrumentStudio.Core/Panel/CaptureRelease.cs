using System.Threading;

namespace InstrumentStudio.Core.Panel
{
    /// <summary>Ends a capture session once, and only on the thread that armed it.
    /// A request from any other thread is refused rather than run, and a second
    /// request after the release does nothing.</summary>
    public sealed class CaptureRelease
    {
        int _owner;
        int _state; // 0 idle, 1 armed, 2 released

        /// <summary>Records the owning thread and arms the release.</summary>
        public void Arm(int ownerThread)
        {
            _owner = ownerThread;
            Volatile.Write(ref _state, 1);
        }

        public CaptureReleaseResult Run(int callerThread, System.Action release)
        {
            if (Volatile.Read(in _state) == 0) return CaptureReleaseResult.Nothing;
            if (callerThread != _owner) return CaptureReleaseResult.WrongThread;
            if (Interlocked.CompareExchange(ref _state, 2, 1) != 1) return CaptureReleaseResult.Nothing;
            release();
            return CaptureReleaseResult.Released;
        }
    }
}
