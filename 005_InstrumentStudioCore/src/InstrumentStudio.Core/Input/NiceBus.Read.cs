/*
 * Runs a background thread that finds the NICE knob among the serial ports and turns its text rows
 * into queued dial steps. Scan calls Rescan every three seconds to drop vanished ports and, while
 * no knob is held, to claim and open candidates; between rescans it reads each port, splits the
 * bytes into rows and hands each row to Take. A row Take recognises makes Keep adopt that port and
 * Drop every other one, while a reply from another board marks the port as not a NICE. Yield marks
 * a port, and the scan thread drops it on its next pass.
 */
using System.IO.Ports;
using System.Threading;
using System.Linq;
using InstrumentStudio.Core.Hardware;
using InstrumentStudio.Core.Panel;

namespace InstrumentStudio.Core;

/// <summary>Taking the knob's pushes and turns in off its open wire.</summary>
public sealed partial class NiceBus
{
    /// <summary>
    /// Ports asked for by Yield, keyed by SerialClaims.Key. Only the keys matter, so the dictionary
    /// works as a set shared between the caller of Yield and the scan thread.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, byte> Yielding =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>A flasher asked for the port back: the scan lets go, and this waits up to two seconds while the flasher holds it.</summary>
    public static void Yield(string port)
    {
        // The mark goes in first so the scan loop can drop the port on its next pass; the loop
        // removes the mark when it does, which ends the wait below.
        Yielding[SerialClaims.Key(port)] = 0;
        // Polls every 100 ms, at most 20 times, and stops early once IsClaimedByOther no longer
        // holds or the mark has been taken by the scan thread.
        for (var waited = 0; waited < 20 && SerialClaims.IsClaimedByOther(port, "flash") && Yielding.ContainsKey(SerialClaims.Key(port)); waited++)
            Thread.Sleep(100);
        // Clears a mark the scan never consumed, so a later pass does not drop a port opened after
        // the timeout.
        Yielding.TryRemove(SerialClaims.Key(port), out _);
    }

    /// <summary>The read thread: rescans the ports every three seconds and reads whatever they send.</summary>
    private void Scan()
    {
        // The hardware scan goes first, but never for more than eight seconds.
        SerialClaims.HardwareScanDone.Wait(TimeSpan.FromSeconds(8));
        // The port list, line buffers and open times belong to this thread only and are passed
        // down to Rescan, Take, Keep and Drop.
        var ports = new List<SerialPort>();
        var lines = new Dictionary<SerialPort, System.Text.StringBuilder>();
        // When set, only this one port name is scanned.
        var chosen = Environment.GetEnvironmentVariable("VELTEVIK_NICE_PORT");
        var skip = Environment.GetEnvironmentVariable("VELTEVIK_HW_PORT");
        // Holds each newly opened port's open time until AskOnce has sent its WHO.
        var opened = new Dictionary<SerialPort, DateTime>();
        // MinValue makes the first pass rescan immediately.
        var nextRescan = DateTime.MinValue;
        while (true)
        {
            if (DateTime.UtcNow >= nextRescan)
            {
                nextRescan = DateTime.UtcNow.AddSeconds(3);
                Rescan(chosen, skip, ports, lines, opened);
            }
            // Iterates a copy because Take, Keep and Drop remove ports during the pass.
            foreach (var port in ports.ToArray())
            {
                // Skips ports that an earlier row in this pass dropped, for example the others
                // released by Keep.
                if (!ports.Contains(port)) continue;
                // A Yield mark drops the port and releases its claim. If the port was the held
                // knob, Lost runs first.
                if (Yielding.TryRemove(SerialClaims.Key(port.PortName), out _))
                {
                    if (ReferenceEquals(port, _nicePort)) Lost();
                    Drop(port, ports, lines);
                    continue;
                }
                try
                {
                    AskOnce(port, opened);
                    var pending = port.BytesToRead;
                    if (pending <= 0) continue;
                    // Reads exactly the bytes already pending, so the short read timeout is not
                    // reached here.
                    var bytes = new byte[pending];
                    port.Read(bytes, 0, pending);
                    if (RawDebug) Note(port.PortName + " " + Convert.ToHexString(bytes, 0, Math.Min(pending, 24)));
                    if (!lines.TryGetValue(port, out var line)) lines[port] = line = new System.Text.StringBuilder();
                    // ASCII decoding turns any byte above 127 into '?', so such bytes never match
                    // a known row.
                    line.Append(System.Text.Encoding.ASCII.GetString(bytes));
                    while (true)
                    {
                        var buffered = line.ToString();
                        // Example: the buffer "O+\r\nI-" yields the row "O+", keeps "I-", and the
                        // next loop accepts "I-" as a row without a line end.
                        var end = buffered.IndexOf('\n');
                        if (end < 0)
                        {
                            // A NICE may leave its row without a line end: accept the shortest row it sends.
                            if (buffered.Length > 0 && buffered.Length <= 4
                                && Take(port, buffered.Trim('\r', ' '), ports, lines))
                                line.Clear();
                            // A partial row that Take rejects stays buffered until more bytes
                            // arrive.
                            break;
                        }
                        var row = buffered[..end].Trim();
                        line.Clear();
                        if (end + 1 < buffered.Length) line.Append(buffered[(end + 1)..]);
                        Take(port, row, ports, lines);
                        // Nothing buffered may wait across a connection that is no longer this knob.
                        if (!ports.Contains(port)) break;
                    }
                }
                catch (Exception ex)
                {
                    // Any read or write failure drops the port; a later rescan opens it again if
                    // the name is still listed.
                    LaunchTimer.Log($"NICE read error {port.PortName}: {ex.GetType().Name} {ex.Message}");
                    if (ReferenceEquals(port, _nicePort)) Lost();
                    Drop(port, ports, lines);
                }
            }
            // The heartbeat goes out on every 20 ms pass while a knob is held or ScanSeesPort is
            // true.
            if (_nicePort != null || ScanSeesPort) NiceHub.Beat();
            Thread.Sleep(20);
        }
    }

