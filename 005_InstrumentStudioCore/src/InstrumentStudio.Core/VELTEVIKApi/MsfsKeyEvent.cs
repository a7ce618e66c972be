namespace InstrumentStudio.Core.VELTEVIKApi;

/// <summary>The data word of an MSFS key event (K:): the value rounded to a whole number, a
/// negative one sent as its two's-complement DWORD, as SimConnect_TransmitClientEvent takes it.</summary>
public static class MsfsKeyEvent
{
    public static uint Data(double value) => unchecked((uint)(long)Math.Round(value));
}
