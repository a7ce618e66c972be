namespace InstrumentStudio.Core.Hardware;

/// <summary>The VELTEVIK firmware's on-wire strings — kept apart from the UI (and the
/// device-free tests) so the protocol shape is pinned in one place.</summary>
public static class VeltevikProtocol
{
	/// <summary>GP0.3 — the AM-side name: prefix plus the channel in packed boards.</summary>
	public static string DeviceName(string prefix, string channel) =>
		!string.IsNullOrEmpty(channel) ? (prefix.ToUpperInvariant() + "_" + channel.ToUpperInvariant()) : prefix.ToUpperInvariant();

	/// <summary>`HELLO AM_A v0.3` — without the channel, just the prefix.</summary>
	public static string Hello(string prefix, string channel, string version) =>
		"HELLO " + DeviceName(prefix, channel) + " " + version;

	/// <summary>`ID AM A` — the channel is left off on unpacked boards.</summary>
	public static string Id(string prefix, string channel) =>
		("ID " + prefix.ToUpperInvariant() + " " + channel.ToUpperInvariant()).TrimEnd();

	/// Switch a packed board's output in place.
	public static string SetChannel(string channel) => "CHANNEL " + channel.ToUpperInvariant();

	public static string SetReverse(bool reverse) => reverse ? "REV 1" : "REV 0";

	public static string SetReverse(bool outer, bool inner) => "REV " + (outer ? "1" : "0") + " " + (inner ? "1" : "0");

	/// Steps per encoder detent — only 1, 2 (default), and 4 make sense on a stock detent encoder.
	public static string SetSteps(int steps) => "STEPS " + NiceSteps(steps);

	/// <summary>Clamps a steps request to one the detent encoder actually has: 1, 2 (default), or 4.</summary>
	public static int NiceSteps(int steps) => steps is 1 or 4 ? steps : 2;

	/// The (prefix, channel) the firmware named itself with, or null when the line names no known board.
	public static (string Prefix, string Channel)? ParseId(string line)
	{
		if (string.IsNullOrWhiteSpace(line)) return null;
		var tokens = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
		if (tokens.Length >= 2 && tokens[0].Equals("ID", StringComparison.OrdinalIgnoreCase))
		{
			var channel = tokens.Length >= 3 ? tokens[2].ToUpperInvariant() : "";
			if (channel.Length > 1 || (channel.Length == 1 && !char.IsAsciiLetterUpper(channel[0]))) return null;
			return (tokens[1].ToUpperInvariant(), channel);
		}
		if (tokens.Length >= 2 && tokens[0].Equals("HELLO", StringComparison.OrdinalIgnoreCase))
		{
			var name = tokens[1].ToUpperInvariant();
			// A bare `HELLO NICE` carries no role prefix, so it identifies as ("NICE", "").
			if (name == "NICE" && tokens.Length == 2) return ("NICE", "");
			var board = AddDeviceCatalog.ByPrefix(name);
			if (board != null) return (board.Prefix, "");
			// Packed firmware answers with the channel appended.
			var packed = System.Text.RegularExpressions.Regex.Match(name, "^(.+)_([A-Z])$");
			if (packed.Success)
			{
				var packedBoard = AddDeviceCatalog.ByPrefix(packed.Groups[1].Value);
				if (packedBoard != null) return (packedBoard.Prefix, packed.Groups[2].Value);
			}
		}
		return null;
	}

	/// <summary>Compile-time knobs for a flashable .uf2 (DEVICE REFERENCE GP0.5).</summary>
	public static string CompilerFlags(AddDeviceBoard board, string channel, bool reverse = false, int steps = 2) =>
		CompilerFlags(board, channel, reverse, reverse, steps);

	public static string CompilerFlags(AddDeviceBoard board, string channel, bool reverseOuter, bool reverseInner, int steps)
	{
		var ch = string.IsNullOrEmpty(channel) ? 'A' : char.ToUpperInvariant(channel[0]);
		var flags = $"-DSIS_BOARD={board.BoardCode} -DSIS_CHANNEL={(int)ch}";
		return board.Nice ? flags + " -DSIS_NICE=1"
			+ (reverseOuter ? " -DNICE_REV_OUTER=1" : "")
			+ (reverseInner ? " -DNICE_REV_INNER=1" : "")
			+ (NiceSteps(steps) != 2 ? " -DNICE_STEPS_PER_DETENT=" + NiceSteps(steps) : "")
			: flags;
	}
}