    /// <summary>Drops ports that have gone and, while no NICE is held, opens the candidates to listen on.</summary>
    private void Rescan(string? chosen, string? skip, List<SerialPort> ports,
        Dictionary<SerialPort, System.Text.StringBuilder> lines, Dictionary<SerialPort, DateTime> opened)
    {
        string[] names;
        // If listing the ports fails, the empty name list drops every open port below.
        try { names = string.IsNullOrWhiteSpace(chosen) ? SerialPort.GetPortNames() : new[] { chosen }; }
        catch { names = Array.Empty<string>(); }
        // A port that has gone (or renamed) is dropped before anything else: a dead open is worse than none at all.
        foreach (var port in ports.Where(p => !names.Any(n => SerialClaims.SameDevice(n, p.PortName))).ToArray())
        {
            if (ReferenceEquals(port, _nicePort)) Lost();
            Drop(port, ports, lines);
        }
        // Forgets not-NICE marks for names that have gone, so a device plugged back in is asked
        // again.
        _notNice.RemoveWhere(k => !names.Any(n => SerialClaims.SameDevice(n, k)));
        foreach (var gone in opened.Keys.Where(p => !ports.Contains(p)).ToArray()) opened.Remove(gone);
        // Once a knob is held, no other port is opened.
        if (_nicePort != null) return;

        // A chosen port is spoken to however the system labels it; a blind scan still skips what is Bluetooth.
        var bluetooth = string.IsNullOrWhiteSpace(chosen) ? BluetoothPorts() : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Already-open names, the skip name and ports known not to be a NICE go to ScanCandidates
        // so they are not reopened.
        foreach (var name in ScanCandidates(names, bluetooth.Contains, skip, ports.Select(p => p.PortName).ToList(), _notNice))
        {
            // The shared claim is taken before opening, so a port claimed elsewhere is passed
            // over.
            if (!SerialClaims.TryClaim(name, ClaimOwner)) continue;
            try
            {
                // DTR and RTS stay low when the port opens. The 20 ms read timeout keeps the loop
                // from stalling.
                var port = new SerialPort(name, 115200) { DtrEnable = false, RtsEnable = false, ReadTimeout = 20, WriteTimeout = 200 };
                port.Open();
                ports.Add(port);
                lines[port] = new System.Text.StringBuilder();
                opened[port] = DateTime.UtcNow;
            }
            catch (Exception ex)
            {
                SerialClaims.Release(name, ClaimOwner);
                // Access denied is reported once per port name, through the log, Note, the trace
                // and Ignored.
                if (ex is UnauthorizedAccessException && _busyReported.Add(name))
                {
                    var busy = PortBusyText(name);
                    LaunchTimer.Log(busy); Note(busy); System.Diagnostics.Trace.WriteLine(busy);
                    Ignored?.Invoke(busy);
                }
            }
        }
        if (_nicePort == null)
            Status = ports.Count == 0 ? "No NICE" : "Listening " + string.Join(", ", ports.Select(p => p.PortName));
    }

    public static string PortBusyText(string port) => $"NICE: {port} in use by another Studio process";

    /// <summary>Asks a freshly opened port WHO, once, two seconds after it was opened.</summary>
    private void AskOnce(SerialPort port, Dictionary<SerialPort, DateTime> opened)
    {
        // Returns without writing for the held knob, for a port already asked (no longer in
        // opened) and for a port opened less than two seconds ago.
        if (ReferenceEquals(port, _nicePort) || !opened.TryGetValue(port, out var at) || DateTime.UtcNow - at < TimeSpan.FromSeconds(2)) return;
        // The entry is removed before writing, so WHO goes out once even if the write times out.
        // Other write errors reach Scan's catch and drop the port.
        opened.Remove(port);
        try { port.Write("WHO\n"); } catch (TimeoutException) { }
    }

