namespace InstrumentStudio.Core.PanelStream;

/// <summary>
/// Picks the encoder adapter. AMD is preferred outright so the encode does not contend with the renderer's NVIDIA
/// GPU. This is a decision about where an encoder runs, not a fact about how a given piece of hardware is
/// configured, and experiences differ.
/// </summary>
public static class EncoderGpuChoice
{
    public const uint AmdVendor = 0x1002;

    public static bool IsAmd(string name) => name != null && name.Contains("AMD", StringComparison.OrdinalIgnoreCase);

    public static ulong PackLuid(int high, uint low) => ((ulong)unchecked((uint)high) << 32) | low;

    /// <summary>DXGI's 64-bit total, clamped into the signed range.</summary>
    public static long VideoMemory(ulong bytes) => bytes > long.MaxValue ? long.MaxValue : (long)bytes;

    /// <summary>Selects the best-ranked AMD adapter, or null when there is none.</summary>
    public static EncoderGpu? Pick(IReadOnlyList<EncoderGpu> adapters)
    {
        EncoderGpu? best = null;
        foreach (EncoderGpu gpu in adapters)
        {
            if (gpu.VendorId != AmdVendor)
            {
                continue;
            }
            if (best == null || Rank(gpu) > Rank(best.Value))
            {
                best = gpu;
            }
        }
        return best;
    }

    /// <summary>
    /// A discrete graphics card is an <c>RX</c> on every model (the 9070 is called RX 9070 XT, the 7900 XT is
    /// RX 7900 XT). An integrated one is <c>Radeon Graphics</c> and never is. VRAM is only a tiebreak among
    /// discrete cards.
    /// </summary>
    public static int Rank(EncoderGpu gpu)
    {
        string name = gpu.Name ?? "";
        int score = (int)Math.Min(gpu.MemoryBytes / (1L << 20), 100000);
        if (name.Contains("RX", StringComparison.OrdinalIgnoreCase))
        {
            score += 1000000;
        }
        if (name.Contains("Radeon(TM) Graphics", StringComparison.OrdinalIgnoreCase) ||
            name.Contains("Radeon Graphics", StringComparison.OrdinalIgnoreCase))
        {
            score -= 1000000;
        }
        return score;
    }
}
