using System.Security.Cryptography;
using System.Text;

namespace InstrumentStudio.Core.Sealing;

/// <summary>A stable fingerprint of this computer. Stable across launches and restarts,
/// so a seat on a licence means the same machine every time.</summary>
public static class MachineId
{
    // v1, and v1 stays one string forever: every seat already written carries this hash.
    private const string Prefix = "SimulationInstruments.machine.v1|";
    private const string SeatIdPrefix = "SimulationInstruments.seat.v1|";

    public static string Current() => FromFingerprint(Fingerprint());

    /// <summary>The four things the seat hashes, in hashing order — for showing someone what THEIR
    /// machine now is when it is not the one on file.</summary>
    public static string Fingerprint() => string.Join("|",
        Environment.OSVersion.Platform, Environment.MachineName, Environment.UserName,
        Environment.ProcessorCount);

    public static string FromFingerprint(string fingerprint) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Prefix + fingerprint))).ToLowerInvariant();

    /// <summary>
    /// The SEAT id: the machine hash hashed again with SHA-256 under its own prefix. Opaque, so the
    /// machine hash itself never has to be shown where a seat is named.
    /// </summary>
    public static string SeatId(string machine) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(SeatIdPrefix + Normalize(machine))))
               .ToLowerInvariant();

    /// <summary>The hash that IS a seat — lowercase, or nothing. Anything that is not 64 hex
    /// characters is refused rather than folded into somebody else's seat.</summary>
    public static string Normalize(string machine)
    {
        var hex = (machine ?? "").Trim().ToLowerInvariant();
        if (hex.Length != 64 || !hex.All(Uri.IsHexDigit))
            throw new ArgumentException("A machine value is 64 hex characters.");
        return hex;
    }
}