    /// <summary>One row off the wire: true when it was the dial's to read.</summary>
    private bool Take(SerialPort? port, string row, List<SerialPort> ports, Dictionary<SerialPort, System.Text.StringBuilder> lines)
    {
        // Empty rows are neither the dial's nor another board's.
        if (row.Length == 0) return false;
        Note(row);
        if (row.Equals("HELLO NICE", StringComparison.OrdinalIgnoreCase))
        {
            if (port != null) Keep(port, ports, lines);
            return true;
        }
        if (row.StartsWith("INFO NICE REV ", StringComparison.OrdinalIgnoreCase))
        {
            // Example: "INFO NICE REV 1 0" reverses the outer ring only and sets RevPerRing.
            // Malformed flags change nothing, but the port is still kept.
            var flags = row["INFO NICE REV ".Length..].Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (flags.Length == 1 && flags[0] is "0" or "1")
            {
                ReversedOuter = ReversedInner = flags[0] == "1";
                RevPerRing = false;
            }
            else if (flags.Length == 2 && flags[0] is "0" or "1" && flags[1] is "0" or "1")
            {
                ReversedOuter = flags[0] == "1";
                ReversedInner = flags[1] == "1";
                RevPerRing = true;
            }
            if (port != null) Keep(port, ports, lines);
            return true;
        }
        // A firmware row falls through to the INFO NICE check below, which accepts it without
        // adopting the port.
        if (row.StartsWith("INFO NICE FW ", StringComparison.OrdinalIgnoreCase))
            Firmware = row["INFO NICE FW ".Length..].Trim();
        if (row.StartsWith("INFO NICE STEPS ", StringComparison.OrdinalIgnoreCase))
        {
            // Any step count other than 1, 2 or 4 leaves Steps unchanged.
            if (int.TryParse(row["INFO NICE STEPS ".Length..].Trim(), out var steps) && steps is 1 or 2 or 4)
                Steps = steps;
            if (port != null) Keep(port, ports, lines);
            return true;
        }
        if (row.StartsWith("INFO NICE ", StringComparison.OrdinalIgnoreCase) || row.StartsWith("Q ", StringComparison.Ordinal))
            return true;
        // Another board on this port: never ask it again this run.
        if (row.StartsWith("HELLO ", StringComparison.OrdinalIgnoreCase) || row.StartsWith("PINS ", StringComparison.OrdinalIgnoreCase)
            || row.Equals("PONG", StringComparison.OrdinalIgnoreCase))
        {
            if (port != null)
            {
                if (ReferenceEquals(port, _nicePort)) Lost();
                _notNice.Add(port.PortName);
                Drop(port, ports, lines);
            }
            return true;
        }

        // Inner steps are offset by InnerBase, and the push codes map to PushDown and PushUp.
        int? step = row.ToUpperInvariant() switch
        {
            "PUSH 1" or "P" => PushDown,
            "PUSH 0" or "R" => PushUp,
            "OUTER+" or "O+" or "OUTER +1" or "OUTER 1" or "A" => 1,
            "OUTER-" or "O-" or "OUTER -1" or "B" => -1,
            "INNER+" or "I+" or "INNER +1" or "INNER 1" or "C" => InnerBase + 1,
            "INNER-" or "I-" or "INNER -1" or "D" => InnerBase - 1,
            _ => null,
        };
        if (step == null)
        {
            // Example: "INNER -3" becomes InnerBase - 1. Only the sign of the count is kept, and
            // "TURN" counts as the outer ring.
            var parts = row.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 2 && int.TryParse(parts[1], out var count) && count != 0
                && (parts[0].Equals("OUTER", StringComparison.OrdinalIgnoreCase)
                    || parts[0].Equals("INNER", StringComparison.OrdinalIgnoreCase)
                    || parts[0].Equals("TURN", StringComparison.OrdinalIgnoreCase)))
                step = (parts[0].Equals("INNER", StringComparison.OrdinalIgnoreCase) ? InnerBase : 0) + (count < 0 ? -1 : 1);
        }
        if (step is not { } found) return false;
        if (port != null) Keep(port, ports, lines);
        // Each step is queued with its tick time, under _gate.
        lock (_gate) _steps.Enqueue((found, Environment.TickCount64));
        return true;
    }

    /// <summary>This port is the NICE: hold it and let every other one go.</summary>
    private void Keep(SerialPort port, List<SerialPort> ports, Dictionary<SerialPort, System.Text.StringBuilder> lines)
    {
        // Adopts the port as the knob and takes ownership through NiceHub.
        Present = true;
        _nicePort = port;
        NiceHub.BecomeOwner();
        Status = "NICE on " + port.PortName;
        LaunchTimer.Log("NICE connected  " + port.PortName);
        // The other ports are dropped, which also releases their claims.
        foreach (var other in ports.ToArray())
            if (!ReferenceEquals(other, port)) Drop(other, ports, lines);
    }

    private static void Drop(SerialPort port, List<SerialPort> ports, Dictionary<SerialPort, System.Text.StringBuilder> lines)
    {
        // The name is read before Dispose; the claim is released under it even if Dispose throws.
        var name = port.PortName;
        try { port.Dispose(); } catch { }
        ports.Remove(port);
        lines.Remove(port);
        SerialClaims.Release(name, ClaimOwner);
    }
}
