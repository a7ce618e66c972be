using System;

namespace InstrumentStudio.Core.Panel
{
    /// <summary>
    /// Moves the pointer into a captured window as a pointer it believes is real.
    /// </summary>
    /// <remarks>
    /// The move goes through an injected sender rather than a synthesised window message,
    /// so the captured window sees it as ordinary input.
    /// </remarks>
    public static class CapturePointer
    {
        /// <summary>
        /// The real sender. Null off Windows or before it is wired up.
        /// </summary>
        public static Action<nint, int, int, bool>? Send { get; set; }

        /// <summary>
        /// Sends one move into the window. True only when a real sender was available, so
        /// the caller knows whether anything actually happened.
        /// </summary>
        public static bool TrySend(nint handle, double windowX, double windowY, bool down)
        {
            if (handle == 0 || Send is null)
            {
                return false;
            }
            Send(handle, (int)Math.Round(windowX), (int)Math.Round(windowY), down);
            return true;
        }
    }
}
