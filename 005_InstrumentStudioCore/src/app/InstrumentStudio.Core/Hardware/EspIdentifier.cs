using System.Collections.Concurrent;
using System.IO.Ports;

namespace InstrumentStudio.Core.Hardware;

/// <summary>
/// Reads chip, MAC and flash size from ESP32 ports, each under a serial-port claim so nothing
/// else opens the port while it is read.
/// </summary>
public static class EspIdentifier
{
    public const string Owner = "identify";

    /// <summary>
    /// Identifies the given ports with the firmware backup's chip id read, claiming each port
    /// for the duration of its own read.
    /// </summary>
    public static Task<IReadOnlyDictionary<string, EspChipInfo>> RunAsync(
        IEnumerable<string> ports, CancellationToken cancel = default)
        => RunAsync(ports,
            (p, ct) => FirmwareBackup.ChipIdAsync(p, ct),
            p => SerialClaims.TryClaim(p, Owner),
            p => SerialClaims.Release(p, Owner), cancel);

    /// <summary>
    /// The seam the above is built on: the read, the claim and the release are all
    /// injectable, so the behaviour can be exercised without a serial port.
    ///
    /// Per port: if the claim is taken it is skipped without being attempted at all; a read
    /// that throws an IOException or is cancelled is skipped too; any other failed read is
    /// listed with no chip info. Every claimed port is released afterwards.
    /// </summary>
    public static async Task<IReadOnlyDictionary<string, EspChipInfo>> RunAsync(
        IEnumerable<string> ports,
        Func<string, CancellationToken, Task<EspChipInfo>> identify,
        Func<string, bool> tryClaim,
        Action<string> release,
        CancellationToken cancel = default)
    {
        var results = await Task.WhenAll(
            ports.Distinct(StringComparer.OrdinalIgnoreCase).Select(async p =>
            {
                if (!tryClaim(p)) return (p, Claimed: false, Info: (EspChipInfo?)null);
                try
                {
                    string port = p;
                    var id = await identify(p, cancel).ConfigureAwait(false);
                    return (port, true, id);
                }
                catch (IOException) { return (p, false, (EspChipInfo?)null); }
                catch (OperationCanceledException) { return (p, false, (EspChipInfo?)null); }
                catch { return (p, true, (EspChipInfo?)null); }
                finally { release(p); }
            })).ConfigureAwait(false);

        var map = new Dictionary<string, EspChipInfo>(StringComparer.OrdinalIgnoreCase);
        foreach (var (port, claimed, info) in results)
            if (claimed) map[port] = info!;
        return map;
    }
}
