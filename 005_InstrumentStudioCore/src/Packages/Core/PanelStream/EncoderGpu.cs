namespace InstrumentStudio.Core.PanelStream;

/// <summary>
/// One adapter as Media Foundation enumerated it, with its position kept — the
/// index is what a capture may be asked to open, not the name.
/// </summary>
public readonly record struct EncoderGpu(
    int Index,
    string Name,
    uint VendorId,
    uint DeviceId,
    ulong Luid,
    long MemoryBytes = 0);
