namespace InstrumentStudio.Core.Panel
{
    /// <summary>
    /// States the re-show rule the capture's failed-callback branch obeys.
    /// </summary>
    /// <remarks>
    /// A window that was visible when the border-hide attempt was made is
    /// shown back. A window that was already hidden is never shown by this
    /// path, because the shared policy must not reveal what this capture
    /// itself never changed.
    /// </remarks>
    public static class CaptureWindowRestore
    {
        public static bool ShouldShow(bool wasVisible) => wasVisible;
    }
}
