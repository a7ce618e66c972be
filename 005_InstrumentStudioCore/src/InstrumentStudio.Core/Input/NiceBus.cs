using InstrumentStudio.Core.Hardware;

namespace InstrumentStudio.Core;

/// <summary>
/// The NICE dial on a serial port: found by scanning, its pushes and turns queued off the wire
/// and handed to the control it drives.
/// </summary>
public sealed partial class NiceBus
{
}
