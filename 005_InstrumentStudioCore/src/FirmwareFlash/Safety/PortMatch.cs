namespace InstrumentStudio.Core.Hardware;

/// <summary>How well a serial port's USB chip fits the board about to be flashed.</summary>
public enum PortMatch
{
    Unlikely,
    Possible,
    Likely,
}
